using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;
using LorreVik.Models;

namespace LorreVik.Services
{
    /// <summary>
    /// Sisi viewer dari sesi Direct P2P: mengirim handshake dan input, menerima frame layar.
    /// </summary>
    public class DirectP2PClient
    {
        private TcpClient _tcpClient;
        private NetworkStream _stream;
        private readonly object _sendLock = new object();
        private int _connected = 0;

        public event Action<byte[]> OnScreenFrameReceived;
        public event Action OnDisconnected;

        /// <summary>
        /// Membuka socket ke target dan mengirim handshake. Mengembalikan false bila gagal.
        /// </summary>
        public async Task<bool> ConnectAsync(string ip, int port, string requesterId, string requesterName, string sessionId, string password)
        {
            try
            {
                _tcpClient = new TcpClient();
                await _tcpClient.ConnectAsync(ip, port);
                _stream = _tcpClient.GetStream();
                Interlocked.Exchange(ref _connected, 1);

                var handshake = new HandshakeMessage
                {
                    RequesterId = requesterId,
                    RequesterName = requesterName,
                    SessionId = sessionId,
                    Password = password
                };
                lock (_sendLock)
                {
                    WriteMessage(_stream, MessageType.Handshake, handshake);
                }

                new Thread(ReceiveLoop) { IsBackground = true }.Start();
                return true;
            }
            catch
            {
                Interlocked.Exchange(ref _connected, 0);
                _tcpClient?.Close();
                return false;
            }
        }

        /// <summary>
        /// Mengirim event mouse/keyboard ke target; diabaikan bila tidak terhubung.
        /// </summary>
        public void SendInputEvent(InputEventMessage msg)
        {
            try
            {
                lock (_sendLock)
                {
                    if (_connected == 0) return;
                    WriteMessage(_stream, MessageType.InputEvent, msg);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Memutus sesi dari sisi ini. Aman dipanggil berulang kali; tidak memicu OnDisconnected.
        /// </summary>
        public void Disconnect()
        {
            if (Interlocked.Exchange(ref _connected, 0) == 0) return;
            try
            {
                lock (_sendLock)
                {
                    WriteMessage(_stream, MessageType.Disconnect, null);
                }
            }
            catch
            {
            }
            _tcpClient?.Close();
        }

        private void ReceiveLoop()
        {
            try
            {
                while (true)
                {
                    MessageType type = ReadMessage(_stream, out object payload);
                    if (type == MessageType.Disconnect) break;
                    if (type == MessageType.ScreenFrame && payload is ScreenFrameMessage frame)
                    {
                        OnScreenFrameReceived?.Invoke(frame.ImageBytes);
                    }
                }
            }
            catch
            {
            }

            // Only the side that flips the flag reports the end, so a local Disconnect stays silent.
            if (Interlocked.Exchange(ref _connected, 0) == 1)
            {
                _tcpClient?.Close();
                OnDisconnected?.Invoke();
            }
        }

        /// <summary>
        /// Wire format: P2PMessageHeader (Type, PayloadSize as two Int32), then the payload
        /// serialized with BinaryFormatter. A null payload is sent with PayloadSize 0.
        /// </summary>
        internal static void WriteMessage(Stream stream, MessageType type, object payload)
        {
            byte[] body = new byte[0];
            if (payload != null)
            {
                using (var ms = new MemoryStream())
                {
                    new BinaryFormatter().Serialize(ms, payload);
                    body = ms.ToArray();
                }
            }

            var header = new P2PMessageHeader { Type = type, PayloadSize = body.Length };
            using (var buffer = new MemoryStream())
            using (var writer = new BinaryWriter(buffer))
            {
                writer.Write((int)header.Type);
                writer.Write(header.PayloadSize);
                writer.Write(body);
                writer.Flush();
                stream.Write(buffer.GetBuffer(), 0, (int)buffer.Length);
            }
        }

        internal static MessageType ReadMessage(Stream stream, out object payload)
        {
            var reader = new BinaryReader(stream);
            var header = new P2PMessageHeader
            {
                Type = (MessageType)reader.ReadInt32(),
                PayloadSize = reader.ReadInt32()
            };

            payload = null;
            if (header.PayloadSize > 0)
            {
                byte[] body = reader.ReadBytes(header.PayloadSize);
                if (body.Length < header.PayloadSize) throw new EndOfStreamException();
                using (var ms = new MemoryStream(body))
                {
                    payload = new BinaryFormatter().Deserialize(ms);
                }
            }
            return header.Type;
        }
    }
}
