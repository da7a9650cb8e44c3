// Stands in for the Jellyfin endpoints that the plugin's pages and a viewer need: plugin pages inside a minimal
// dashboard shell, plugin configuration, Live TV channels and programmes, open/read/close a channel's live stream (also
// through playback info), RefreshGuide, the server configuration, users and sign-in, playback reports and sessions, the activity log.
using System.Text.Json;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Session;
using MediaBrowser.Model.Users;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Options;

namespace Headend.Stubs;

/// <summary>
/// Maps HTTP endpoints onto the in-memory stores: plugin pages and configuration, live TV channels,
/// programmes, images and streams, the guide task, users, sign-in, playback reports, sessions and
/// the activity log. Most routes need a valid token and some the RequiresElevation policy, while
/// configuration pages, sign-in, channel images and stream reads need none. Configuration pages
/// come from the plugin's embedded resources, and HTML pages are wrapped in a dashboard shell that
/// receives the caller's credentials.
/// </summary>
public static class Web
{
    private const string Admin = "RequiresElevation";

    public static void Map(WebApplication app)
    {
        app.MapGet("/web/ConfigurationPage", ConfigurationPage);

        app.MapGet("/Plugins/{id:guid}/Configuration", (Guid id, Plugin plugin) => id == plugin.Id ? Results.Ok(plugin.Configuration) : Results.NotFound())
            .RequireAuthorization();
        app.MapPost("/Plugins/{id:guid}/Configuration", async (Guid id, HttpRequest request, Plugin plugin, IOptions<Microsoft.AspNetCore.Http.Json.JsonOptions> json) =>
        {
            if (id != plugin.Id)
            {
                return Results.NotFound();
            }

            plugin.UpdateConfiguration((PluginConfiguration)(await JsonSerializer.DeserializeAsync(request.Body, plugin.ConfigurationType, json.Value.SerializerOptions))!);
            return Results.NoContent();
        }).RequireAuthorization(Admin);

        app.MapGet("/LiveTv/Channels", (LibraryStore library) => Page(library.Channels.Select(ChannelDto))).RequireAuthorization();
        app.MapGet("/LiveTv/Programs", (string? channelIds, LibraryStore library, GuideTask guide) =>
        {
            // Only the channel filter is read; Jellyfin's other programme query options, such as
            // date ranges and limits, are not bound.
            var wanted = channelIds?.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToHashSet();
            return Page(guide.Programs
                .Where(p => wanted is null || wanted.Contains(p.Key))
                .SelectMany(p => p.Value.Select(program => new
                {
                    program.Id, ChannelId = p.Key, ChannelName = library.Channel(p.Key)?.Name, program.Name, program.EpisodeTitle, program.Overview,
                    program.StartDate, program.EndDate, program.Genres, program.IsMovie, program.IsSeries, program.IsNews, program.IsSports, program.IsKids,
                }))
                .OrderBy(p => p.StartDate));
        }).RequireAuthorization();
        app.MapGet("/Items/{id:guid}/Images/Primary", (Guid id, LibraryStore library) =>
            library.Channel(id)?.GetImageInfo(ImageType.Primary, 0)?.Path is { } path && File.Exists(path)
                ? Results.File(path, new FileExtensionContentTypeProvider().TryGetContentType(path, out var type) ? type : "application/octet-stream")
                : Results.NotFound());

        app.MapPost("/LiveStreams/Open", async (Guid itemId, LibraryStore library, LiveStreamStore streams, HttpContext context) =>
            library.Channel(itemId) is { } channel
                ? Results.Ok(new { MediaSource = await streams.OpenAsync(channel, context.RequestAborted) })
                : Results.NotFound()).RequireAuthorization();
        app.MapPost("/Items/{itemId:guid}/PlaybackInfo", async (Guid itemId, LibraryStore library, LiveStreamStore streams, HttpContext context) =>
            library.Channel(itemId) is { } channel
                ? Results.Ok(new { MediaSources = new[] { await streams.OpenAsync(channel, context.RequestAborted) }, PlaySessionId = Guid.NewGuid().ToString("N") })
                : Results.NotFound()).RequireAuthorization();
        app.MapGet("/LiveTv/LiveStreamFiles/{id}/stream.ts", (string id, LiveStreamStore streams) =>
            streams.GetLiveStreamInfoByUniqueId(id) is { } stream ? Results.Stream(stream.GetStream(), "video/mp2t") : Results.NotFound());
        app.MapPost("/LiveStreams/Close", async (string liveStreamId, LiveStreamStore streams) =>
        {
            await streams.CloseLiveStream(liveStreamId);
            return Results.NoContent();
        }).RequireAuthorization();

        app.MapGet("/System/Configuration", (ServerConfig config) => config.Configuration).RequireAuthorization();
        app.MapGet("/ScheduledTasks", (GuideTask guide) => new[] { new { guide.Id, guide.Key, guide.Name, guide.State, guide.LastExecutionResult } })
            .RequireAuthorization(Admin);
        app.MapPost("/ScheduledTasks/Running/{id}", (string id, GuideTask guide) =>
        {
            if (id != guide.Id)
            {
                return Results.NotFound();
            }

            _ = guide.Run();
            return Results.NoContent();
        }).RequireAuthorization(Admin);

        app.MapGet("/Users", (UserStore users) => users.GetUsers().Select(u => users.GetUserDto(u, null))).RequireAuthorization();
        app.MapPost("/Users/New", async (NewUser request, UserStore users) =>
        {
            var user = await users.CreateUserAsync(request.Name);
            users.SetPassword(user.Id, request.Password ?? string.Empty);
            return users.GetUserDto(user, null);
        }).RequireAuthorization(Admin);
        app.MapPost("/Users/{userId:guid}/Policy", async (Guid userId, UserPolicy policy, UserStore users) =>
        {
            await users.UpdatePolicyAsync(userId, policy);
            return Results.NoContent();
        }).RequireAuthorization(Admin);
        app.MapPost("/Users/AuthenticateByName", (SignIn request, UserStore users, ServerHost host) =>
            users.Authenticate(request.Username, request.Pw ?? string.Empty) is { } signedIn
                ? Results.Ok(new { User = users.GetUserDto(signedIn.Account.User, null), AccessToken = signedIn.Token, ServerId = host.SystemId })
                : Results.Unauthorized());

        app.MapPost("/Sessions/Playing", (PlaybackProgressInfo info, HttpContext context, UserStore users, SessionStore sessions) => Report(info, context, users, sessions, true, false))
            .RequireAuthorization();
        app.MapPost("/Sessions/Playing/Progress", (PlaybackProgressInfo info, HttpContext context, UserStore users, SessionStore sessions) => Report(info, context, users, sessions, false, false))
            .RequireAuthorization();
        app.MapPost("/Sessions/Playing/Stopped", (PlaybackProgressInfo info, HttpContext context, UserStore users, SessionStore sessions) => Report(info, context, users, sessions, false, true))
            .RequireAuthorization();
        app.MapGet("/Sessions", (SessionStore sessions) => sessions.Sessions.Select(s => new
        {
            s.Id, s.UserId, s.UserName, s.NowPlayingItem, Commands = sessions.Commands.Where(c => c.SessionId == s.Id),
        })).RequireAuthorization();

        app.MapGet("/System/ActivityLog/Entries", (ActivityStore activity) => Page(activity.Entries.Select(e => new
        {
            e.Name, e.Overview, e.ShortOverview, e.Type, Date = e.DateCreated, e.UserId, Severity = e.LogSeverity,
        }))).RequireAuthorization(Admin);
    }

    /// <summary>
    /// Every item is returned at once; the StartIndex and Limit that Jellyfin's paged queries
    /// honour are never read.
    /// </summary>
    private static object Page<T>(IEnumerable<T> items)
    {
        var list = items.ToList();
        return new { Items = list, TotalRecordCount = list.Count };
    }

    private static object ChannelDto(LiveTvChannel channel) => new
    {
        channel.Id, channel.Name, channel.Number, channel.ChannelType, Type = "TvChannel", SortName = channel.ForcedSortName, channel.Tags,
        ImageTags = channel.GetImageInfo(ImageType.Primary, 0) is { } image ? new Dictionary<string, string> { ["Primary"] = image.DateModified.Ticks.ToString() } : [],
    };

    private static IResult Report(PlaybackProgressInfo info, HttpContext context, UserStore users, SessionStore sessions, bool started, bool stopped)
    {
        string token = context.User.FindFirst("Jellyfin-Token")!.Value;
        sessions.Report(users.ByToken(token)!, token, info, started, stopped);
        return Results.NoContent();
    }

    // As Jellyfin: the page from Plugin.GetPages(); an HTML page shown inside the dashboard shell, anything else as it is.
    private static IResult ConfigurationPage(string name, HttpContext context, Plugin plugin, ServerHost host)
    {
        var page = plugin.GetPages().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        using var stream = page is null ? null : typeof(Plugin).Assembly.GetManifestResourceStream(page.EmbeddedResourcePath);
        if (stream is null)
        {
            return Results.NotFound();
        }

        string text = new StreamReader(stream).ReadToEnd();
        if (!page!.EmbeddedResourcePath.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
        {
            return Results.Text(text, new FileExtensionContentTypeProvider().TryGetContentType(page.EmbeddedResourcePath, out var type) ? type : "text/plain");
        }

        var credentials = context.User.FindFirst("Jellyfin-Token") is { } token
            ? new { AccessToken = token.Value, UserId = context.User.FindFirst("Jellyfin-UserId")!.Value, ServerId = host.SystemId }
            : null;
        using var shell = new StreamReader(typeof(Web).Assembly.GetManifestResourceStream("dashboard.html")!);
        return Results.Content(shell.ReadToEnd().Replace("{{credentials}}", JsonSerializer.Serialize(credentials)).Replace("{{page}}", text), "text/html; charset=utf-8");
    }

    public sealed record NewUser(string Name, string? Password);

    public sealed record SignIn(string Username, string? Pw);
}
