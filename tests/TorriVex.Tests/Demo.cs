using TorriVex.Core;

/// <summary>A library in a fresh temporary folder, and the demo ROM written under a name and game code.</summary>
static class Demo
{
    public static Library NewLibrary() => new(Path.Combine(Path.GetTempPath(), "torrivex-" + Guid.NewGuid().ToString("N")));

    /// <param name="sram">Boot first through 0x14000: write 0x5A to the first two bytes of cartridge SRAM, then go on to the demo at 0xC0.</param>
    public static string Rom(Library library, string name = "TorriVex - Demo", string code = "KZBE", int size = 0, bool sram = false)
    {
        var rom = DemoRom.Create();
        System.Text.Encoding.ASCII.GetBytes(code).CopyTo(rom, 0xAC);
        if (sram)
            foreach (var (at, instruction) in new[] { (0, 0xEA004FFEu), (0x14000, 0xE3A0040Eu), (0x14004, 0xE3A0105Au), (0x14008, 0xE5C01000u), (0x1400C, 0xE5C01001u), (0x14010, 0xEAFFB02Au) })
                BitConverter.GetBytes(instruction).CopyTo(rom, at);
        if (size > 0) Array.Resize(ref rom, size);
        var path = Path.Combine(library.Root, name + ".gba");
        File.WriteAllBytes(path, rom);
        return path;
    }

    public static Emulator Run(Library library, GameEntry game, int frames = 30)
    {
        var emulator = new Emulator(library);
        emulator.Load(game);
        for (var i = 0; i < frames; i++) emulator.Step();
        return emulator;
    }
}
