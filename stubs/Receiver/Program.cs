// Stands in for an Enigma2 receiver (OpenWebif web API + stream port), started from the command line:
// dotnet run --project stubs/Receiver -- --urls http://127.0.0.1:8098 --stream-port 8099 --data stubs/Receiver/sample.json --user root --password secret
namespace Headend.Stubs.Receiver;

public static class Program
{
    public static async Task Main(string[] args)
    {
        string Arg(string name, string fallback)
        {
            var i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        }

        var web = new Uri(Arg("--urls", "http://127.0.0.1:8098").Split(';')[0]);
        var (address, streamPort, stop) = ReceiverStandIn.Start(
            Arg("--data", Path.Combine(AppContext.BaseDirectory, "sample.json")),
            Arg("--user", "root"),
            Arg("--password", string.Empty),
            web.Port,
            int.Parse(Arg("--stream-port", "8099"), System.Globalization.CultureInfo.InvariantCulture));
        Console.WriteLine($"Receiver stand-in: web {address}, stream port {streamPort}");

        var done = new TaskCompletionSource();
        using var interrupt = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGINT, _ => done.TrySetResult());
        using var terminate = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGTERM, _ => done.TrySetResult());
        await done.Task;
        await stop.DisposeAsync();
    }
}
