/*
 * Defines the plain data shapes exchanged between peers and kept locally: a header with a message
 * type and payload size, handshake, input-event and screen-frame messages, and two device records.
 * The four message classes are marked serializable, while DeviceInfo and TrustedDevice are not.
 * None of them holds logic, so what each property means is set entirely by the code that fills and
 * reads it.
 */
using System;

namespace LorreVik.Models
{
    [Serializable]
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class P2PMessageHeader
    {
        public MessageType Type { get; set; }
        public int PayloadSize { get; set; }
    }

    [Serializable]
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class HandshakeMessage
    {
        public string RequesterId { get; set; }
        public string RequesterName { get; set; }
        public string SessionId { get; set; }
        public string Password { get; set; }
    }

    [Serializable]
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class InputEventMessage
    {
        public InputEventType EventType { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        /// <summary>
        /// Pointer position as a fraction of the displayed viewer image, 0.0 to 1.0 on each axis,
        /// as computed in RemoteViewerWindow.SendMouseEvent; that sender leaves X and Y at 0.
        /// </summary>
        public double NormalizedX { get; set; }
        public double NormalizedY { get; set; }
        public int Button { get; set; }      // 0 = Left, 1 = Right, 2 = Middle
        public int Delta { get; set; }       // Scroll delta
        public int KeyCode { get; set; }      // Windows Virtual Key Code
    }

    [Serializable]
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class ScreenFrameMessage
    {
        public byte[] ImageBytes { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public long Timestamp { get; set; }
    }

    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class DeviceInfo
    {
        public string MungId { get; set; }
        public string Hwid { get; set; }
        public string DeviceName { get; set; }
        public string LocalIp { get; set; }
        /// <summary>
        /// A newly created DeviceInfo uses port 45456 unless a caller assigns another value.
        /// </summary>
        public int ListenPort { get; set; } = 45456;
    }

    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class TrustedDevice
    {
        public string MungId { get; set; }
        public string DeviceName { get; set; }
        public DateTime AddedAt { get; set; }
        public string ThumbnailPath { get; set; }
    }
}
