// Stand-in for the Fleck package, which NuGet here does not serve: only what Program.cs calls.
// HttpListener accepts the upgrade and System.Net.WebSockets does the framing.
using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fleck
{
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        WebSocketConnectionInfo ConnectionInfo { get; }
        Task Send(string message);
    }

    public record WebSocketConnectionInfo(string ClientIpAddress, int ClientPort);

    public class WebSocketServer
    {
        HttpListener listener = new HttpListener();

        /// <summary>
        /// Only the port of location is used, and the stub listens on every host name over plain
        /// HTTP, whereas Fleck binds to the address given in location.
        /// </summary>
        public WebSocketServer(string location) =>
            listener.Prefixes.Add($"http://+:{new Uri(location).Port}/");

        public void Start(Action<IWebSocketConnection> config)
        {
            listener.Start();
            _ = Ascolta(config);
        }

        async Task Ascolta(Action<IWebSocketConnection> config)
        {
            while (true)
                _ = Servi(await listener.GetContextAsync(), config);
        }

        async Task Servi(HttpListenerContext contesto, Action<IWebSocketConnection> config)
        {
            var ws = (await contesto.AcceptWebSocketAsync(null)).WebSocket;
            var ip = contesto.Request.RemoteEndPoint;
            var c = new Connessione(ws, new WebSocketConnectionInfo(ip.Address.ToString(), ip.Port));
            config(c);
            // OnOpen, OnClose and OnMessage start as null in this stub, unlike Fleck, which gives
            // them empty handlers, so config must set all three.
            c.OnOpen();
            var buffer = new byte[4096];
            var messaggio = new MemoryStream();
            try
            {
                ValueWebSocketReceiveResult r;
                while ((r = await ws.ReceiveAsync(buffer.AsMemory(), default)).MessageType != WebSocketMessageType.Close)
                {
                    messaggio.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    if (r.MessageType == WebSocketMessageType.Text)
                        c.OnMessage(Encoding.UTF8.GetString(messaggio.ToArray()));
                    messaggio.SetLength(0);
                }
            }
            catch (WebSocketException) { }
            c.OnClose();
            await c.Invia(() => ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default));
            ws.Dispose();
        }
    }

    class Connessione : IWebSocketConnection
    {
        WebSocket ws;
        SemaphoreSlim invio = new SemaphoreSlim(1);

        public Connessione(WebSocket ws, WebSocketConnectionInfo info) => (this.ws, ConnectionInfo) = (ws, info);

        public Action OnOpen { get; set; }
        public Action OnClose { get; set; }
        public Action<string> OnMessage { get; set; }
        public WebSocketConnectionInfo ConnectionInfo { get; }

        public Task Send(string message) =>
            Invia(() => ws.SendAsync(Encoding.UTF8.GetBytes(message).AsMemory(), WebSocketMessageType.Text, true, default).AsTask());

        internal async Task Invia(Func<Task> azione)
        {
            await invio.WaitAsync();
            try { await azione(); }
            catch { }
            finally { invio.Release(); }
        }
    }
}
