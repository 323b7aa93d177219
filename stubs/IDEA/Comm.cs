// Stand-in for the IDEA framework (its maker's, not available here): a plain TCP client on System.Net.Sockets.
using System.Net.Sockets;
using IDEA.Comm.Net.Enums;

namespace IDEA.Comm.Net.Enums
{
    public enum NetProtocols
    {
        Unknown
    }
}

namespace IDEA.Comm.Net.Sockets
{
    public delegate void SocketEventHandler(string ip, int port);

    public class Client
    {
        private const int DefaultBufferSize = 1024;
        private readonly string _ip;
        private readonly int _port;
        private Socket? _socket;

        private Socket Socket => _socket ?? throw new InvalidOperationException("Socket is not connected.");

        public event SocketEventHandler? OnSocketConnect;
        public event SocketEventHandler? OnSocketDisconnect;

        /// <summary>
        ///     A client for raw byte messages; <see cref="NetProtocols.Unknown" /> is the only protocol.
        /// </summary>
        public Client(string ip, int port, NetProtocols protocol)
        {
            _ip = ip;
            _port = port;
        }

        /// <summary>
        ///     Blocking: connected, and <see cref="OnSocketConnect" /> raised, before it returns.
        ///     Otherwise it connects in the background.
        /// </summary>
        public void Connect(bool blocking)
        {
            if (blocking)
                Open();
            else
                _ = Task.Run(Open);
        }

        private void Open()
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(_ip, _port);
            _socket = socket;
            OnSocketConnect?.Invoke(_ip, _port);
        }

        public void Disconnect()
        {
            var socket = Interlocked.Exchange(ref _socket, null);
            if (socket is null)
                return;

            socket.Dispose();
            OnSocketDisconnect?.Invoke(_ip, _port);
        }

        public byte[] SendByteArrayMessage(byte[] message, out int bytesRead, int timeoutMs)
        {
            Socket.Send(message);
            bytesRead = 0;
            return ReceiveByteArrayMessage(0, ref bytesRead, timeoutMs);
        }

        /// <summary>
        ///     Returns the next bytes that come back within the timeout, at most bufferSize (0 for the default).
        /// </summary>
        public byte[] ReceiveByteArrayMessage(int bufferSize, ref int bytesRead, int timeoutMs)
        {
            var socket = Socket;
            var buffer = new byte[bufferSize > 0 ? bufferSize : DefaultBufferSize];
            socket.ReceiveTimeout = timeoutMs;
            bytesRead = socket.Receive(buffer);
            return buffer[..bytesRead];
        }
    }
}
