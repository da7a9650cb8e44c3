using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Headend.LiveTv;
using Headend.Transcode;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Headend.Monitoring;

/// <summary>One channel start — its time, how long it took, and how it resolved.</summary>
public sealed class ChannelStart
{
    public DateTimeOffset At { get; set; }

    public string Channel { get; set; } = string.Empty;

    /// <summary>How the channel was delivered.</summary>
    public string Mode { get; set; } = string.Empty;

    public int Milliseconds { get; set; }

    /// <summary>Null if it started; the error otherwise.</summary>
    public string? Error { get; set; }
}

/// <summary>One minute of measurement: how much was on the air.</summary>
public sealed class UsageSample
{
    public DateTimeOffset At { get; set; }

    /// <summary>Live feeds with at least one viewer.</summary>
    public int Watched { get; set; }

    /// <summary>Live feeds kept open without a viewer.</summary>
    public int Warm { get; set; }

    /// <summary>Channels being converted at the time.</summary>
    public int Conversions { get; set; }

    /// <summary>Compute use of the GPU, per cent; -1 if it could not be read.</summary>
    public int GpuPercent { get; set; } = -1;

    /// <summary>Encoder use of the GPU, per cent; -1 if it could not be read.</summary>
    public int EncoderPercent { get; set; } = -1;

    /// <summary>Memory of the GPU taken, in megabytes; -1 if it could not be read.</summary>
    public int GpuMemoryMb { get; set; } = -1;
}

/// <summary>What is written to the disk.</summary>
public sealed class HistoryData
{
    public List<ChannelStart> Starts { get; set; } = new();

    public List<UsageSample> Samples { get; set; } = new();
}

/// <summary>
/// How long channels took to start, and how much the NVIDIA card was used over the course of a day.
/// It is written to the disk, so a night which no one was at does not pass unrecorded.
/// </summary>
public sealed partial class HeadendHistory : IHostedService, IDisposable
{
    private static readonly TimeSpan Window = TimeSpan.FromHours(24);
    private const int MaxStarts = 300;
    private static readonly object Gate = new();
    private static HistoryData _data = new();
    private readonly ILogger _logger;
    private Timer? _timer;
    private int _ticks;
    private bool _gpuMissing;

    public HeadendHistory(ILoggerFactory logManager)
    {
        _logger = logManager.CreateLogger("Headend");
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        Run();
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    private void Run()
    {
        Load();
        _timer = new Timer(_ => Sample(), null, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1));
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _timer?.Dispose();
        Save();
    }

    /// <summary>What there is, to show on the dashboard.</summary>
    public static HistoryData Snapshot()
    {
        lock (Gate)
        {
            var since = DateTimeOffset.UtcNow - Window;
            return new HistoryData
            {
                Starts = _data.Starts.Where(s => s.At >= since).ToList(),
                Samples = _data.Samples.Where(s => s.At >= since).ToList(),
            };
        }
    }

    /// <summary>A channel has come up, within the given time, and this is noted.</summary>
    public static void RecordStart(string channel, string mode, TimeSpan duration, string? error = null)
    {
        lock (Gate)
        {
            _data.Starts.Add(new ChannelStart
            {
                At = DateTimeOffset.UtcNow,
                Channel = channel,
                Mode = mode,
                Milliseconds = (int)duration.TotalMilliseconds,
                Error = error,
            });

            if (_data.Starts.Count > MaxStarts)
            {
                _data.Starts.RemoveRange(0, _data.Starts.Count - MaxStarts);
            }
        }
    }

    private void Sample()
    {
        try
        {
            var feeds = LiveFeeds.All;
            var sample = new UsageSample
            {
                At = DateTimeOffset.UtcNow,
                Watched = feeds.Count(f => f.Viewers > 0),
                Warm = feeds.Count(f => f.Viewers == 0),
                Conversions = Upscaler.ActiveSessions,
            };

            ReadGpu(sample);

            lock (Gate)
            {
                _data.Samples.Add(sample);
                var since = DateTimeOffset.UtcNow - Window;
                _data.Samples.RemoveAll(s => s.At < since);
            }

            if (++_ticks % 10 == 0)
            {
                Save();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Headend: masuratoarea de utilizare a esuat");
        }
    }

    /// <summary>
    /// The load and memory use of the card the upscaler is set to use, so that on a server with several cards
    /// the figures are those of the card doing the work.
    /// </summary>
    private void ReadGpu(UsageSample sample)
    {
        if (_gpuMissing)
        {
            return;
        }

        try
        {
            var index = Math.Max(0, Plugin.Instance?.Configuration.UpscaleGpuIndex ?? 0);
            var info = new ProcessStartInfo(
                "nvidia-smi",
                $"-i {index.ToString(CultureInfo.InvariantCulture)} --query-gpu=utilization.gpu,utilization.encoder,memory.used --format=csv,noheader,nounits")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            info.Environment.Remove("LD_LIBRARY_PATH");

            using var process = Process.Start(info);
            if (process is null)
            {
                return;
            }

            // Read while waiting, so a stalled tool is bounded by the wait and then stopped.
            var read = process.StandardOutput.ReadLineAsync();
            if (!process.WaitForExit(5000))
            {
                StreamProber.TryKill(process);
                return;
            }

            var line = read.GetAwaiter().GetResult() ?? string.Empty;

            var fields = line.Split(',', StringSplitOptions.TrimEntries);
            if (fields.Length == 3
                && int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var g)
                && int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var e)
                && int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var m))
            {
                sample.GpuPercent = g;
                sample.EncoderPercent = e;
                sample.GpuMemoryMb = m;
            }
        }
        catch (Win32Exception)
        {
            _gpuMissing = true;
        }
    }

    private static void Save()
    {
        var path = FilePath;
        if (path is null)
        {
            return;
        }

        try
        {
            var json = JsonSerializer.Serialize(Snapshot());
            File.WriteAllText(path + ".tmp", json);
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch (IOException)
        {
            // The next save tries again.
        }
    }

    private static string? FilePath =>
        Plugin.Instance is { } plugin ? Path.Combine(plugin.DataFolderPath, "history.json") : null;
}
