using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Headend.Channels;
using Headend.Epg.External;
using Headend.Licensing;
using Headend.Platform;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MediaBrowser.Controller.LiveTv;

namespace Headend.Epg.External;

/// <summary>
/// Descarca zilnic ghidurile din mai multe surse externe, in ordinea de prioritate configurata,
/// potriveste canalele noastre cu canalele fiecarei surse si serveste programele gasite pentru un canal.
/// </summary>
public sealed partial class ExternalEpgSync : IHostedService, IDisposable
{
    private readonly CancellationTokenSource _shutdown = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ILiveTvManager _liveTvManager;
    private readonly ILogger _logger;
    private Timer? _timer;

    public ExternalEpgSync(ILiveTvManager liveTvManager, ILoggerFactory logManager)
    {
        _liveTvManager = liveTvManager;
        _logger = logManager.CreateLogger(nameof(Headend));
    }

    public static ExternalEpgSync? Instance { get; private set; }
    public bool Running { get; private set; }
    public string? Progress { get; private set; }

    private static PluginConfiguration Settings => Plugin.Instance?.Configuration ?? new PluginConfiguration();

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Migration runs before the timer exists, so the first check already reads migrated
        // settings.
        Plugin.Instance?.MigrateConfiguration();
        Run();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    private void Run()
    {
        Instance = this;
        // The first check runs two minutes after start, then every five minutes. Overlapping
        // checks are kept from syncing twice by the Running flag and RunAsync's gate.
        _timer = new Timer(_ => _ = CheckScheduleAsync(), null, TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5));
    }

    public void Dispose()
    {
        _shutdown.Cancel();
        _timer?.Dispose();
    }

    /// <summary>Sursele configurate acum si cat vor fetch-ui, in ordinea de prioritate.</summary>
    public static List<(IEpgSource Source, int Days)> EnabledSources(PluginConfiguration settings)
    {
        var all = new List<(IEpgSource Source, int Days, bool Enabled)>
        {
            (new ProgrameTvSource(), Math.Clamp(settings.EpgProgrameTvDays, 1, 7), settings.EpgProgrameTvEnabled),
            (new CinemagiaSource(), 7, settings.EpgCinemagiaEnabled)
        };
        foreach (var (id, name, url, provider) in XmltvSource.PresetsFor(settings))
        {
            // A preset whose provider is not "epgshare01" follows the OpenEPG switch.
            all.Add((new XmltvSource(id, name, url), 7, provider == "epgshare01" ? settings.EpgEpgshare01Enabled : settings.EpgOpenEpgEnabled));
        }
        if (!string.IsNullOrWhiteSpace(settings.EpgXmltvLocation))
        {
            all.Add((new XmltvSource(settings.EpgXmltvLocation), 14, settings.EpgXmltvEnabled));
        }

        var order = (settings.EpgSourceOrder ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // Ids listed in EpgSourceOrder come first, in that order and matched case-sensitively.
        // Unlisted sources follow in list order, because OrderBy is stable. For example,
        // "cinemagia,programetv" puts Cinemagia before programetv.ro, followed by the presets.
        return all.Where(s => s.Enabled).OrderBy(s => { var i = order.IndexOf(s.Source.Id); return i < 0 ? int.MaxValue : i; })
            .Select(s => (s.Source, s.Days))
            .ToList();
    }

    /// <summary>Toate id-urile de sursa cunoscute.</summary>
    public static IReadOnlyList<string> AllSourceIds(PluginConfiguration settings)
        => AllSources(settings).Select(s => s.Id).ToList();

    /// <summary>Id + eticheta pentru toate sursele cunoscute, inclusiv presetele XMLTV si XMLTV-ul propriu.</summary>
    public static List<(string Id, string Name)> AllSources(PluginConfiguration settings) =>
        new[] { ("programetv", "programetv.ro"), ("cinemagia", "cinemagia.ro") }
            .Concat(XmltvSource.PresetsFor(settings).Select(p => (p.Id, p.Name)))
            .Append(("xmltv", "XMLTV"))
            .ToList();

    /// <summary>Site-ul din ghidurile iptv-org care corespunde sursei, daca exista unul.</summary>
    private static string? GuideSite(string sourceId) => sourceId == "programetv" ? "programetv.ro" : null;

    /// <summary>
    /// Canalul sursei pentru un canal al nostru: maparea manuala are prioritate, apoi id-ul de site
    /// din iptv-org, apoi potrivirea dupa nume.
    /// </summary>
    public static SourceChannel? Resolve(PluginConfiguration settings, string sourceId, string channelId, string channelName, ExternalSourceGuide guide, IReadOnlyDictionary<string, SourceChannel>? index = null)
    {
        var manual = settings.EpgChannelMappings?.FirstOrDefault(m => string.Equals(m.ChannelId, channelId, StringComparison.OrdinalIgnoreCase) && string.Equals(m.Source, sourceId, StringComparison.OrdinalIgnoreCase));
        if (manual != null)
        {
            // An empty id or "-" in a manual mapping means no channel for this source. It also
            // stops the iptv-org and name fallbacks.
            if (string.IsNullOrEmpty(manual.SourceChannelId) || manual.SourceChannelId == "-")
            {
                return null;
            }
            // A mapping to an id missing from the source's list also returns null, without falling
            // back.
            return guide.Channels.FirstOrDefault(c => string.Equals(c.Id, manual.SourceChannelId, StringComparison.OrdinalIgnoreCase));
        }

        // Acelasi canal apare cu grafii diferite ale numelui; id-ul de site din iptv-org il identifica
        // sigur, deci potrivirea dupa nume ramane doar ca rezerva.
        if (GuideSite(sourceId) is { } ourSite &&
            IptvOrgFor(channelId, channelName) is { } iptvOrgChannel &&
            iptvOrgChannel.Guides.TryGetValue(ourSite, out var siteId))
        {
            var exact = guide.Channels.FirstOrDefault(c => string.Equals(c.Id, siteId, StringComparison.OrdinalIgnoreCase));
            // If the iptv-org site id is not in the source's list, resolution falls through to
            // name matching.
            if (exact != null) return exact;
        }
        // Without a prebuilt index, one is built on every call. Callers resolving many channels
        // pass one in.
        return EpgChannelMatcher.Match(channelName, index ?? EpgChannelMatcher.Index(guide.Channels));
    }

    private static IptvOrgChannel? IptvOrgFor(string channelId, string channelName)
    {
        // Canalele importate din M3U se cauta dupa tvg-id, daca il au; restul dupa nume.
        if (channelId.StartsWith("iptv_", StringComparison.OrdinalIgnoreCase) &&
            Headend.Iptv.IptvCatalog.Get(channelId)?.TvgId is { } tvg)
        {
            // The tvg-id lookup's result is returned as is, with no fallback to the name.
            return IptvOrgCatalog.Get(tvg);
        }
        return IptvOrgCatalog.Match(channelName);
    }

    /// <summary>
    /// Starea afisata in zona administratorului, pe sursa: canale gasite, canale mapate, programe,
    /// ultima sincronizare si ultima eroare.
    /// </summary>
    public List<ExternalSourceStatus> Status()
    {
        var settings = Settings;
        var enabled = EnabledSources(settings).Select(s => s.Source.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var channels = TargetChannels(settings);
        var result = new List<ExternalSourceStatus>();
        foreach (var (id, name) in AllSources(settings))
        {
            var guide = ExternalEpgStore.Get(id);
            var index = EpgChannelMatcher.Index(guide.Channels);
            // A source with no channel list reports zero mapped channels without resolving
            // anything.
            result.Add(new ExternalSourceStatus
            {
                Id = id,
                Name = name,
                Enabled = enabled.Contains(id),
                SourceChannels = guide.Channels.Count,
                MappedChannels = guide.Channels.Count == 0 ? 0 : channels.Count(c => Resolve(settings, id, c.Source.Id, c.Name, guide, index) != null),
                Programs = guide.Guides.Values.Sum(g => g.Programs.Count),
                LastSync = guide.LastSync,
                LastError = guide.LastError
            });
        }
        return result;
    }
    
    /// <summary>
    /// Catalogul iptv-org se reimprospateaza din tick-ul timer-ului, cel mult o data pe ora, daca e
    /// invechit; dupa o actualizare ghidul se recalculeaza.
    /// </summary>
    private DateTimeOffset _iptvOrgAttempt;

    private async Task RefreshIptvOrgAsync(PluginConfiguration settings)
    {
        // There is at most one attempt per hour, measured from the last attempt rather than the
        // last success, so a failing download is not retried on every five-minute tick.
        if (!LicenseGate.AllowsFull || !settings.ChannelGenresFromIptvOrg || DateTimeOffset.UtcNow - _iptvOrgAttempt < TimeSpan.FromHours(1))
        {
            return;
        }
        _iptvOrgAttempt = DateTimeOffset.UtcNow;
        try
        {
            if (await IptvOrgCatalog.RefreshIfStaleAsync(_shutdown.Token).ConfigureAwait(false))
            {
                _logger.LogInformation("Headend: baza iptv-org actualizata ({0} posturi)", IptvOrgCatalog.Data.Channels.Count);
                // A new iptv-org catalog can change channel matches, which is why the guide is
                // refreshed.
                EpgSync.Instance?.RequestGuideRefresh();
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or RegexMatchTimeoutException or IOException or OperationCanceledException or System.Text.Json.JsonException)
        {
            // Shutdown cancellation is swallowed here as well, so the tick goes on to the schedule
            // check.
            _logger.LogWarning("Headend: baza iptv-org nu a putut fi adusa: {0}", ex.Message);
        }
    }

    /// <summary>Canalele vizibile, fara radio: cele ale tunerelor proprii plus canalele din
    /// <see cref="Headend.Iptv.IptvCatalog"/>, cand IPTV-ul e activ si exista un tuner IPTV.</summary>
    public List<ResolvedChannel> TargetChannels(PluginConfiguration settings)
    {
        var boxChannels = LiveTvSources.GetTunerHostInfos(_liveTvManager, "headend")
            .SelectMany(t => ChannelRules.Apply(ChannelCatalog.Get(t.Id), settings));
        var iptv = settings.IptvEnabled && LiveTvSources.GetTunerHostInfos(_liveTvManager, "headend-iptv").Count > 0
            ? Headend.Iptv.IptvCatalog.Resolve(settings)
            : Enumerable.Empty<ResolvedChannel>();
        // Hidden and radio channels are never matched or fetched.
        return boxChannels.Concat(iptv).Where(c => c.Visible && !c.Source.IsRadio).ToList();
    }

    /// <summary>Sincronizeaza cand o sursa activa n-a rulat niciodata sau, dupa ora configurata,
    /// cand ultima ei sincronizare e dinaintea zilei de azi.</summary>
    private async Task CheckScheduleAsync()
    {
        var settings = Settings;
        // The catalog refresh runs before the Running check, so a long sync does not hold it up.
        await RefreshIptvOrgAsync(settings).ConfigureAwait(false);
        var sources = EnabledSources(settings);
        if (Running || sources.Count == 0)
        {
            return;
        }

        var local = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, EpgHttp.Romania);
        var stamps = sources.Select(s => ExternalEpgStore.Get(s.Source.Id).LastSync).ToList();
        var never = stamps.Any(l => l == null);
        // The hour is clamped to 0–23. For example, with EpgExternalSyncHour 6, a source last
        // synced yesterday runs on the first tick at or after 06:00 Romanian time. A source that
        // never synced runs at any hour.
        var due = local.Hour >= Math.Clamp(settings.EpgExternalSyncHour, 0, 23) &&
                  stamps.Any(l => l == null || TimeZoneInfo.ConvertTime(l.Value, EpgHttp.Romania).Date < local.Date);
        if (never || due)
        {
            // A run covers every enabled source, including those already synced today.
            await RunAsync(_shutdown.Token).ConfigureAwait(false);
        }
    }

    /// <summary>Descarca toate sursele active una cate una; intoarce false daca licenta nu permite
    /// sau o sincronizare ruleaza deja.</summary>
    public async Task<bool> RunAsync(CancellationToken cancellationToken)
    {
        // A zero timeout makes a second caller return false at once instead of queueing.
        if (!LicenseGate.AllowsFull || !await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        Running = true;
        try
        {
            var settings = Settings;
            var channels = TargetChannels(settings);
            var changed = false;
            foreach (var (source, days) in EnabledSources(settings))
            {
                // Sources run one after another in priority order. An error caught inside one
                // source does not stop the next.
                changed |= await SyncSourceAsync(source, days, channels, settings, cancellationToken).ConfigureAwait(false);
            }

            // Ghidul se reimprospateaza doar daca o sursa a adus ceva nou.
            if (changed)
            {
                EpgSync.Instance?.RequestGuideRefresh();
            }
        }
        finally
        {
            Running = false;
            Progress = null;
            _gate.Release();
        }
        return true;
    }

    /// <summary>Zilele nedescarcate se cer mereu, iar cele de dupa maine nu se mai cer; azi si maine
    /// se cer din nou daca au fost descarcate intr-o zi anterioara, inaintea rularii curente.</summary>
    internal static bool NeedsFetch(ExternalChannelGuide guide, DateOnly day, DateOnly today, DateTimeOffset runStarted)
    {
        // Keys use the invariant yyyy-MM-dd format, so they do not depend on the current culture.
        var key = day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        if (!guide.FetchedDays.TryGetValue(key, out var age))
        {
            return true;
        }
        // Once fetched, days after tomorrow are never fetched again.
        if (day > today.AddDays(1))
        {
            return false;
        }
        // Today and tomorrow are refetched once per day, and only if their last fetch fell on an
        // earlier Romanian day and before this run started. Tomorrow fetched yesterday evening is
        // fetched again today; fetched earlier today, it is not.
        return DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(age, EpgHttp.Romania).DateTime) < today && age < runStarted;
    }

    /// <summary>Programele fiecarei surse active (in ordinea de prioritate) care ating fereastra
    /// dintre <paramref name="from"/> si <paramref name="to"/>, pentru canalul dat.</summary>
    public static List<(string Source, IReadOnlyList<ExternalProgram> Programs)> ProgramsFor(PluginConfiguration settings, string channelId, string channelName, long from, long to)
    {
        var result = new List<(string Source, IReadOnlyList<ExternalProgram> Programs)>();
        foreach (var (source, _) in EnabledSources(settings))
        {
            var guide = ExternalEpgStore.Get(source.Id);
            List<ExternalProgram> programs;
            // Resolving and copying happen under the guide lock, so a merge in progress is never
            // seen halfway.
            lock (guide)
            {
                var matched = Resolve(settings, source.Id, channelId, channelName, guide);
                programs = matched != null && guide.Guides.TryGetValue(matched.Id, out var channelGuide)
                    ? channelGuide.Programs.Where(p => p.End > from && p.Start < to).ToList()
                    : new List<ExternalProgram>();
            }
            // Sources with nothing in the window are left out, so an empty result means no source
            // had programmes.
            if (programs.Count > 0)
            {
                result.Add((source.Id, programs));
            }
        }
        return result;
    }
}
