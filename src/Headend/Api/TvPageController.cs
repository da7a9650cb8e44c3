using System.IO;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Headend.Api;

/// <summary>
/// The browser TV page, embedded in the plugin and served by the backend itself.
/// </summary>
[ApiController]
[Route("Headend")]
public sealed class TvPageController : ControllerBase
{
    /// <summary>The TV page entrypoint.</summary>
    [HttpGet("Tv")]
    [AllowAnonymous]
    public ActionResult GetTvPage()
    {
        using var stream = typeof(TvPageController).Assembly.GetManifestResourceStream("Headend.Web.tv.html")
            ?? throw new FileNotFoundException("Pagina TV lipseste din plugin.");
        using var reader = new StreamReader(stream);
        Response.Headers.CacheControl = "no-cache";
        Response.Headers["X-Frame-Options"] = "DENY";
        Response.Headers["Referrer-Policy"] = "no-referrer";
        return Content(reader.ReadToEnd(), "text/html; charset=utf-8");
    }
}
