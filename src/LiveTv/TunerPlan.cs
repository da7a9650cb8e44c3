using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Headend.LiveTv;

/// <summary>
/// Decizia de tunere: canalele din același mux (același TS) se reutilizează din aceeași sesiune, NU ocupă câte
/// un tuner fiecare. Canalele de pe alte muxuri cer tunere fizice diferite.
/// </summary>
internal static class TunerPlan
{
    internal readonly record struct OpenChannel<T>(string? Mux, bool Warm, DateTimeOffset? WarmSince, T Item);

    /// <summary>Hosturile Xtream au cheia mux = null (nu e transport): fiecare canal e propriul mux.</summary>
    internal static int TunersInUse<T>(IEnumerable<OpenChannel<T>> open) =>
        open.Select((c, i) => c.Mux ?? "#" + i.ToString(CultureInfo.InvariantCulture))
            .Distinct(StringComparer.OrdinalIgnoreCase).Count();

    /// <summary>
    /// (permite, candidatele de terminat ca să încapă noul mux): dedup după mux — doar muxurile TERMINABILE
    /// (toate canalele lor sunt „calde”) se eliberează, cea mai veche întâi. Nimic terminat ⇒ REFUZĂ.
    /// </summary>
    internal static (bool Allow, List<T> Victims) Decide<T>(string? mux, int tunerCount,
        IReadOnlyList<OpenChannel<T>> open)
    {
        List<T> victims = [];
        if (tunerCount <= 0) { return (true, victims); }
        List<(string Key, OpenChannel<T> C)> keys = open.Select((c, i) =>
            (c.Mux ?? "#" + i.ToString(CultureInfo.InvariantCulture), c)).ToList();
        if (mux is not null && keys.Any(k => string.Equals(k.Key, mux, StringComparison.OrdinalIgnoreCase)))
        {
            return (true, victims); // reutilizare — tunerul nu crește
        }

        List<IGrouping<string, (string Key, OpenChannel<T> C)>> groups =
            keys.GroupBy(k => k.Key, StringComparer.OrdinalIgnoreCase).ToList();
        int inUse = groups.Count;
        if (inUse < tunerCount) { return (true, victims); }
        foreach (IGrouping<string, (string Key, OpenChannel<T> C)> g in groups.Where(
                     g => g.All(k => k.C.Warm))
                 .OrderBy(g => g.Max(static k => k.C.WarmSince ?? DateTimeOffset.MinValue)).ToList())
        {
            if (inUse < tunerCount) { break; }
            victims.AddRange(g.Select(static k => k.C.Item));
            inUse--;
        }
        return inUse < tunerCount ? (true, victims) : (false, []);
    }
}
