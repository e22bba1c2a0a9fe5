using System.Reflection;

namespace LorreVik.Models
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum MessageType
    {
        Handshake = 1,
        ScreenFrame = 2,
        InputEvent = 3,
        Disconnect = 4
    }

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public enum InputEventType
    {
        MouseMove = 1,
        MouseDown = 2,
        MouseUp = 3,
        MouseScroll = 4,
        KeyDown = 5,
        KeyUp = 6
    }
}
