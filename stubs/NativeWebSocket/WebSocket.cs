// Stand-in for the NativeWebSocket package, over System.Net.WebSockets.ClientWebSocket. Received
// messages wait in a queue until DispatchMessageQueue, so OnMessage runs on the frame loop.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NativeWebSocket
{
    public enum WebSocketState { Connecting, Open, Closing, Closed }

    /// <summary>
    /// The NativeWebSocket package's close-code enum names many more status codes than this stub
    /// does, which names only these two. Any other close status that Receive casts to it comes out
    /// as an unnamed number.
    /// </summary>
    public enum WebSocketCloseCode { Normal = 1000, Abnormal = 1006 }

    public delegate void WebSocketOpenEventHandler();
    public delegate void WebSocketMessageEventHandler(byte[] data);
    public delegate void WebSocketErrorEventHandler(string errorMsg);
    public delegate void WebSocketCloseEventHandler(WebSocketCloseCode closeCode);

    public class WebSocket
    {
        readonly Uri uri;
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly ConcurrentQueue<byte[]> received = new ConcurrentQueue<byte[]>();
        // ClientWebSocket allows one send at a time, and a frame may send twice.
        readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

        public event WebSocketOpenEventHandler OnOpen;
        public event WebSocketMessageEventHandler OnMessage;
        public event WebSocketErrorEventHandler OnError;
        public event WebSocketCloseEventHandler OnClose;

        public WebSocket(string url) => uri = new Uri(url);

        public WebSocketState State => socket.State switch
        {
            System.Net.WebSockets.WebSocketState.Open => WebSocketState.Open,
            System.Net.WebSockets.WebSocketState.CloseSent => WebSocketState.Closing,
            System.Net.WebSockets.WebSocketState.CloseReceived => WebSocketState.Closing,
            System.Net.WebSockets.WebSocketState.None => WebSocketState.Connecting,
            System.Net.WebSockets.WebSocketState.Connecting => WebSocketState.Connecting,
            _ => WebSocketState.Closed,
        };

        /// <summary>Opens, then receives until the socket closes; the events run on the caller's context.</summary>
        public async Task Connect()
        {
            try
            {
                await socket.ConnectAsync(uri, CancellationToken.None);
            }
            catch (Exception e)
            {
                OnError?.Invoke(e.Message);
                OnClose?.Invoke(WebSocketCloseCode.Abnormal);
                return;
            }
            OnOpen?.Invoke();
            WebSocketCloseCode code = await Task.Run(Receive);
            // Messages that came before the close are handled before it.
            DispatchMessageQueue();
            OnClose?.Invoke(code);
        }

        async Task<WebSocketCloseCode> Receive()
        {
            byte[] buffer = new byte[8192];
            try
            {
                while (socket.State == System.Net.WebSockets.WebSocketState.Open)
                {
                    using MemoryStream message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        message.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // Answers the server's close, which completes the closing handshake.
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        return (WebSocketCloseCode)(int)(result.CloseStatus ?? WebSocketCloseStatus.NormalClosure);
                    }
                    received.Enqueue(message.ToArray());
                }
            }
            catch (Exception)
            {
                return WebSocketCloseCode.Abnormal;
            }
            return WebSocketCloseCode.Normal;
        }

        public async Task SendText(string message)
        {
            await sendLock.WaitAsync();
            try
            {
                if (socket.State == System.Net.WebSockets.WebSocketState.Open)
                {
                    await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)),
                        WebSocketMessageType.Text, true, CancellationToken.None);
                }
            }
            finally
            {
                sendLock.Release();
            }
        }

        public async Task Close()
        {
            if (socket.State == System.Net.WebSockets.WebSocketState.Open)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            else if (socket.State != System.Net.WebSockets.WebSocketState.Closed)
            {
                socket.Abort();
            }
        }

        public void DispatchMessageQueue()
        {
            while (received.TryDequeue(out byte[] data)) OnMessage?.Invoke(data);
        }
    }
}
