/*
 * Tests Library and the supporting pieces: the folder layout and ROM import with its checks,
 * AtomicFile's backup and fallback, and the demo ROM's header checksum and title pixels.
 */
using TorriVex.Core;

public class LibraryTests
{
    [Fact]
    public void Start_and_import_make_the_folders_copy_the_rom_and_keep_the_library()
    {
        var library = Demo.NewLibrary();
        foreach (var folder in new[] { "roms", "saves", "states", "cheats", "system", "screenshots" })
            Assert.True(Directory.Exists(Path.Combine(library.Root, folder)));
        var rom = Demo.Rom(library, "Otra Aventura", "KOAE");
        var game = library.Import(rom);
        // The imported copy lives under roms, named by the game's Id.
        Assert.Equal(Path.Combine(library.Root, "roms", game.Id + ".gba"), game.File);
        Assert.Equal(File.ReadAllBytes(rom), File.ReadAllBytes(game.File));
        // The name comes from the file name, the code from header offset 0xAC, and the revision
        // from offset 0xBC.
        Assert.Equal(("Otra Aventura", "KOAE", (int)DemoRom.Create()[0xBC]), (game.Name, game.Code, game.Revision));
        // Importing the same ROM again returns the same entry. A new Library over the same root
        // reads that entry back.
        Assert.Same(game, library.Import(rom));
        Assert.Equal(game.Id, Assert.Single(new Library(library.Root).Games).Id);
    }

    [Fact]
    public void Import_refuses_other_files_and_sizes()
    {
        var library = Demo.NewLibrary();
        var text = Path.Combine(library.Root, "juego.zip");
        File.WriteAllBytes(text, DemoRom.Create());
        Assert.Contains(".gba", Assert.Throws<InvalidDataException>(() => library.Import(text)).Message);
        // 191 bytes is one byte short of the 192-byte GBA header.
        Assert.Contains("192 bytes a 32 MiB", Assert.Throws<InvalidDataException>(() => library.Import(Demo.Rom(library, "corto", size: 191))).Message);
        Assert.Empty(library.Games);
    }

    [Fact]
    public void AtomicFile_keeps_a_backup_and_falls_back_to_it()
    {
        var path = Path.Combine(Demo.NewLibrary().Root, "settings.json");
        AtomicFile.Json(path, new AppSettings { Speed = 4 });
        // The second write keeps the first as .bak. When the main file is corrupt, Read falls back
        // to that backup, and without one it throws.
        AtomicFile.Json(path, new AppSettings { Speed = 2 });
        Assert.Equal(4, AtomicFile.Read(path + ".bak", new AppSettings()).Speed);
        File.WriteAllText(path, "{ dañado");
        Assert.Equal(4, AtomicFile.Read(path, new AppSettings()).Speed);
        File.Delete(path + ".bak");
        Assert.Contains("dañado", Assert.Throws<InvalidDataException>(() => AtomicFile.Read(path, new AppSettings())).Message);
    }

    [Fact]
    public void Demo_rom_has_a_valid_header_and_draws_its_title()
    {
        var rom = DemoRom.Create();
        Assert.Equal("KZBE", System.Text.Encoding.ASCII.GetString(rom, 0xAC, 4));
        var sum = 0; for (var i = 0xA0; i <= 0xBD; i++) sum += rom[i];
        // The GBA header check: bytes 0xA0 to 0xBD plus 0x19 must sum to zero modulo 256.
        Assert.Equal(0, (sum + 0x19) & 0xFF);
        // The title is a 240×160 bitmap of 16-bit pixels at offset 0x1000. Every listed point
        // shares the title color.
        ushort Pixel(int x, int y) => BitConverter.ToUInt16(rom, 0x1000 + (y * 240 + x) * 2);
        var title = Pixel(78, 67);
        foreach (var (x, y) in new[] { (86, 67), (82, 79), (128, 67), (130, 73), (138, 67), (142, 79), (166, 73), (170, 67) })
            Assert.Equal(title, Pixel(x, y));
    }
}
