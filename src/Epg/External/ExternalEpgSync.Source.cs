using System.Net.Http;
using System.Text.RegularExpressions;
using System.Xml;
using Headend.Channels;
using Headend.Localization;
using Microsoft.Extensions.Logging;

namespace Headend.Epg.External;

public sealed partial class ExternalEpgSync
{
    /// <summary>
    /// O sursa: lista ei de canale (reimprospatata zilnic), apoi, pentru fiecare canal al nostru gasit in ea,
    /// zilele pe care <see cref="NeedsFetch"/> le cere, cate <see cref="IEpgSource.DaysPerRequest"/> pe cerere,
    /// cu pauza configurata intre cereri. Intoarce daca s-a schimbat ceva in ghidul sursei; o eroare ramane
    /// in <see cref="ExternalSourceGuide.LastError"/> si nu opreste celelalte surse.
    /// </summary>
    internal async Task<bool> SyncSourceAsync(IEpgSource source, int days, List<ResolvedChannel> channels, PluginConfiguration settings, CancellationToken cancellationToken)
    {
        var guide = ExternalEpgStore.Get(source.Id);
        var runStarted = DateTimeOffset.UtcNow;
        // "Today" is the calendar date in Romanian time, not in UTC or the server's zone.
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(runStarted, EpgHttp.Romania).DateTime);
        // A negative delay counts as zero, which disables the pause.
        var delay = TimeSpan.FromSeconds(Math.Max(0, settings.EpgExternalRequestDelaySeconds));
        var history = TimeSpan.FromHours(Math.Max(0, settings.EpgHistoryHours));
        var changed = false;
        var requests = 0;

        // Pauza dintre doua cereri catre aceeasi sursa.
        async Task BeforeRequestAsync()
        {
            // The counter increments on every call, so the first request goes out immediately and
            // only later ones wait. It is also the request count logged at the end.
            if (requests++ > 0 && delay > TimeSpan.Zero)
            {
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
        }

        try
        {
            if (guide.Channels.Count == 0 || runStarted - guide.ChannelsFetched > TimeSpan.FromDays(1))
            {
                Progress = source.Name + L.T(": lista de canale", ": channel list");
                await BeforeRequestAsync().ConfigureAwait(false);
                var directory = await source.GetChannelsAsync(cancellationToken).ConfigureAwait(false);
                // The guide is shared with ProgramsFor, which reads it under the same lock.
                lock (guide)
                {
                    guide.Channels = directory;
                    guide.ChannelsFetched = runStarted;
                }
            }

            // Indexul dupa nume se construieste doar daca un canal nu are mapare manuala pentru sursa.
            IReadOnlyDictionary<string, SourceChannel>? index = null;
            var matched = new List<SourceChannel>();
            foreach (var channel in channels)
            {
                var manual = settings.EpgChannelMappings?.Any(m => string.Equals(m.ChannelId, channel.Source.Id, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(m.Source, source.Id, StringComparison.OrdinalIgnoreCase)) == true;
                // The index is built at most once per run, on the first channel without a manual
                // mapping. Manually mapped channels never need it.
                index ??= manual ? null : EpgChannelMatcher.Index(guide.Channels);
                // A source channel matched by several of our channels is fetched only once.
                if (Resolve(settings, source.Id, channel.Source.Id, channel.Name, guide, index) is { } found && matched.All(c => c.Id != found.Id))
                {
                    matched.Add(found);
                }
            }

            for (var i = 0; i < matched.Count; i++)
            {
                var sourceChannel = matched[i];
                Progress = source.Name + ": " + (i + 1) + L.T(" din ", " of ") + matched.Count + " (" + sourceChannel.Name + ")";
                ExternalChannelGuide channelGuide;
                lock (guide)
                {
                    // The empty per-channel guide is created and stored under the lock because the
                    // dictionary is shared.
                    channelGuide = guide.Guides.GetValueOrDefault(sourceChannel.Id) ?? (guide.Guides[sourceChannel.Id] = new ExternalChannelGuide());
                }

                // Only start, end and title are compared, so changes to other fields do not mark
                // the source as changed.
                var before = channelGuide.Programs.Select(p => (p.Start, p.End, p.Title)).ToList();
                var wanted = Enumerable.Range(0, days).Select(today.AddDays)
                    .Where(day => NeedsFetch(channelGuide, day, today, runStarted)).ToList();
                while (wanted.Count > 0)
                {
                    // O cerere acopera ziua ceruta si urmatoarele DaysPerRequest - 1 zile.
                    var first = wanted[0];
                    // For example, with DaysPerRequest 3 and wanted days 10, 11 and 13, a request
                    // from day 10 covers 10 and 11. Day 13 is not before 10+3, so it is left for a
                    // second request.
                    var covered = wanted.TakeWhile(day => day < first.AddDays(source.DaysPerRequest)).ToList();
                    wanted.RemoveRange(0, covered.Count);
                    await BeforeRequestAsync().ConfigureAwait(false);
                    var programs = await source.GetProgramsAsync(sourceChannel, first, cancellationToken).ConfigureAwait(false);
                    lock (guide)
                    {
                        ExternalEpgStore.Merge(channelGuide, programs, covered, history);
                    }
                }

                changed |= !before.SequenceEqual(channelGuide.Programs.Select(p => (p.Start, p.End, p.Title)));
            }

            // This is reached only when every request succeeded. After a caught error LastSync
            // keeps its old value, so the scheduler still sees the source as due.
            guide.LastSync = DateTimeOffset.UtcNow;
            guide.LastError = null;
            _logger.LogInformation("Headend: ghid extern {0}: {1} canale potrivite, {2} cereri", source.Name, matched.Count, requests);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or XmlException or System.Text.Json.JsonException
            or InvalidDataException or FormatException or RegexMatchTimeoutException
            || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // Only network, parse and timeout errors land here; a cancellation the caller did not
            // request counts as a timeout. Anything else, including the caller cancelling,
            // propagates and skips the save below.
            guide.LastError = ex is OperationCanceledException
                ? L.T("Sursa nu a răspuns la timp.", "The source did not respond in time.")
                : ex.Message;
            _logger.LogWarning("Headend: ghidul extern {0} nu s-a sincronizat: {1}", source.Name, guide.LastError);
        }

        // The guide is saved even after an error, so LastError and any programmes merged before
        // the failure persist.
        ExternalEpgStore.Save(source.Id);
        return changed;
    }
}
