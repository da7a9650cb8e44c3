using System;
using System.Diagnostics;
using System.IO;

namespace Headend.Monitoring;

/// <summary>
/// Host keys are kept in the plugin's own known_hosts file: a new host's key is saved at the first connection
/// (accept-new), and a key that differs from the saved one makes ssh refuse the connection. Keeping the file out
/// of the home directory avoids trouble with service accounts and read-only home directories.
/// </summary>
public static class SshHostKeys
{
    /// <summary>The plugin's own copy, not that of the user's home directory.</summary>
    public static string KnownHostsPath =>
        Path.Combine(Plugin.Instance?.DataFolderPath ?? Path.GetTempPath(), "ssh", "known_hosts");

    /// <summary>The parameters to prefix to each command.</summary>
    public static string[] SshOptions()
    {
        var directory = Path.GetDirectoryName(KnownHostsPath)!;
        Directory.CreateDirectory(directory);
        if (!OperatingSystem.IsWindows())
        {
            // Only the owner may read, write or enter the folder holding the saved keys. Unix
            // modes do not apply on Windows, so this step is skipped there.
            File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        // Hashing is off so the saved file keeps host names readable, and the fingerprint list can
        // show them.
        return new[]
        {
            "-o", "StrictHostKeyChecking=accept-new",
            "-o", $"UserKnownHostsFile={KnownHostsPath}",
            "-o", "HashKnownHosts=no",
        };
    }

    /// <summary>True if ssh's output reports a changed or rejected host key.</summary>
    public static bool IsHostKeyError(string output) =>
        output.Contains("REMOTE HOST IDENTIFICATION HAS CHANGED", StringComparison.OrdinalIgnoreCase)
        || output.Contains("Host key verification failed", StringComparison.OrdinalIgnoreCase);

    /// <summary>Message for when sending a command has been refused due to a changed host key.</summary>
    public static string ChangedMessage(string host) =>
        Localization.L.T(
            $"Cheia SSH a receptorului {host} s-a schimbat față de cea salvată la prima conexiune: comanda NU a fost trimisă. Dacă ai reinstalat imaginea receptorului, apasă „Uită cheia salvată” în cardul paznicului; altfel verifică rețeaua (posibil atac man-in-the-middle).",
            $"The SSH host key of receiver {host} differs from the one saved at the first connection: the command was NOT sent. If you reflashed the receiver image, press \"Forget saved key\" in the watchdog card; otherwise check your network (possible man-in-the-middle).");

    /// <summary>Fingerprints of the saved keys, for the plugin's card.</summary>
    public static string[] Fingerprints()
    {
        if (!File.Exists(KnownHostsPath))
        {
            return Array.Empty<string>();
        }

        try
        {
            var info = new ProcessStartInfo { FileName = "ssh-keygen", RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            // Library overrides inherited from the server process are dropped before the system
            // ssh-keygen runs.
            info.Environment.Remove("LD_LIBRARY_PATH");
            info.Environment.Remove("LD_PRELOAD");
            info.ArgumentList.Add("-l");
            info.ArgumentList.Add("-f");
            info.ArgumentList.Add(KnownHostsPath);

            using var process = Process.Start(info);
            if (process is null)
            {
                return Array.Empty<string>();
            }

            // Output is read to the end before waiting, so a full pipe cannot block the child
            // process.
            var output = process.StandardOutput.ReadToEnd();
            // Waits at most five seconds; the output has already been read by then.
            process.WaitForExit(5000);
            return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // A missing ssh-keygen or a failed start shows as no fingerprints rather than as an
            // error.
            return Array.Empty<string>();
        }
    }

    /// <summary>Deletes the saved keys; the next connection will save new ones.</summary>
    public static void Reset()
    {
        // When nothing has been saved yet there is nothing to delete.
        if (File.Exists(KnownHostsPath))
        {
            File.Delete(KnownHostsPath);
        }
    }
}
