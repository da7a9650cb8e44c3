/*
 * Registers FastStartMiddleware before calling next, so it runs ahead of middleware added by later
 * startup filters and by the app's own configuration, and handlers further down see the rewritten
 * query.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Headend.LiveTv;

/// <summary>
/// Montează <see cref="FastStartMiddleware"/> la începutul pipeline-ului.
/// </summary>
public sealed class FastStartStartupFilter : IStartupFilter
{
    public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
    {
        return app =>
        {
            app.UseMiddleware<FastStartMiddleware>();
            next(app);
        };
    }
}
