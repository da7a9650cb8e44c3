// Stands in for the Jellyfin server (10.11) around the plugin: creates the real Headend Plugin over a data folder and
// migrates its settings, calls PluginServiceRegistrator, maps the plugin's controllers (its IStartupFilters and hosted
// services run as ASP.NET runs them), registers the stand-ins of the Jellyfin services the plugin takes, answers
// errors, authenticates and writes its log file as Jellyfin does, and serves the few Jellyfin endpoints of Web.cs.
using System.Security;
using System.Security.Authentication;
using System.Text.Json;
using System.Text.Json.Serialization;
using MediaBrowser.Common;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Extensions;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Controller.MediaEncoding;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Activity;
using MediaBrowser.Model.Serialization;
using MediaBrowser.Model.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;

namespace Headend.Stubs;

public sealed class JellyfinHost : IAsyncDisposable
{
    private readonly WebApplication _app;

    private JellyfinHost(WebApplication app, string url)
    {
        _app = app;
        Url = url.TrimEnd('/');
        AdminToken = app.Services.GetRequiredService<UserStore>().AdminToken;
    }

    public string Url { get; }

    public string AdminToken { get; }

    public static async Task<JellyfinHost> StartAsync(string dataFolder, string url)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls(url);
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning).AddFilter(typeof(JellyfinAuth).FullName, LogLevel.Warning);
        var services = builder.Services;

        var paths = new ServerPaths(Path.GetFullPath(dataFolder));
        // The file name takes the date once, at start, and all later lines go to that file.
        // Jellyfin's Serilog file sink starts a new log_<date>.log each day.
        builder.Logging.AddProvider(new FileLog(Path.Combine(paths.LogDirectoryPath, $"log_{DateTime.Now:yyyyMMdd}.log")));
        var xml = new XmlFiles();
        var config = new ServerConfig(paths, xml);
        var host = new ServerHost(paths, url);
        var appPaths = Stand<IServerApplicationPaths>.Over(paths);
        var serverConfig = Stand<IServerConfigurationManager>.Over(config);
        var appHost = Stand<IServerApplicationHost>.Over(host);
        var xmlSerializer = Stand<IXmlSerializer>.Over(xml);

        // The plugin's own folder, where Jellyfin keeps its DLL; then the plugin as Jellyfin creates it.
        Directory.CreateDirectory(Path.Combine(paths.PluginsPath, typeof(Plugin).Assembly.GetName().Name!));
        var plugin = new Plugin(appPaths, xmlSerializer, serverConfig, appHost);
        plugin.MigrateConfiguration();

        // IMediaEncoder here answers only EncoderPath, and always with /usr/bin/ffmpeg, where
        // Jellyfin reports the ffmpeg it found or was configured with. ILiveTvManager sits over a
        // bare object, so every call to it throws NotSupportedException, while Jellyfin's manager
        // serves them.
        services.AddSingleton(paths).AddSingleton(config).AddSingleton(host).AddSingleton(plugin)
            .AddSingleton<IApplicationPaths>(appPaths).AddSingleton(appPaths).AddSingleton(xmlSerializer)
            .AddSingleton<MediaBrowser.Common.Configuration.IConfigurationManager>(serverConfig).AddSingleton(serverConfig)
            .AddSingleton<IApplicationHost>(appHost).AddSingleton(appHost)
            .AddSingleton(Stand<IMediaEncoder>.Over(new { EncoderPath = "/usr/bin/ffmpeg" }))
            .AddSingleton(Stand<ILiveTvManager>.Over(new object()));
        Add<ITunerHostManager, TunerStore>(services);
        Add<ITaskManager, GuideTask>(services);
        Add<ILibraryManager, LibraryStore>(services);
        Add<IMediaSourceManager, LiveStreamStore>(services);
        Add<IUserManager, UserStore>(services);
        Add<ISessionManager, SessionStore>(services);
        Add<IActivityManager, ActivityStore>(services);
        services.AddHttpContextAccessor().AddHttpClient().AddSingleton<IDataProtectionProvider>(new EphemeralDataProtectionProvider());
        services.AddAuthentication(JellyfinAuth.SchemeName).AddScheme<AuthenticationSchemeOptions, JellyfinAuth>(JellyfinAuth.SchemeName, null);
        services.AddAuthorization(o => o.AddPolicy("RequiresElevation", p => p.RequireRole("Administrator")));
        services.AddControllers().AddApplicationPart(typeof(Plugin).Assembly).AddJsonOptions(o => AsJellyfin(o.JsonSerializerOptions));
        services.ConfigureHttpJsonOptions(o => AsJellyfin(o.SerializerOptions));

        new PluginServiceRegistrator().RegisterServices(services, appHost);

        var app = builder.Build();
        app.Use(AnswerErrorsAsync);
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapControllers();
        Web.Map(app);
        await app.StartAsync().ConfigureAwait(false);
        return new JellyfinHost(app, url);
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
    }

    private static void Add<TService, TStandIn>(IServiceCollection services)
        where TService : class
        where TStandIn : class
    {
        services.AddSingleton<TStandIn>();
        services.AddSingleton(s => Stand<TService>.Over(s.GetRequiredService<TStandIn>()));
    }

    // Jellyfin's JSON: PascalCase names, no nulls, enums as text, numbers also from text, ids without dashes.
    private static void AsJellyfin(JsonSerializerOptions options)
    {
        options.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        options.PropertyNamingPolicy = null;
        options.PropertyNameCaseInsensitive = true;
        options.NumberHandling = JsonNumberHandling.AllowReadingFromString;
        options.Converters.Add(new JsonStringEnumConverter());
        options.Converters.Add(new JellyfinGuid());
    }

    // As Jellyfin's exception middleware: the status from the exception's type, the message as the body.
    private static async Task AnswerErrorsAsync(HttpContext context, RequestDelegate next)
    {
        try
        {
            await next(context).ConfigureAwait(false);
        }
        catch (Exception e) when (!context.Response.HasStarted)
        {
            context.Response.StatusCode = e switch
            {
                ArgumentException => 400,
                AuthenticationException => 401,
                SecurityException => 403,
                FileNotFoundException or DirectoryNotFoundException or ResourceNotFoundException => 404,
                _ => 500,
            };
            context.RequestServices.GetRequiredService<ILogger<JellyfinHost>>().LogError(e, "Error processing request {Path}", context.Request.Path);
            context.Response.ContentType = "text/plain; charset=utf-8";
            await context.Response.WriteAsync(e.Message).ConfigureAwait(false);
        }
    }

    // As Jellyfin's file log (log/log_<date>.log, Serilog's line format), which the plugin's log endpoints read.
    private sealed class FileLog(string file) : ILoggerProvider
    {
        private readonly StreamWriter _writer = new(new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };

        public ILogger CreateLogger(string categoryName) => new Category(_writer, categoryName);

        public void Dispose() => _writer.Dispose();

        private sealed class Category(StreamWriter writer, string name) : ILogger
        {
            public IDisposable? BeginScope<TState>(TState state)
                where TState : notnull => null;

            public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            {
                string level = logLevel switch { LogLevel.Trace => "VRB", LogLevel.Debug => "DBG", LogLevel.Information => "INF", LogLevel.Warning => "WRN", LogLevel.Error => "ERR", _ => "FTL" };
                lock (writer)
                {
                    writer.WriteLine($"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] [{level}] [{Environment.CurrentManagedThreadId}] {name}: {formatter(state, exception)}");
                    if (exception is not null)
                    {
                        writer.WriteLine(exception);
                    }
                }
            }
        }
    }

    private sealed class JellyfinGuid : JsonConverter<Guid>
    {
        public override Guid Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => reader.GetString() is { Length: > 0 } text ? Guid.Parse(text) : Guid.Empty;

        public override void Write(Utf8JsonWriter writer, Guid value, JsonSerializerOptions options) => writer.WriteStringValue(value.ToString("N"));
    }
}
