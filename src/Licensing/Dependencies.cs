/*
 * Ships installer shell scripts as embedded resources under the "Headend.tools." prefix, writes
 * them to a tools folder in the plugin data directory, and builds a root shell command for the
 * administrator to paste and run. Nothing here executes the scripts: RunAsync only extracts them
 * and returns text. The command re-checks each script's SHA-256 against the hash of the embedded
 * copy before running anything. DependenciesController exposes a status listing and an install
 * request, and answers each with a DependencyStatus that carries the platform-specific
 * instructions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Headend.Localization;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Headend.Licensing;

/// <summary>
/// Componente externe ale plugin-ului, sursa de adevăr = scripturile din DLL (resursele Headend.tools.*).
/// Le extrage într-un director al plugin-ului și dă administratorului comanda de instalare; comanda verifică
/// SHA-256 al scripturilor față de amprentele din DLL înainte să le ruleze.
/// </summary>
public static class Dependencies
{
    /// <summary>
    /// The array is rebuilt on every read, so the texts are evaluated per call. Key is what
    /// Instructions and the controller's Status look up with First, which throws
    /// InvalidOperationException for a key not listed here.
    /// </summary>
    public static (string Key, string Title, string Script, string Detail)[] Components =>
    [
        ("ffmpeg", L.T(
                "ffmpeg Headend (filtre GPU / NVENC, upscaling)",
                "Headend ffmpeg (GPU / NVENC filters, upscaling)"), "build-ffmpeg.sh",
            L.T(
                "compilează ffmpeg cu suport NVENC în /usr/local/lib/headend/ffmpeg",
                "builds ffmpeg with NVENC support in /usr/local/lib/headend/ffmpeg")),
    ];

    public static string ToolsDir => Path.Combine(Plugin.Instance.DataFolderPath, "tools");

    /// <summary>Scrie scripturile din resurse pe disc (idempotent). Returnează directorul.</summary>
    public static string Extract()
    {
        // The folder must exist first because File.Create does not create missing parent
        // directories; the call does nothing if the folder is already there.
        Directory.CreateDirectory(ToolsDir);
        Assembly asm = typeof(Dependencies).Assembly;
        // Only resources with the ordinal prefix are written. Each run overwrites existing copies,
        // because File.Create truncates, so the disk files follow the DLL contents.
        foreach (string res in asm.GetManifestResourceNames().Where(n => n.StartsWith("Headend.tools.", StringComparison.Ordinal)))
        {
            // Cutting the prefix turns "Headend.tools.build-ffmpeg.sh" into "build-ffmpeg.sh"; the
            // rest of the name, dots included, becomes the file name.
            string target = Path.Combine(ToolsDir, res["Headend.tools.".Length..]);
            using Stream s = asm.GetManifestResourceStream(res)!;
            using FileStream f = File.Create(target);
            s.CopyTo(f);
            try
            {
                if (!OperatingSystem.IsWindows())
                {
                    // Sets mode 0744: the owner can read, write and execute, while group and
                    // others can only read. Any exception here is swallowed, and extraction moves
                    // on to the next resource.
                    File.SetUnixFileMode(target, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
                }
            }
            catch { }
        }

        return ToolsDir;
    }

    /// <summary>
    /// The checks run in this order, so a Windows host is "windows" whatever files exist, and a
    /// Debian-based container with /.dockerenv reports "docker", not "debian". Instructions handles
    /// "debian" and "linux" alike.
    /// </summary>
    public static string Platform()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return "windows";
        }

        if (File.Exists("/.dockerenv"))
        {
            return "docker";
        }

        if (File.Exists("/etc/debian_version"))
        {
            return "debian";
        }

        return "linux";
    }

    /// <summary>
    /// Fișierele din care se compune fiecare instalator: instalatorul (primul) + ce folosește el.
    /// </summary>
    public static string[] Bundle(string component) => component switch
    {
        // paznicul instalează și ffmpeg-ul (build-ffmpeg.sh)
        "guard" => ["install-guard.sh", "emby-guard.sh", "build-ffmpeg.sh"],
        // scriptul de instalare împreună cu sursa C
        "live-hls" => ["install-live-hls.sh", "ffmpeg-live-hls.c"],
        // ffmpeg: doar scriptul
        _ => ["build-ffmpeg.sh"],
    };

    /// <summary>
    /// SHA-256 (hex, litere mici) al unui fișier de instalator, citit din resursele Headend.tools.* ale
    /// assembly-ului. Dacă resursa lipsește → InvalidOperationException.
    /// </summary>
    public static string EmbeddedSha256(string file)
    {
        // The resource name is the prefix plus the file name, the reverse of the mapping in
        // Extract. The hash therefore comes from the bytes inside the assembly, not from the
        // extracted copy on disk.
        Assembly asm = typeof(Dependencies).Assembly;
        using Stream s = asm.GetManifestResourceStream("Headend.tools." + file)
            ?? throw new InvalidOperationException("script lipsa din DLL: " + file);
        return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
    }

    /// <summary>
    /// Comanda de rulat ca root: copiază fișierele din directorul sursă (argumentul pozițional $1) într-un
    /// director temporar, le verifică SHA-256 față de amprentele din DLL și abia apoi rulează instalatorul.
    /// O referință de variabilă de shell ($...) se pune între ghilimele duble, orice altă cale se citează.
    /// </summary>
    public static string RootCommand(string component, string sourceDir)
    {
        // The first file of the bundle is the one executed; the others are only copied and
        // verified alongside it.
        string[] files = Bundle(component);
        // Each file becomes "$1/name" in double quotes, so the source directory passed as the
        // first positional argument is expanded inside the root shell.
        string copy = string.Join(" ", files.Select(f => "\"$1/" + f + "\""));
        // Each entry is "hash  name" with two spaces, the line format sha256sum -c reads. printf
        // prints one entry per line, and --strict makes a malformed line fail too. With set -e,
        // any failure aborts before bash runs the installer.
        string verify = string.Join(" ", files.Select(f => "\"" + EmbeddedSha256(f) + "  " + f + "\""));
        // The runner is wrapped in single quotes below, so it must contain no single quote. It
        // copies the files into a fresh mktemp directory, then checks and runs them from there.
        // The EXIT trap deletes that directory whether the run succeeds or fails.
        string runner = "set -e; d=$(mktemp -d); trap \"rm -rf \\\"$d\\\"\" EXIT; cp -- " + copy
            + " \"$d\"/; cd \"$d\"; printf \"%s\\n\" " + verify + " | sha256sum -c --strict --quiet; bash \"$d/" + files[0] + "\"";
        // Example: "$s" becomes "\"$s\"" so that the calling shell expands it. /data/it's becomes
        // '/data/it'\''s', which closes the quote, adds an escaped quote and reopens it, so no
        // character is interpreted.
        string dir = sourceDir.StartsWith('$') ? "\"" + sourceDir + "\"" // deja o referință de variabilă de shell
            : "'" + sourceDir.Replace("'", "'\\''", StringComparison.Ordinal) + "'";
        // "_" fills $0 of bash -c, so the quoted directory reaches the runner as $1.
        return "sudo bash -c '" + runner + "' _ " + dir;
    }

    public static string Instructions(string component)
    {
        (string Key, string Title, string Script, string Detail) c
            = Components.First(x => x.Key == component);
        string why = L.T(
            "Comanda copiază scripturile într-un director temporar al lui root, le verifică amprenta SHA-256 (din plugin) și abia apoi le rulează.",
            "The command copies the scripts into a temporary root-owned directory, checks their SHA-256 (from the plugin) and only then runs them.");
        string text;
        switch (Platform())
        {
            case "windows":
                text = L.T(
                    "Pe Windows componentele Headend (ffmpeg cu NVENC, paznicul) nu se instalează automat. Folosește un ffmpeg cu NVENC și setează calea lui în Jellyfin → Transcoding.",
                    "On Windows the Headend components (ffmpeg with NVENC, the guard) are not installed automatically. Use an ffmpeg with NVENC and set its path in Jellyfin → Transcoding.");
                break;
            // In Docker the host copies the container's tools folder into a temporary directory
            // and passes "$s" as the source, then removes that directory. ToolsDir here is the
            // path inside the container.
            case "docker":
                text = L.T(
                    "În Docker rulează pe gazdă (nu în container), ca root; înlocuiește <container> cu numele containerului:",
                    "In Docker, run on the host (not in the container), as root; replace <container> with the container name:")
                    + "\n  s=$(mktemp -d) && docker cp <container>:" + ToolsDir + "/. \"$s\"/ && "
                    + RootCommand(component, "$s") + "; rm -rf \"$s\"\n" + why + "\n"
                    + L.T(
                        "sau construiește o imagine care include /usr/local/lib/headend.",
                        "or build an image that includes /usr/local/lib/headend.");
                break;
            default:
                // On "debian", "linux" or any other value, the command reads ToolsDir directly,
                // because the scripts sit on the same machine.
                text = L.T("Rulează pe server, ca root (", "Run on the server, as root (") + c.Detail + "):\n  " + RootCommand(component, ToolsDir) + "\n" + why;
                break;
        }
        return text;
    }

    /// <summary>
    /// Nu rulează nimic — instalarea cere root, iar plugin-ul nu folosește sudo. Extrage scripturile și
    /// returnează comanda exactă de copy-paste, pe care administratorul o rulează el.
    /// </summary>
    public static Task<(bool Ok, string Output)> RunAsync(string component, ILogger logger, CancellationToken ct)
    {
        // Extract runs first so the files named in the returned command exist in ToolsDir. Ok is
        // false in the returned tuple, since nothing was installed.
        Extract();
        return Task.FromResult<(bool Ok, string Output)>(
            (false, L.T(
                "Instalarea se face de administratorul serverului, ca root, cu comanda de mai jos (plugin-ul nu folosește sudo).",
                "The installation is done by the server administrator, as root, with the command below (the plugin does not use sudo).")
                + "\n\n" + Instructions(component)));
    }
}

/// <summary>
/// Cererea statusului componentelor externe (din Dashboard).
/// </summary>
public sealed class GetDependencies;

public sealed class PostInstallDependency
{
    public string Component { get; set; } = string.Empty;
}

public sealed class DependencyStatus
{
    public string Key { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public bool Installed { get; set; }

    public string Detail { get; set; } = string.Empty;

    public string Instructions { get; set; } = string.Empty;

    public string? Output { get; set; }

    public bool Ok { get; set; }
}

[ApiController]
[Route("Headend")]
[Authorize(Policy = "RequiresElevation")]
public sealed class DependenciesController : ControllerBase
{
    private readonly ILogger _logger;

    public DependenciesController(ILoggerFactory logManager)
    {
        _logger = logManager.CreateLogger("Headend");
    }

    [HttpGet("License/Dependencies")]
    public object GetDependencies([FromQuery] GetDependencies request)
    {
        request ??= new GetDependencies();
        // Extracting on each status read refreshes the scripts on disk, so a copied command finds
        // the current files.
        Dependencies.Extract();
        return Dependencies.Components.Select(c => Status(c.Key, null, true)).ToList();
    }

    [HttpPost("License/Dependencies/Install")]
    public async Task<object> PostInstallDependency([FromBody] PostInstallDependency request)
    {
        request ??= new PostInstallDependency();
        // Rejects any name not in Components before the First lookups in Instructions and Status,
        // which would otherwise throw InvalidOperationException.
        if (Dependencies.Components.All(c => c.Key != request.Component))
        {
            throw new ArgumentException(L.T("Componentă necunoscută.", "Unknown component."));
        }

        (bool ok, string output) = await Dependencies.RunAsync(request.Component, _logger, CancellationToken.None).ConfigureAwait(false);
        return Status(request.Component, output, ok);
    }

    /// <summary>
    /// Only "ffmpeg" is probed, by checking for the binary under
    /// /usr/local/lib/headend/ffmpeg/current/bin. Any other key reports not installed with an empty
    /// detail.
    /// </summary>
    private static DependencyStatus Status(string key, string? output, bool ok)
    {
        (string Key, string Title, string Script, string Detail) c
            = Dependencies.Components.First(x => x.Key == key);
        (bool installed, string detail) = key switch
        {
            "ffmpeg" => (System.IO.File.Exists("/usr/local/lib/headend/ffmpeg/current/bin/ffmpeg"),
                System.IO.File.Exists("/usr/local/lib/headend/ffmpeg/current/bin/ffmpeg")
                    ? "/usr/local/lib/headend/ffmpeg/current/bin/ffmpeg" : L.T("necompilat", "not built")),
            _ => (false, string.Empty),
        };
        return new DependencyStatus
        {
            Key = key,
            Title = c.Title,
            Installed = installed,
            Detail = detail,
            Instructions = Dependencies.Instructions(key),
            Output = output,
            Ok = ok,
        };
    }
}
