/*
 * Checks that XboxInput maps XInput buttons, the d-pad and the left stick onto libretro joypad
 * bits. A stick at 16000 stays under the threshold, remapping releases the old button, and a
 * disconnected pad gives 0.
 */
using TorriVex.Core;
using TorriVex.Windows;

public class XboxInputTests
{
    [Fact]
    public void Mask_follows_the_mapping_the_dpad_and_the_stick()
    {
        var xbox = new XboxInput(new AppSettings().Xbox);
        Assert.Equal(1 << 8 | 1 << 3, xbox.Mask(new PadState(true, 0x1000 | 0x10, 0, 0, 0)));
        Assert.Equal(1 << 4 | 1 << 7, xbox.Mask(new PadState(true, 0x1 | 0x8, 0, 0, 0)));
        Assert.Equal(1 << 5 | 1 << 6, xbox.Mask(new PadState(true, 0, 0, -20000, -20000)));
        Assert.Equal(0, xbox.Mask(new PadState(true, 0, 0, 16000, 16000)));
        xbox.SetMapping(new() { ["A"] = 0x4000, ["B"] = 0x2000, ["L"] = 0x100, ["R"] = 0x200, ["Start"] = 0x10, ["Select"] = 0x20 });
        Assert.Equal(0, xbox.Mask(new PadState(true, 0x1000, 0, 0, 0)));
        Assert.Equal(1 << 8, xbox.Mask(new PadState(true, 0x4000, 0, 0, 0)));
        Assert.Equal(0, xbox.Mask(new PadState(false, 0xFFFF, 255, 30000, 30000)));
    }
}
