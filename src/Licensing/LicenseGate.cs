namespace Headend.Licensing;

/// <summary>Verificarea licentei ceruta de fiecare pornire de flux si de fiecare sincronizare.</summary>
public static class LicenseGate
{
    public static LicenseClient? Client => throw new NotImplementedException("issue 3");

    public static bool AllowsFull => throw new NotImplementedException("issue 3");

    public static string Reason => throw new NotImplementedException("issue 3");

    public static void Require() => throw new NotImplementedException("issue 3");
}

public static class LicenseConfig
{
    public const string PluginVersion = "1.0.0";
}

public sealed class LicenseClient
{
    public LicenseClientState State => throw new NotImplementedException("issue 3");

    public string ServerId => throw new NotImplementedException("issue 3");

    public void SetAutoSendLogs(bool enabled) => throw new NotImplementedException("issue 3");
}

public sealed class LicenseClientState
{
    public bool AutoSendLogs { get; set; }

    public DateTimeOffset? LastLogUploadAt { get; set; }
}

public static class LicenseSecurity
{
    public static IEnumerable<string> Select(IEnumerable<string> lines, string[] markers) => throw new NotImplementedException("issue 3");

    public static string Redact(string line) => throw new NotImplementedException("issue 3");
}

public sealed class LicenseEntryPoint : Microsoft.Extensions.Hosting.IHostedService
{
    public static LicenseEntryPoint? Instance => null;

    public LicenseClient Client => throw new NotImplementedException("issue 3");

    public Task<string> SendLogsAsync(string reason, string? note) => throw new NotImplementedException("issue 3");

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
