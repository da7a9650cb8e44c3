// Starts the Jellyfin host stand-in: dotnet run --project stubs/JellyfinHost -- --data <folder> --urls http://127.0.0.1:<port>
using Headend.Stubs;

string Arg(string name, string fallback) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;

await using var host = await JellyfinHost.StartAsync(Arg("--data", ".data"), Arg("--urls", "http://127.0.0.1:8096"));
Console.WriteLine($"Jellyfin host stand-in: {host.Url}  administrator token: {host.AdminToken}");
Console.WriteLine($"Headend settings page: {host.Url}/web/ConfigurationPage?name=headend&api_key={host.AdminToken}");
await host.WaitForShutdownAsync();
