/*
 * Plain data carriers for the plugin log endpoints. They cover the request options for export,
 * tail, auto-send consent and a manual send with a note, plus the result of a send and a slice of
 * log text. They hold no logic and validate nothing.
 */
using System;

namespace Headend.Licensing;

/// <summary>Exportul jurnalului: doar liniile plugin-ului sau tot, ZIP sau gz.</summary>
public sealed class GetPluginLogExport
{
    public bool Full { get; set; }

    public string? Format { get; set; }
}

public sealed class GetPluginLogTail
{
    /// <summary>Câte linii (limitat la 20..5000).</summary>
    public int Lines { get; set; } = 200;
}

public sealed class PostPluginLogConsent
{
    public bool Enabled { get; set; }
}

public sealed class PostPluginLogSend
{
    public string? Note { get; set; }
}

public sealed class PluginLogSendResult
{
    public string Status { get; set; } = string.Empty;

    public bool AutoSendLogs { get; set; }

    public DateTimeOffset? LastLogUploadAt { get; set; }
}

public sealed class PluginLogTail
{
    public string File { get; set; } = string.Empty;

    public int TotalLines { get; set; }

    public string Text { get; set; } = string.Empty;
}
