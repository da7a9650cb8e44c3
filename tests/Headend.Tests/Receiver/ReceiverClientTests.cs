/*
 * Checks talking to the receiver's web interface. A probe through the setup controller reports
 * model, tuners and bouquets, or an error. OpenWebifClient raises exceptions on an HTML reply or
 * on silence. ServiceReference parsing is checked for its normalized text, stable id, HD flag and
 * mux.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Headend.Api;
using Headend.Enigma2;

namespace Headend.Tests.Receiver;

public sealed class ReceiverClientTests
{
    [Fact]
    public async Task Probe_shows_the_receiver_or_why_it_failed()
    {
        Box.Tuner();
        async Task<ProbeResult> Probe(int port, string password)
            => (ProbeResult)await Box.Controller().PostProbeBox(new ProbeBox { Url = "127.0.0.1", WebPort = port, Username = "root", Password = password });

        var result = await Probe(Box.WebPort, Box.Password);

        // These values come from the sample.json the receiver in Box serves.
        Assert.Equal(("Vu+ Uno 4K SE", "openatv 7.4", "OWIF 2.2.0"), (result.Model, result.Image, result.Webif));
        Assert.Equal(["DVB-C 2/1", "DVB-T2 1/0"], result.Tuners.Select(t => $"{t.Type} {t.Count}/{t.Busy}"));
        Assert.Equal(["Favorite False", "Sport False", "Radio True"], result.Bouquets.Select(b => $"{b.Name} {b.IsRadio}"));
        // A wrong password and port 1 both come back with Success false and a non-empty Error
        // instead of throwing.
        Assert.All([await Probe(Box.WebPort, "wrong"), await Probe(1, Box.Password)], f => Assert.False(f.Success || string.IsNullOrEmpty(f.Error)));
    }

    [Theory]
    [InlineData("HTTP/1.1 200 OK\r\nContent-Length: 6\r\n\r\n<html>", typeof(JsonException), 5)]
    [InlineData("", typeof(TimeoutException), 0.5)]
    public async Task Html_or_silence_become_exceptions_callers_catch(string answer, Type expected, double timeoutSeconds)
    {
        // Port 0 lets the system pick a free port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The accepted connection gets the raw answer. An empty answer lets the 0.5 s timeout
        // fire, while the six-byte HTML body fails JSON parsing.
        _ = listener.AcceptTcpClientAsync().ContinueWith(t => t.Result.GetStream().Write(Encoding.ASCII.GetBytes(answer)));
        var client = new OpenWebifClient("127.0.0.1", new BoxOptions { WebPort = ((IPEndPoint)listener.LocalEndpoint).Port }) { RequestTimeout = TimeSpan.FromSeconds(timeoutSeconds) };
        await Assert.ThrowsAsync(expected, () => client.GetBouquetsAsync(false, default));
    }

    /// <summary>
    /// Hex fields are uppercased with leading zeros dropped, a trailing colon is added, and a name
    /// after it is discarded. A URL service keeps its URL, and its stable id ends in an
    /// eight-character value. The type-64, bouquet, all-zero and non-hex references are refused.
    /// </summary>
    [Theory]
    [InlineData("1:0:19:132f:03ef:1:c00000:0:0:0", "1:0:19:132F:3EF:1:C00000:0:0:0: 1_0_19_132F_3EF_1_C00000_0_0_0 True C00000:3EF:1")]
    [InlineData("1:0:2:2003:3F0:1:FFFF0000:0:0:0::Radio", "1:0:2:2003:3F0:1:FFFF0000:0:0:0: 1_0_2_2003_3F0_1_FFFF0000_0_0_0 False FFFF0000:3F0:1")]
    [InlineData("4097:0:1:0:0:0:0:0:0:0:http%3a//tv.example/live.ts:TV", "4097:0:1:0:0:0:0:0:0:0:http%3a//tv.example/live.ts 4097_0_1_0_0_0_0_0_0_0_C4F57149 False 0:0:0")]
    [InlineData("1:64:1:0:0:0:0:0:0:0::Filme", null)]
    [InlineData("1:7:1:0:0:0:0:0:0:0:FROM BOUQUET \"userbouquet.tv\" ORDER BY bouquet", null)]
    [InlineData("1:0:1:0:0:0:0:0:0:0:", null)]
    [InlineData("1:0:1:XYZ:3EF:1:0:0:0:0:", null)]
    public void Service_references_parse_the_rest_is_refused(string text, string? expected)
        => Assert.Equal(expected, ServiceReference.TryParse(text, out var r) ? $"{r} {r.StableId} {r.IsHd} {r.Mux}" : null);
}
