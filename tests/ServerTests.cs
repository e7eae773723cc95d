/*
 * Runs the ServerTemperatura program's non-public static Main once, on a background thread, from
 * the static constructor, with console output captured, and then drives that server as a WebSocket
 * client. Each test connects, retrying while the server starts, and reads the pushed readings. The
 * tests also send commands and check units, conversion, the ERR reply and that closing one client
 * leaves another served.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class ServerTests
{
    /// <summary>
    /// Shared by all tests and written from server threads, so it is wrapped with
    /// TextWriter.Synchronized before any output arrives.
    /// </summary>
    static StringWriter uscita = new StringWriter();

    static ServerTests()
    {
        Console.SetOut(TextWriter.Synchronized(uscita));
        var main = Assembly.Load("ServerTemperatura").GetType("ServerTemperatura.Program")
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        new Thread(() => main.Invoke(null, new object[] { new string[0] })) { IsBackground = true }.Start();
    }

    static async Task<ClientWebSocket> Connetti()
    {
        // This makes up to 21 attempts 250 ms apart, and the last failure's exception escapes
        // because the filter no longer matches.
        for (int i = 0; ; i++)
            try
            {
                var c = new ClientWebSocket();
                await c.ConnectAsync(new Uri("ws://127.0.0.1/"), default);
                return c;
            }
            catch when (i < 20) { await Task.Delay(250); }
    }

    static async Task<string> Ricevi(ClientWebSocket c)
    {
        var buffer = new byte[100];
        // Fails after 5 seconds and reads a single receive of at most 100 bytes.
        var r = await c.ReceiveAsync(buffer, new CancellationTokenSource(5000).Token);
        return Encoding.UTF8.GetString(buffer, 0, r.Count);
    }

    static async Task<string> Chiedi(ClientWebSocket c, string messaggio)
    {
        await c.SendAsync(Encoding.UTF8.GetBytes(messaggio), WebSocketMessageType.Text, true, default);
        return await Ricevi(c);
    }

    [Fact]
    public async Task LettureInCelsiusOgniTick()
    {
        var c = await Connetti();
        var a = await Ricevi(c);
        var b = await Ricevi(c);
        Assert.EndsWith(" °C", a);
        // The last 3 characters, the unit suffix, are dropped, and consecutive readings must
        // differ by 0.1, compared to 6 decimal places.
        Assert.Equal(0.1, Math.Abs(double.Parse(b[..^3]) - double.Parse(a[..^3])), 6);
    }

    [Fact]
    public async Task FahrenheitFinoACelsius()
    {
        var c = await Connetti();
        var t = double.Parse((await Ricevi(c))[..^3]);
        // A command with a leading space is still accepted, and a reading of 20.0 °C is expected
        // back as 68.0 °F.
        Assert.Equal($"{t * 1.8 + 32:N1} °F", await Chiedi(c, " fahrenheit"));
        Assert.EndsWith(" °F", await Ricevi(c));
        Assert.EndsWith(" °C", await Chiedi(c, "Celsius"));
    }

    [Fact]
    public async Task ComandoIgnotoRispondeErr()
    {
        var c = await Connetti();
        await Ricevi(c);
        Assert.EndsWith(" °F", await Chiedi(c, "FAHRENHEIT"));
        Assert.Equal("ERR", await Chiedi(c, "kelvin"));
        Assert.EndsWith(" °F", await Ricevi(c));
    }

    [Fact]
    public async Task ChiusuraNonFermaGliAltri()
    {
        var a = await Connetti();
        var b = await Connetti();
        await Ricevi(b);
        Assert.Contains("Aggiunto: 127.0.0.1:", uscita.ToString());
        await a.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default);
        Assert.Contains("Rimosso: 127.0.0.1:", uscita.ToString());
        Assert.EndsWith(" °C", await Ricevi(b));
    }
}
