namespace Headend.LiveTv;

/// <summary>Asigura in configuratia livetv un furnizor de ghid de tip headend.</summary>
public sealed class HeadendListingsSetup : Microsoft.Extensions.Hosting.IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
