using System;
using System.Diagnostics;
using System.IO;

namespace Headend.Transcode;

/// <summary>
/// Caile catre encoder (ffmpeg) si binarul de inspectie (ffprobe) si pornirea proceselor lor.
/// </summary>
public sealed class FfmpegTools
{
    /// <summary>Calea binarului ffmpeg propriu Headend.</summary>
    public const string HeadendBuildPath = "/usr/local/lib/headend/ffmpeg/current/bin/ffmpeg";

    /// <summary>Calea fisierului de stare al build-ului propriu.</summary>
    public const string HeadendBuildStatusPath = "/usr/local/lib/headend/ffmpeg/status.json";

    /// <param name="encoderPath">
    /// Binarul encoder; daca e un wrapper, se foloseste binarul real indicat de el.
    /// </param>
    /// <param name="probePath">
    /// Binarul de inspectie; daca lipseste, se ia `ffprobe` din acelasi director ca encoderul.
    /// </param>
    public FfmpegTools(string encoderPath, string? probePath = null)
    {
        // Resolve the wrapper first, so the default probe path and the working directory come from
        // the real binary's directory rather than the wrapper's.
        encoderPath = ResolveWrapper(encoderPath);
        EncoderPath = encoderPath;
        ProbePath = probePath ?? DefaultProbePath(encoderPath);
        var encoderDirectory = Path.GetDirectoryName(encoderPath);
        // This goes two levels up: an encoder at <root>/bin/ffmpeg gives <root>, whose lib folder
        // a bundle uses. It is null when the encoder path has no directory part.
        WorkingDirectory = encoderDirectory is null ? null : Path.GetDirectoryName(encoderDirectory);
    }

    public string EncoderPath { get; }

    /// <summary>
    /// Calea encoderului propriu daca fisierul exista, altfel null.
    /// </summary>
    public static string? HeadendBuild => File.Exists(HeadendBuildPath) ? HeadendBuildPath : null;

    /// <summary>
    /// Encoderul face parte dintr-un pachet cu bibliotecile proprii (<c>lib/ld-linux-x86-64.so.2</c>
    /// in directorul de lucru).
    /// </summary>
    public bool IsEmbyBundle => WorkingDirectory is not null && File.Exists(Path.Combine(WorkingDirectory, "lib", "ld-linux-x86-64.so.2"));

    /// <summary>
    /// Urmeaza un wrapper catre binarul real: un fisier alaturat <c>&lt;cale&gt;.real</c> care contine
    /// calea binarului, sau un script mic <c>#!</c> cu o linie <c>REAL=...</c>. Daca tinta nu exista,
    /// se pastreaza calea data. Nu se urmaresc wrappere in lant.
    /// </summary>
    public static string ResolveWrapper(string path)
    {
        try
        {
            var real = path + ".real";
            if (File.Exists(real))
            {
                var target = File.ReadAllText(real).Trim();
                // The sidecar file takes precedence over a script wrapper, and its target is not
                // resolved again.
                return File.Exists(target) ? target : path;
            }

            var info = new FileInfo(path);
            if (!info.Exists || info.Length > 65536) // prea mare pentru un wrapper
            {
                return path;
            }

            using var reader = new StreamReader(path);
            if (reader.ReadLine()?.StartsWith("#!", StringComparison.Ordinal) != true)
            {
                return path;
            }

            while (reader.ReadLine() is { } line)
            {
                if (!line.StartsWith("REAL=", StringComparison.Ordinal))
                {
                    continue;
                }

                // Skip the five characters of "REAL=" and strip the quotes, so
                // REAL="/opt/x/ffmpeg" gives /opt/x/ffmpeg. Only the first REAL= line counts, and
                // a missing target falls back to the given path.
                var target = line[5..].Trim().Trim('"', '\'');
                return File.Exists(target) ? target : path;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Se foloseste calea data.
        }

        return path;
    }

    /// <summary>
    /// <c>ffprobe</c> din acelasi director ca encoderul.
    /// </summary>
    public static string DefaultProbePath(string encoderPath)
        => Path.Combine(Path.GetDirectoryName(encoderPath) ?? string.Empty, "ffprobe");

    /// <summary>Binarul de inspectie.</summary>
    public string ProbePath { get; }

    /// <summary>
    /// Directorul parinte al directorului encoderului; folosit ca director de lucru si pentru
    /// <c>LD_LIBRARY_PATH</c> cand encoderul e un pachet cu biblioteci proprii.
    /// </summary>
    public string? WorkingDirectory { get; }

    public ProcessStartInfo CreateStartInfo(string fileName, params string[] arguments)
    {
        // Redirecting the standard streams and editing Environment both require UseShellExecute to
        // be off.
        var info = new ProcessStartInfo(fileName)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };

        if (IsEmbyBundle)
        {
            info.WorkingDirectory = WorkingDirectory;
            // Un LD_LIBRARY_PATH deja existent in mediu ramane neschimbat.
            if (!info.Environment.ContainsKey("LD_LIBRARY_PATH"))
            {
                // ProcessStartInfo.Environment starts as a copy of this process's environment, so
                // an inherited value is kept. Bundle libraries are searched in lib first, then
                // extra/lib, both under the working directory.
                info.Environment["LD_LIBRARY_PATH"] = Path.Combine(WorkingDirectory!, "lib") + ":" + Path.Combine(WorkingDirectory!, "extra", "lib");
            }
        }
        else
        {
            // A binary that is not bundled must not inherit a library path set for this process,
            // or it could load libraries that do not match it.
            info.Environment.Remove("LD_LIBRARY_PATH");
        }

        foreach (var argument in arguments)
        {
            // ArgumentList passes each value as a single argument with no quoting, so paths and
            // filter graphs may contain spaces.
            info.ArgumentList.Add(argument);
        }

        return info;
    }
}
