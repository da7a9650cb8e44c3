/*
 * Serves the plugin's log tools on the admin page. It finds the newest server log file and reads
 * it while the server keeps writing. It can return the last plugin lines, pack a downloadable
 * export, or ask the licensing entry point to upload the logs. The send and consent actions throw
 * when LicenseEntryPoint.Instance is not set; both return the current auto-send flag and last
 * upload time so the page can refresh. Filtering to plugin lines goes through
 * LicenseSecurity.Select with Markers, and the full export passes each line through
 * LicenseSecurity.Redact.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Headend.Licensing;

/// <summary>
/// Jurnalele plugin-ului pentru pagina de administrare: coada, exportul și trimiterea la suport.
/// </summary>
[ApiController]
[Route("Headend")]
[Authorize(Policy = "RequiresElevation")]
public sealed class LogsController : ControllerBase
{
    private readonly IApplicationPaths _paths;

    /// <summary>
    /// Markers passed to LicenseSecurity.Select to pick plugin lines; the last entry falls back to
    /// "Headend" when the namespace is null.
    /// </summary>
    internal static readonly string[] Markers = { "Headend", "Headend".Replace(" ", string.Empty), typeof(Plugin).Namespace ?? "Headend" };

    public LogsController(IApplicationPaths paths)
    {
        _paths = paths;
    }

    internal static FileInfo? CurrentLog(IApplicationPaths paths)
    {
        DirectoryInfo d = new(paths.LogDirectoryPath);
        if (!d.Exists)
        {
            return null;
        }

        // The newest file by last write time, across both name patterns, is taken as the current
        // log; a missing directory gives null.
        return d.GetFiles("embyserver*.txt").Concat(d.GetFiles("*.log"))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .FirstOrDefault();
    }

    /// <summary>Citește partajat: Jellyfin încă scrie în fișier. <see cref="FileShare.ReadWrite" />.</summary>
    internal static IEnumerable<string> ReadShared(FileInfo f)
    {
        using FileStream stream = new(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using StreamReader reader = new(stream, Encoding.UTF8);
        // An iterator: the file opens when enumeration starts and closes when it ends or is
        // abandoned.
        while (reader.ReadLine() is { } line)
        {
            yield return line;
        }
    }

    private static bool IsOurs(string line) => Markers.Any(m => line.Contains(m, StringComparison.OrdinalIgnoreCase));

    /// <summary>Trimite jurnalul curățat la suport.</summary>
    [HttpPost("License/Logs/Send")]
    public async Task<object> PostPluginLogSend([FromBody] PostPluginLogSend? request)
    {
        // A missing body is treated as a default request.
        request ??= new PostPluginLogSend();
        LicenseEntryPoint ep = LicenseEntryPoint.Instance
            ?? throw new InvalidOperationException(Localization.L.T("Licențierea nu a pornit.", "Licensing has not started."));
        string status = await ep.SendLogsAsync("manual", request.Note).ConfigureAwait(false);
        return new PluginLogSendResult
        {
            Status = status,
            AutoSendLogs = ep.Client.State.AutoSendLogs,
            LastLogUploadAt = ep.Client.State.LastLogUploadAt,
        };
    }

    /// <summary>Comutatorul „Trimite întotdeauna automat".</summary>
    [HttpPost("License/Logs/Consent")]
    public object PostPluginLogConsent([FromBody] PostPluginLogConsent? request)
    {
        request ??= new PostPluginLogConsent();
        LicenseEntryPoint ep = LicenseEntryPoint.Instance
            ?? throw new InvalidOperationException(Localization.L.T("Licențierea nu a pornit.", "Licensing has not started."));
        // Stores the consent flag through the licensing client; the response reads it back from
        // the client state.
        ep.Client.SetAutoSendLogs(request.Enabled);
        return new PluginLogSendResult
        {
            Status = "ok",
            AutoSendLogs = ep.Client.State.AutoSendLogs,
            LastLogUploadAt = ep.Client.State.LastLogUploadAt,
        };
    }

    /// <summary>Ultimele linii din jurnal, filtrate la ale plugin-ului.</summary>
    [HttpGet("License/Logs/Tail")]
    public object GetPluginLogTail([FromQuery] GetPluginLogTail? request)
    {
        request ??= new GetPluginLogTail();
        FileInfo? f = CurrentLog(_paths);
        if (f == null)
        {
            return new PluginLogTail { File = "—", Text = Localization.L.T("Jurnalul Jellyfin nu a fost găsit.", "The Jellyfin log was not found.") };
        }

        List<string> lines = LicenseSecurity.Select(ReadShared(f), Markers).ToList();
        // Example: with 30 filtered lines and 20 requested, the first 10 are skipped; any request
        // below 20 or above 5000 is clamped.
        int n = Math.Clamp(request.Lines, 20, 5000);
        return new PluginLogTail
        {
            File = f.Name,
            TotalLines = lines.Count,
            Text = string.Join('\n', lines.Skip(Math.Max(0, lines.Count - n))),
        };
    }

    /// <summary>
    /// Fișierul care pleacă spre suport. Implicit doar liniile plugin-ului, <c>?full=true</c> întreg
    /// jurnalul, curățat. <c>?format=gz</c> dă un .txt.gz, altfel o arhivă ZIP.
    /// </summary>
    [HttpGet("License/Logs/Export")]
    public object GetPluginLogExport([FromQuery] GetPluginLogExport? request)
    {
        request ??= new GetPluginLogExport();
        // Unlike Tail, a missing log makes the export throw instead of returning a message.
        FileInfo f = CurrentLog(_paths) ?? throw new FileNotFoundException(Localization.L.T("Jurnalul Jellyfin nu a fost găsit.", "The Jellyfin log was not found."));
        string header = $"# Headend {LicenseConfig.PluginVersion} · Jellyfin log {f.Name} · exportat {DateTimeOffset.UtcNow:u} · server {LicenseGate.Client?.ServerId}\n";
        // The full export keeps every line but redacts each one; the default keeps only plugin
        // lines.
        string body = request.Full
            ? string.Join('\n', ReadShared(f).Select(LicenseSecurity.Redact))
            : string.Join('\n', LicenseSecurity.Select(ReadShared(f), Markers));
        byte[] content = Encoding.UTF8.GetBytes(header + body);
        string stem = $"jf-headend-log-{DateTime.UtcNow:yyyyMMdd-HHmmss}";

        using MemoryStream packed = new();
        string name, contentType;
        if (string.Equals(request.Format, "gz", StringComparison.OrdinalIgnoreCase))
        {
            using GZipStream gz = new(packed, CompressionLevel.Optimal, leaveOpen: true);
            // The gzip stream is disposed at the end of this block, flushing its data before
            // packed.ToArray runs.
            gz.Write(content);
            name = stem + ".txt.gz";
            contentType = "application/gzip";
        }
        else
        {
            using ZipArchive zip = new(packed, ZipArchiveMode.Create, leaveOpen: true);
            using Stream entry = zip.CreateEntry(stem + ".txt", CompressionLevel.Optimal).Open();
            // The entry and then the archive are disposed at the end of this block, so the ZIP is
            // complete before it is copied out.
            entry.Write(content);
            name = stem + ".zip";
            contentType = "application/zip";
        }

        return File(packed.ToArray(), contentType, name);
    }
}
