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
    public ActionResult GetTvPage() => EmbeddedPage(this, "Headend.Web.tv.html", "Pagina TV lipseste din plugin.");

    /// <summary>A page embedded in the plugin, served with the page headers.</summary>
    internal static ActionResult EmbeddedPage(ControllerBase controller, string resource, string missing)
    {
        // A missing resource throws instead of serving an empty page; the TV page and the unlock
        // page both come through here.
        using var stream = typeof(TvPageController).Assembly.GetManifestResourceStream(resource)
            ?? throw new FileNotFoundException(missing);
        using var reader = new StreamReader(stream);
        // no-cache makes the browser revalidate the page; DENY forbids framing it; no-referrer
        // keeps its address out of outgoing requests.
        controller.Response.Headers.CacheControl = "no-cache";
        controller.Response.Headers["X-Frame-Options"] = "DENY";
        controller.Response.Headers["Referrer-Policy"] = "no-referrer";
        return controller.Content(reader.ReadToEnd(), "text/html; charset=utf-8");
    }
}
