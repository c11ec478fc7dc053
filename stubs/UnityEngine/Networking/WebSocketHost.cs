// Stand-in for Unity's WebSocket host, on the framework's HttpListener: a new socket is a connection,
// each binary message a message, a close the end of the connection.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    internal sealed class WebSocketHost : TransportHost
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly ConcurrentDictionary<int, WebSocket> sockets = new ConcurrentDictionary<int, WebSocket>();
        private int lastConnection;

        internal WebSocketHost(int id, int port, string ip) : base(id)
        {
            listener.Prefixes.Add($"http://{(ip == "0.0.0.0" ? "*" : ip)}:{port}/");
            listener.Start();
            _ = Accept();
        }

        private async Task Accept()
        {
            while (true)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                if (!context.Request.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                    continue;
                }
                WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                _ = Serve(socket, Interlocked.Increment(ref lastConnection));
            }
        }

        private async Task Serve(WebSocket socket, int connection)
        {
            sockets[connection] = socket;
            NetworkTransport.Enqueue(NetworkEventType.ConnectEvent, id, connection);
            byte[] message = new byte[65535];
            try
            {
                while (true)
                {
                    int size = 0;
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(message, size, message.Length - size), CancellationToken.None);
                        size += result.Count;
                    } while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    NetworkTransport.Enqueue(NetworkEventType.DataEvent, id, connection, message[..size]);
                }
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            catch (WebSocketException)
            {
            }
            sockets.TryRemove(connection, out _);
            NetworkTransport.Enqueue(NetworkEventType.DisconnectEvent, id, connection);
        }

        internal override bool Send(int connection, byte[] buffer, int size)
        {
            if (!sockets.TryGetValue(connection, out WebSocket socket) || socket.State != WebSocketState.Open) return false;
            lock (socket)
            {
                // This blocks the caller until the message is written, unlike Unity's Send, which
                // only queues it.
                socket.SendAsync(new ArraySegment<byte>(buffer, 0, size), WebSocketMessageType.Binary, true, CancellationToken.None).Wait();
            }
            return true;
        }
    }
}
