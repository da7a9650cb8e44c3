/*
 * Registers the plugin's services with the server's dependency-injection container. Two tuner
 * hosts are each registered as a concrete singleton and also exposed as ITunerHost, alongside a
 * listings provider and a startup filter. A series of hosted background services is registered
 * next, followed by scoped consumers for user-created and user-updated events.
 */
using Headend.Adult;
using Headend.Channels;
using Headend.Epg.External;
using Headend.Iptv;
using Headend.LiveTv;
using Headend.Monitoring;
using Headend.Platform;
using Headend.Users;
using Headend.Licensing;
using Microsoft.Extensions.DependencyInjection;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Events;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Controller.Plugins;
using Jellyfin.Data.Events.Users;

namespace Headend
{
    /// <summary>
    /// Plugin service registration.
    /// </summary>
    public sealed class PluginServiceRegistrator : IPluginServiceRegistrator
    {
        public void RegisterServices(IServiceCollection serviceCollection, IServerApplicationHost applicationHost)
        {
            // Concrete tuner types stay singletons so the ITunerHost registrations
            // hand out the same instances.
            serviceCollection.AddSingleton<HeadendTunerHost>();
            // The factory resolves the already-registered concrete singleton, so the ITunerHost
            // entry shares that instance. Both tuner hosts appear when every ITunerHost is
            // requested.
            serviceCollection.AddSingleton<ITunerHost>(s => s.GetRequiredService<HeadendTunerHost>());
            serviceCollection.AddSingleton<IptvTunerHost>();
            serviceCollection.AddSingleton<ITunerHost>(s => s.GetRequiredService<IptvTunerHost>());
            serviceCollection.AddSingleton<IListingsProvider, HeadendListingsProvider>();

            // The startup filter is transient, so a new instance is created whenever the host asks
            // for the startup filters.
            serviceCollection.AddTransient<Microsoft.AspNetCore.Hosting.IStartupFilter, FastStartStartupFilter>();
            // The generic host starts hosted services in the order they are registered here.
            serviceCollection.AddHostedService<LicenseEntryPoint>();
            serviceCollection.AddHostedService<HeadendAlerts>();
            serviceCollection.AddHostedService<HeadendHistory>();
            serviceCollection.AddHostedService<HeadendListingsSetup>();
            serviceCollection.AddHostedService<Epg.EpgSync>();
            serviceCollection.AddHostedService<ExternalEpgSync>();
            serviceCollection.AddHostedService<IptvSync>();
            serviceCollection.AddHostedService<ChannelScanner>();
            serviceCollection.AddHostedService<ChannelImageSync>();
            serviceCollection.AddHostedService<BoxWatchdog>();
            serviceCollection.AddHostedService<AdultGuard>();
            serviceCollection.AddHostedService<GenreAccess>();
            serviceCollection.AddHostedService<NewUserAccess>();
            // Scoped registration gives each resolving scope its own consumer instance.
            serviceCollection.AddScoped<IEventConsumer<UserCreatedEventArgs>, UserCreatedConsumer>();
            serviceCollection.AddScoped<IEventConsumer<UserUpdatedEventArgs>, UserUpdatedConsumer>();
        }
    }
}
