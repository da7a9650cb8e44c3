namespace Headend.LiveTv;

/// <summary>Scaneaza noaptea canalele fara profil si le sondeaza.</summary>
public sealed class ChannelScanner : Microsoft.Extensions.Hosting.IHostedService
{
    public static ChannelScanner? Instance { get; private set; }

    public Task YieldAsync() => throw new NotImplementedException("issue 6");

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>Ce declara serverul TaldeRo care ruleaza.</summary>
public static class TalderoServer
{
    public static bool Has(string feature) => throw new NotImplementedException("issue 6");
}
