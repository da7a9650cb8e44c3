// Stands in for TaldeRo's licence server (LicenseConfig.Server, https://license.taldero.works), which no one may
// contact from here: every request, whatever its path, method or body, is answered 403 with a JSON refusal, so no
// licence or trial is ever granted. The plugin is pointed at it with HEADEND_LICENSE_SERVER.
namespace Headend.Stubs.LicenseServer;

public static class LicenseServerStandIn
{
    public const string Message = "Licence server stand-in: every request is refused; no licence or trial is granted here.";

    /// <summary>Starts the stand-in on <paramref name="url" /> (port 0 picks a free port; see the app's Urls).</summary>
    public static async Task<WebApplication> StartAsync(string url)
    {
        WebApplication app = Build(["--urls", url]);
        await app.StartAsync().ConfigureAwait(false);
        return app;
    }

    public static void Main(string[] args) => Build(args).Run();

    private static WebApplication Build(string[] args)
    {
        WebApplication app = WebApplication.CreateBuilder(args).Build();
        app.Run(context =>
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return context.Response.WriteAsJsonAsync(new { status = "refused", message = Message });
        });
        return app;
    }
}
