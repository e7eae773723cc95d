/*
 * Runs a WebSocket server that sends a simulated temperature to every connected client every two
 * seconds, in each client's chosen unit. Connection callbacks add, remove or update entries in a
 * shared dictionary that maps each connection to 'C' or 'F', with 'C' as the default. The main
 * loop takes a snapshot of that dictionary, sends a reading to each client, then moves the
 * temperature one step. Every access to the dictionary holds a lock on it, because the callbacks
 * and the loop can run at the same time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fleck;

namespace ServerTemperatura
{
    class Program
    {
        static Dictionary<IWebSocketConnection, char> connessioni = new Dictionary<IWebSocketConnection, char>();
        static double temperatura = 20;

        static void Main(string[] args)
        {
            double delta = 0.1;

            WebSocketServer server = new WebSocketServer("ws://0.0.0.0");
            server.Start(socket =>
            {
                socket.OnOpen = () => GestisciApertura(socket);
                socket.OnClose = () => GestisciChiusura(socket);
                socket.OnMessage = messaggio => GestisciMessaggio(socket, messaggio);               
            });
                        
            while (true)
            {
                List<KeyValuePair<IWebSocketConnection, char>> elenco;
                // The copy is made under the lock so the sends can run without holding it, and
                // open or close callbacks cannot change the dictionary while it is being iterated.
                lock (connessioni)
                    elenco = connessioni.ToList();

                foreach (var connessione in elenco)
                {
                    var socket = connessione.Key;
                    var um = connessione.Value;                    
                    string messaggio = Misura(temperatura, um);

                    socket.Send(messaggio);
                }

                System.Threading.Thread.Sleep(2000);
                
                // The temperature moves 0.1 per cycle; rising past 25 flips delta to -0.1 and
                // falling to 18 flips it back, so readings swing between roughly 18 and 25.
                temperatura += delta;
                if (temperatura >= 25 && delta > 0
                    || temperatura <= 18 && delta < 0)
                    delta = -delta;

            }
        }

        static private void GestisciMessaggio(IWebSocketConnection sck, string messaggio)
        {
            // Case and surrounding spaces are ignored, so " celsius " matches; any other text gets
            // "ERR" and leaves the client's unit unchanged.
            messaggio = messaggio.Trim().ToUpper();
            string r;
            if (messaggio.Equals("CELSIUS"))
            {
                r = Misura(temperatura, 'C');
                lock (connessioni)
                    connessioni[sck] = 'C';
            }
            else if (messaggio.Equals("FAHRENHEIT"))
            {
                r = Misura(temperatura, 'F');
                lock (connessioni)
                    connessioni[sck] = 'F';
            }
            else
                r = "ERR";

            sck.Send(r);         
        }

        static private void GestisciApertura(IWebSocketConnection sck)
        {
            lock (connessioni)
                connessioni.Add(sck, 'C');
            Console.WriteLine(String.Format("Aggiunto: {0}:{1}", sck.ConnectionInfo.ClientIpAddress, sck.ConnectionInfo.ClientPort));
        }
        static private void GestisciChiusura(IWebSocketConnection sck)
        {
            lock (connessioni)
                connessioni.Remove(sck);
            Console.WriteLine(String.Format("Rimosso: {0}:{1}", sck.ConnectionInfo.ClientIpAddress, sck.ConnectionInfo.ClientPort));
        }

        static private string Misura(double tc, char um)
        {
            // For example, 20 °C gives 68, sent as "68.0 °F"; the N1 format follows the current
            // culture, so the decimal separator may differ.
            double tf = (tc * 1.8) + 32;
            return ('F' == um)
                ? $"{tf:N1} °{um}"
                : $"{tc:N1} °{um}";
        }
    }
}
