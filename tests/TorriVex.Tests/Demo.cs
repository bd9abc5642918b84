using TorriVex.Core;

/// <summary>A library in a fresh temporary folder, and the demo ROM written under a name and game code.</summary>
static class Demo
{
    public static Library NewLibrary() => new(Path.Combine(Path.GetTempPath(), "torrivex-" + Guid.NewGuid().ToString("N")));

    public static string Rom(Library library, string name = "TorriVex - Demo", string code = "KZBE", int size = 0)
    {
        var rom = DemoRom.Create();
        System.Text.Encoding.ASCII.GetBytes(code).CopyTo(rom, 0xAC);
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
