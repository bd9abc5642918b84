/*
 * Reads the first connected XInput controller and turns its state into a button bitmask. Poll
 * fetches the raw state, and Mask converts it using a name-to-button mapping that SetMapping can
 * swap at any time.
 */
using System.Runtime.InteropServices;

namespace TorriVex.Windows;

public sealed class XboxInput
{
    private Dictionary<string, int> mapping;
    public XboxInput(Dictionary<string, int> mapping) { this.mapping = new(mapping); }
    /// <summary>
    /// The private copy is replaced as a whole through Volatile and never edited afterwards, so
    /// Mask sees either the old dictionary or the new one.
    /// </summary>
    public void SetMapping(Dictionary<string, int> value) => Volatile.Write(ref mapping, new Dictionary<string, int>(value));
    [StructLayout(LayoutKind.Sequential)]
    private struct Gamepad
    {
        public ushort Buttons;
        public byte LeftTrigger, RightTrigger;
        public short LX, LY, RX, RY;
    }
    private struct State { public uint Packet; public Gamepad Pad; }
    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    private static extern uint GetState(uint index, out State state);
    public PadState Poll()
    {
        // Tries controller slots 0 to 3 and returns the first that answers. With none connected,
        // default gives Connected false and all fields zero.
        for (uint i = 0; i < 4; i++)
            if (GetState(i, out var s) == 0) return new(true, s.Pad.Buttons, s.Pad.RightTrigger, s.Pad.LX, s.Pad.LY);
        return default;
    }
    public ushort Mask(PadState pad)
    {
        if (!pad.Connected) return 0;
        ushort result = 0;
        void Set(int retro, bool pressed) { if (pressed) result |= (ushort)(1 << retro); }
        var m = Volatile.Read(ref mapping);
        // Each named button sets its bit when the pad's button word shares a bit with the mapped
        // value. A name missing from the mapping reads as 0 and never sets its bit; for example,
        // mapping A to 0x1000 sets bit 8 while that button is held.
        foreach (var (name, retro) in new[]{("B",0),("Select",2),("Start",3),("A",8),("L",10),("R",11)})
            Set(retro, (pad.Buttons & m.GetValueOrDefault(name)) != 0);
        // Each direction combines a d-pad bit (1, 2, 4 or 8) with the left stick tilted past
        // ±16000 of its ±32767 range, roughly half tilt, where positive Y is up.
        Set(4, (pad.Buttons & 1) != 0 || pad.Y > 16000);
        Set(5, (pad.Buttons & 2) != 0 || pad.Y < -16000);
        Set(6, (pad.Buttons & 4) != 0 || pad.X < -16000);
        Set(7, (pad.Buttons & 8) != 0 || pad.X > 16000);
        return result;
    }
}

public readonly record struct PadState(bool Connected, ushort Buttons, byte RightTrigger, short X, short Y);
