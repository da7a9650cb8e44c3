using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Model.LiveTv;

namespace Headend.Enigma2;

/// <summary>
/// Legatura dintre un tuner din Jellyfin si boxa cu care vorbeste.
///
/// Optiunile boxei se tin in configurarea plugin-ului, dupa <c>tuner.id</c> al
/// Jellyfin, iar parola separat, in depozitul de secrete.
/// </summary>
public static class BoxConnection
{
    static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Optiunile boxei acestui tuner.
    ///
    /// Pe planul de editare se dau exact optiunile din <see cref="Editing"/>,
    /// nesalvate. Altfel se cauta boxa salvata pentru tuner si i se adauga parola
    /// din depozitul de secrete; daca nu exista, se dau optiunile implicite.
    /// </summary>
    public static BoxOptions ReadOptions(TunerHostInfo tuner)
    {
        // A value here means an action started from the settings screen. The unsaved options win
        // and no secret is read, so whatever is on screen, password included, is used as is.
        var editing = Editing.Value;
        if (editing is not null)
        {
            return editing;
        }

        var boxes = Plugin.Instance?.Configuration.Boxes;
        // Tuner ids match ignoring case, and the first match wins. A missing plugin or box list
        // gives the defaults, just as no match does.
        var stored = boxes?.FirstOrDefault(b => string.Equals(b.TunerId, tuner.Id, StringComparison.OrdinalIgnoreCase));
        return stored is null ? new BoxOptions() : BoxSecrets.WithPassword(stored);
    }

    /// <summary>
    /// Salveaza optiunile unei boxe pentru un tuner, inlocuind ce era salvat
    /// inainte pentru acelasi tuner. Parola trece in depozitul de secrete.
    /// </summary>
    public static void SaveOptions(string tunerId, BoxOptions options)
    {
        var plugin = Plugin.Instance ?? throw new InvalidOperationException("Plugin-ul nu este incarcat.");

        // The id must be set before Absorb. Absorb skips boxes with an empty TunerId, and the
        // password would then stay in the configuration in plain text.
        options.TunerId = tunerId;
        BoxSecrets.Absorb([options], plugin.Secrets);

        // Every entry for this tuner is dropped before the add, so each tuner keeps at most one
        // box.
        var boxes = plugin.Configuration.Boxes.Where(b => !string.Equals(b.TunerId, tunerId, StringComparison.OrdinalIgnoreCase)).ToList();
        boxes.Add(options);
        plugin.Configuration.Boxes = boxes.ToArray();
        plugin.SaveConfiguration();
    }

    /// <summary>Sterge boxa si parola ei; nu face nimic daca tuner-ul nu are boxa salvata.</summary>
    public static void RemoveOptions(string tunerId)
    {
        var plugin = Plugin.Instance;
        // When no box matches, nothing is written, not even the configuration.
        if (plugin is null || plugin.Configuration.Boxes.All(b => !string.Equals(b.TunerId, tunerId, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        plugin.Configuration.Boxes = plugin.Configuration.Boxes
            .Where(b => !string.Equals(b.TunerId, tunerId, StringComparison.OrdinalIgnoreCase))
            .ToArray();

        plugin.Secrets.Set(BoxSecrets.Key(tunerId), null);
        plugin.SaveConfiguration();
    }

    /// <summary>
    /// Un client OpenWebif pentru boxa acestui tuner Jellyfin, cu timpii de
    /// asteptare din configurarea plugin-ului, tinuti intre limite.
    /// </summary>
    public static OpenWebifClient CreateClient(TunerHostInfo tuner)
    {
        var config = Plugin.Instance?.Configuration ?? new PluginConfiguration();
        // Timeouts are bounded. A request timeout of 2 s becomes 5 s and 1000 s becomes 300 s; the
        // EPG timeout stays within 10 to 900 s.
        return new OpenWebifClient(tuner.Url, ReadOptions(tuner))
        {
            RequestTimeout = TimeSpan.FromSeconds(Math.Clamp(config.BoxRequestTimeoutSeconds, 5, 300)),
            EpgTimeout = TimeSpan.FromSeconds(Math.Clamp(config.EpgRequestTimeoutSeconds, 10, 900)),
        };
    }

    /// <summary>
    /// Bouquet-urile unei boxe, fiecare cu semnul daca e de radio.
    ///
    /// Bouquet-urile de radio se cer numai cand radio-ul e inclus sau cand s-au
    /// ales bouquet-uri anume. O boxa fara radio poate raspunde cu eroare la
    /// aceasta cerere; atunci se merge mai departe numai cu televiziunea.
    /// </summary>
    public static async Task<List<(Bouquet Bouquet, bool Radio)>> ResolveBouquetsAsync(
        OpenWebifClient client,
        BoxOptions options,
        CancellationToken cancellationToken)
    {
        // The TV call has no catch, so a failure here ends the whole resolution.
        var tv = await client.GetBouquetsAsync(radio: false, cancellationToken).ConfigureAwait(false);

        // Radio is also fetched when bouquets are chosen, because a chosen reference may name a
        // radio bouquet.
        var wantRadio = options.IncludeRadio || options.Bouquets.Length > 0;
        IReadOnlyList<Bouquet> radio = [];
        if (wantRadio)
        {
            try
            {
                radio = await client.GetBouquetsAsync(radio: true, cancellationToken).ConfigureAwait(false);
            }
            catch (IOException)
            {
                // O boxa fara radio nu are bouquet-uri de radio de dat.
            }
        }

        var all = tv.Select(b => (Bouquet: b, Radio: false))
            .Concat(radio.Select(b => (Bouquet: b, Radio: true)))
            .ToList();

        // Fara nicio alegere de bouquet-uri se iau toate, radio-ul numai daca e inclus.
        if (options.Bouquets.Length == 0)
        {
            return options.IncludeRadio ? all : all.Where(b => !b.Radio).ToList();
        }

        // Bouquet-urile alese vin in ordinea in care le-a ales operatorul.
        var wanted = new List<(Bouquet, bool)>();
        foreach (var reference in options.Bouquets)
        {
            // Matching is ordinal and case-sensitive. Chosen references no longer on the box are
            // skipped.
            var found = all.FirstOrDefault(b => string.Equals(b.Bouquet.Reference, reference, StringComparison.Ordinal));
            // A default tuple has a null Bouquet, which marks no match.
            if (found.Bouquet is not null)
            {
                wanted.Add(found);
            }
        }

        return wanted;
    }

    /// <summary>
    /// Optiunile boxei de pe ecranul de setari, nesalvate, ca actiunile pornite de
    /// acolo sa foloseasca ce e pe ecran si nu ce e salvat.
    ///
    /// <see cref="AsyncLocal{T}"/>: valoarea ramane cu contextul de executie si
    /// peste <c>await</c>, spre deosebire de <c>ThreadStatic</c>.
    /// </summary>
    internal static readonly AsyncLocal<BoxOptions?> Editing = new();
}
