using System.Text.Json;
using Headend.Epg.External;

namespace Headend.Iptv;

/// <summary>Seturile de date ale API-ului iptv-org, pastrate pe disc in dosarul de date al pluginului si aduse
/// din nou cand au o zi.</summary>
public static class IptvOrgApi
{
    private const string BaseUrl = "https://iptv-org.github.io/api/";
    private const long MaxBytes = 64L * 1024 * 1024;
    private static readonly string[] Names = ["channels", "streams", "blocklist", "countries", "guides"];
    private static readonly SemaphoreSlim FetchLock = new(1, 1);

    /// <summary>Fisierul unui set de date, sau null fara plugin.</summary>
    internal static string? PathOf(string name)
        => Plugin.Instance is { } plugin ? Path.Combine(plugin.DataFolderPath, "iptv-org", name + ".json") : null;

    /// <summary>Setul de date din cache; null cand nu a fost adus niciodata.</summary>
    public static JsonDocument? Open(string name)
    {
        var path = PathOf(name);
        if (path == null || !File.Exists(path)) return null;
        using var file = File.OpenRead(path);
        return JsonDocument.Parse(file);
    }

    /// <summary>Campul text al unui obiect, sau null.</summary>
    public static string? Str(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>Textele unui camp de tip lista; nimic cand campul lipseste.</summary>
    public static IEnumerable<string> Strings(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString()!).ToList()
            : [];

    /// <summary>Aduce seturile care lipsesc sau au o zi; true cand a adus vreunul.</summary>
    internal static async Task<bool> RefreshStaleAsync(CancellationToken cancellationToken)
    {
        await FetchLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var refreshed = false;
            foreach (var name in Names)
            {
                var path = PathOf(name);
                if (path == null || (File.Exists(path) && DateTime.UtcNow - File.GetLastWriteTimeUtc(path) < TimeSpan.FromDays(1)))
                {
                    continue;
                }

                var text = await EpgHttp.GetStringAsync(BaseUrl + name + ".json", cancellationToken, MaxBytes).ConfigureAwait(false);
                // Un raspuns stricat nu inlocuieste un cache bun.
                using (JsonDocument.Parse(text))
                {
                }

                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await File.WriteAllTextAsync(path + ".tmp", text, cancellationToken).ConfigureAwait(false);
                File.Move(path + ".tmp", path, overwrite: true);
                refreshed = true;
            }

            return refreshed;
        }
        finally
        {
            FetchLock.Release();
        }
    }
}
