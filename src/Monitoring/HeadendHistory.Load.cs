using System;
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Headend.Monitoring;

public sealed partial class HeadendHistory
{
    /// <summary>Reads back what <see cref="Save"/> wrote; a missing or unreadable file starts the history empty.</summary>
    private void Load()
    {
        var path = FilePath;
        HistoryData? data = null;
        if (path is not null && File.Exists(path))
        {
            try
            {
                data = JsonSerializer.Deserialize<HistoryData>(File.ReadAllText(path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Headend: istoricul nu a putut fi citit, pornesc cu unul gol");
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "Headend: istoricul este deteriorat, pornesc cu unul gol");
            }
        }

        lock (Gate)
        {
            _data = new HistoryData
            {
                Starts = data?.Starts ?? new(),
                Samples = data?.Samples ?? new(),
            };
        }
    }
}
