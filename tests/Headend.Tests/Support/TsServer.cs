/*
 * Stands in for a receiver's stream port on loopback. Each accepted request is handled on its own
 * task: its path, trimmed of slashes, goes to the serve function along with the chunked response
 * stream and a token shared by all requests. Connections counts accepted requests. Dispose cancels
 * the shared token and closes the listener. Packets and Live produce numbered TS data so tests can
 * check that nothing was lost or reordered. Open returns a callback that sends a GET.
 */
using System.Net;
using System.Net.Sockets;

namespace Headend.Tests.Support;

/// <summary>A receiver's stream port of the test's own on 127.0.0.1: each path is served by the given function.</summary>
public sealed class TsServer : IDisposable
{
    public static readonly HttpClient Http = new();
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// This counter is incremented by the accept loop and read through Volatile in Connections.
    /// </summary>
    private int _connections;

    public TsServer(Func<string, Stream, CancellationToken, Task> serve)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                Interlocked.Increment(ref _connections);
                _ = Task.Run(async () =>
                {
                    // Chunked transfer is used because the body length is unknown ahead of time. A
                    // path such as "/ch1/" reaches serve as "ch1".
                    try { context.Response.SendChunked = true; await serve(context.Request.Url!.AbsolutePath.Trim('/'), context.Response.OutputStream, _stop.Token); context.Response.Close(); }
                    catch (Exception e) when (e is IOException or HttpListenerException or OperationCanceledException or ObjectDisposedException) { }
                });
            }
        });
    }

    public string Url { get; }

    public int Connections => Volatile.Read(ref _connections);

    public Func<CancellationToken, Task<HttpResponseMessage>> Open(string path)
        => ct => Http.GetAsync(Url + path, HttpCompletionOption.ResponseHeadersRead, ct);

    /// <summary>TS packets numbered from <paramref name="first"/> (the number sits after the 4-byte header).</summary>
    public static byte[] Packets(long first, int count)
    {
        var data = new byte[188 * count];
        for (int i = 0; i < count; i++)
        {
            // Bytes 12 to 187 of each packet are padding set to 0xFF.
            data.AsSpan(188 * i + 12, 176).Fill(0xFF);
            data[188 * i] = 0x47;
            data[188 * i + 1] = 0x01;
            // Byte 3 is 0x10, so the packet carries payload only with continuity counter 0. With
            // byte 1 at 0x01, the PID is 0x100.
            data[188 * i + 3] = 0x10;
            // Bytes 4 to 11 hold the packet's number as a long, in the machine's byte order. For
            // example, Packets(50, 2) numbers its two packets 50 and 51.
            BitConverter.TryWriteBytes(data.AsSpan(188 * i + 4), first + i);
        }

        return data;
    }

    /// <summary>A live channel: numbered packets at a steady rate until the client leaves.</summary>
    public static async Task Live(Stream output, CancellationToken ct)
    {
        // Sends batches of 50 packets, numbered 0–49, then 50–99, and so on, with at least 10 ms
        // between batches. The method ends only by exception, either on cancellation or when a
        // write fails.
        for (long n = 0; ; n += 50)
        {
            await output.WriteAsync(Packets(n, 50), ct);
            await Task.Delay(10, ct);
        }
    }

    public void Dispose()
    {
        // The token is cancelled first so running serve functions that observe it stop.
        _stop.Cancel();
        _listener.Close();
    }
}
