/*
 * Integration tests that run the mGBA core on the demo ROM inside a fresh library. They cover
 * picture and input, state slots, battery saves, the pause after a failed save, cheats, memory
 * access and freezes, memory search and fast-forward. Input masks use the libretro joypad ids: bit
 * 0 is B, 3 is Start, 4 to 7 are Up, Down, Left and Right, and 8 is A.
 */
using TorriVex.Core;

public class EmulatorTests
{
    [Fact]
    public void The_core_runs_the_demo_with_its_picture_and_keys()
    {
        var library = Demo.NewLibrary();
        using var emulator = Demo.Run(library, library.Import(Demo.Rom(library)));
        Assert.StartsWith("mGBA", emulator.Version);
        // After 30 frames with no keys, the demo's halfword at the start of EWRAM reads 1023.
        Assert.Equal(1023u, emulator.ReadMemory(0x02000000, 2));
        Assert.Equal((240, 160), (emulator.Frame.Width, emulator.Frame.Height));
        // Right and A are held. Across the next two frames the demo lowers the counter by 17.
        emulator.ReadInput = () => (ushort)(1 << 7 | 1 << 8);
        // The GBA 15-bit color 0x001F is pure red, which the frame stores as opaque ARGB
        // 0xFFFF0000.
        emulator.WriteMemory(0x02000002, 2, 0x001F);
        emulator.Step(); emulator.Step();
        Assert.Equal(1023u - 16 - 1, emulator.ReadMemory(0x02000000, 2));
        Assert.Equal(unchecked((int)0xFFFF0000), emulator.Frame.Pixels[0]);
    }

    [Fact]
    public void States_restore_memory_and_refuse_empty_slots_and_other_games()
    {
        var library = Demo.NewLibrary();
        var other = library.Import(Demo.Rom(library, "Otra Aventura", "KOAE"));
        using (var emulator = Demo.Run(library, library.Import(Demo.Rom(library))))
        {
            emulator.WriteMemory(0x02000010, 4, 0xC0FFEE);
            emulator.SaveState(3);
            emulator.WriteMemory(0x02000010, 4, 1);
            emulator.LoadState(3);
            Assert.Equal(0xC0FFEEu, emulator.ReadMemory(0x02000010, 4));
            // Slot 4 was never written, so loading it fails with a message that names the slot.
            Assert.Equal("No hay estado guardado en la ranura 4.", Assert.Throws<FileNotFoundException>(() => emulator.LoadState(4)).Message);
            // The state file is copied to the other game's slot 3. That game then refuses it, so a
            // state records which game it belongs to.
            File.Copy(library.StatePath(emulator.Game!, 3), library.StatePath(other, 3));
        }
        using var second = Demo.Run(library, other, 1);
        Assert.Contains("otro juego", Assert.Throws<InvalidDataException>(() => second.LoadState(3)).Message);
    }

    [Fact]
    public void Battery_is_written_on_close_read_on_open_and_checked_on_import()
    {
        var library = Demo.NewLibrary();
        var game = library.Import(Demo.Rom(library));
        var battery = Enumerable.Repeat((byte)0x5A, 128 * 1024).ToArray();
        using (var emulator = Demo.Run(library, game, 1))
        {
            // Imported saves must be exactly the size the game expects: here 10 bytes are refused
            // against 131072 (128 KiB).
            Assert.Equal("La partida tiene 10 bytes; este juego espera 131072.", Assert.Throws<InvalidDataException>(() => emulator.ImportSave(new byte[10])).Message);
            emulator.ImportSave(battery);
        }
        // Disposing writes the battery to the save file and also writes a state to slot 0.
        Assert.Equal(battery, File.ReadAllBytes(library.SavePath(game)));
        Assert.True(File.Exists(library.StatePath(game, 0)));
        // A save written while the game is closed is read on open and written back unchanged.
        File.WriteAllBytes(library.SavePath(game), Enumerable.Repeat((byte)0xA5, 128 * 1024).ToArray());
        using (var reopened = Demo.Run(library, game, 1)) reopened.SaveBattery();
        Assert.All(File.ReadAllBytes(library.SavePath(game)), b => Assert.Equal(0xA5, b));

        // This ROM's boot code writes 0x5A to the first two SRAM bytes. The file written on close
        // is 32 KiB with those two bytes set and 0xFF in the untouched byte that follows.
        var sram = library.Import(Demo.Rom(library, "Guarda en SRAM", "KSRE", sram: true));
        Demo.Run(library, sram).Dispose();
        var closed = File.ReadAllBytes(library.SavePath(sram));
        Assert.Equal((32 * 1024, 0x5A, 0x5A, 0xFF), (closed.Length, closed[0], closed[1], closed[2]));
        var own = Enumerable.Range(0, 32 * 1024).Select(i => (byte)(i < 2 ? 0x5A : i * 7)).ToArray();
        File.WriteAllBytes(library.SavePath(sram), own);
        using (var played = Demo.Run(library, sram)) played.SaveBattery();
        Assert.Equal(own, File.ReadAllBytes(library.SavePath(sram)));
        // A save of 131073 bytes makes Load throw. Both the save file and the slot 0 state are
        // left exactly as they were.
        var larger = new byte[128 * 1024 + 1];
        File.WriteAllBytes(library.SavePath(sram), larger);
        var slot0 = File.ReadAllBytes(library.StatePath(sram, 0));
        using var refused = new Emulator(library);
        Assert.Equal("La partida tiene 131073 bytes; este juego espera 131072.", Assert.Throws<InvalidDataException>(() => refused.Load(sram)).Message);
        Assert.Equal(larger, File.ReadAllBytes(library.SavePath(sram)));
        Assert.Equal(slot0, File.ReadAllBytes(library.StatePath(sram, 0)));
        File.WriteAllBytes(library.SavePath(sram), own);
        // The same instance can load the game once the save is valid again.
        refused.Load(sram);
    }

    [Fact]
    public void A_failed_battery_save_pauses_the_game_until_it_is_resumed()
    {
        var library = Demo.NewLibrary();
        using var emulator = Demo.Run(library, library.Import(Demo.Rom(library)), 1);
        var save = library.SavePath(emulator.Game!);
        var errors = new List<string>();
        emulator.Error += errors.Add;
        // A folder at the save path makes the battery write fail.
        Directory.CreateDirectory(save);
        emulator.Start();
        // Start runs frames on its own. The failure raises Error and sets Paused, and clearing
        // Paused retries the write.
        Assert.True(SpinWait.SpinUntil(() => errors.Count > 0, 20000));
        Assert.True(emulator.Paused);
        Directory.Delete(save);
        emulator.Paused = false;
        Assert.True(SpinWait.SpinUntil(() => File.Exists(save), 5000));
    }

    [Fact]
    public void Cheats_write_their_value_until_reset()
    {
        var library = Demo.NewLibrary();
        using var emulator = Demo.Run(library, library.Import(Demo.Rom(library)));
        // Both codes target the same address, but only the first is enabled, so the halfword holds
        // 0x1F.
        emulator.ApplyCheats([new Cheat { Description = "Roja", Code = "82000002+001f", Enabled = true }, new Cheat { Description = "Azul", Code = "82000002 7C00" }]);
        for (var i = 0; i < 5; i++) emulator.Step();
        Assert.Equal(0x1Fu, emulator.ReadMemory(0x02000002, 2));
        Assert.Equal(new[] { true, false }, emulator.CurrentCheats.Select(c => c.Enabled));
        Assert.Throws<InvalidDataException>(() => emulator.ApplyCheats([new Cheat { Code = "1234", Enabled = true }]));
        // Reset drops both cheats and freezes. The zero written after the reset survives 30
        // frames, and the counter is back at 1023.
        emulator.Freeze(0x02000000, 2, 7);
        emulator.Reset();
        emulator.WriteMemory(0x02000002, 2, 0);
        for (var i = 0; i < 30; i++) emulator.Step();
        Assert.Equal((0u, 1023u), (emulator.ReadMemory(0x02000002, 2), emulator.ReadMemory(0x02000000, 2)));
        Assert.Empty(emulator.CurrentCheats);
        Assert.Empty(emulator.Frozen);
    }

    [Fact]
    public void Memory_access_checks_width_address_and_value_and_freezes_hold()
    {
        var library = Demo.NewLibrary();
        using var emulator = Demo.Run(library, library.Import(Demo.Rom(library)));
        // Only widths 1, 2 and 4 are accepted.
        Assert.Throws<ArgumentOutOfRangeException>(() => emulator.ReadMemory(0x02000000, 3));
        // EWRAM spans 0x02000000 to 0x0203FFFF, so 0x02040000 lies outside it. A 4-byte read at
        // 0x0203FFFE would cross the end, and 256 does not fit in one byte.
        Assert.Contains("EWRAM o IWRAM", Assert.Throws<ArgumentOutOfRangeException>(() => emulator.WriteMemory(0x02040000, 1, 1)).Message);
        Assert.Throws<ArgumentOutOfRangeException>(() => emulator.ReadMemory(0x0203FFFE, 4));
        Assert.Contains("no cabe", Assert.Throws<ArgumentOutOfRangeException>(() => emulator.WriteMemory(0x02000002, 1, 256)).Message);
        emulator.WriteMemory(0x03000000, 4, 0x12345678);
        // Memory is little-endian: the low byte 0x78 sits at the base address and 0x1234 is the
        // upper halfword.
        Assert.Equal((0x78u, 0x1234u), (emulator.ReadMemory(0x03000000, 1), emulator.ReadMemory(0x03000002, 2)));
        // Freezing the same address twice keeps a single entry with the later value. That value is
        // rewritten each frame, overriding the plain write.
        emulator.Freeze(0x02000002, 2, 0x55);
        emulator.Freeze(0x02000002, 2, 0x66);
        emulator.WriteMemory(0x02000002, 2, 1);
        emulator.Step();
        Assert.Equal(0x66u, emulator.ReadMemory(0x02000002, 2));
        Assert.Single(emulator.Frozen);
        emulator.ClearFrozen();
        emulator.WriteMemory(0x02000002, 2, 1);
        emulator.Step();
        Assert.Equal(1u, emulator.ReadMemory(0x02000002, 2));
    }

    [Fact]
    public void Search_finds_equal_values_then_narrows_by_change()
    {
        var library = Demo.NewLibrary();
        using var emulator = Demo.Run(library, library.Import(Demo.Rom(library)));
        var search = new MemorySearch();
        // Sets the keys, advances one frame, and narrows the previous hits, which must leave
        // exactly one.
        MemoryHit Narrow(string comparison, ushort keys)
        {
            emulator.ReadInput = () => keys;
            emulator.Step();
            return Assert.Single(search.Search(emulator, 2, comparison, 0, false));
        }
        // Passing true starts a new search over memory. The value 0 passed in Narrow only matters
        // for "Igual a".
        Assert.Contains(new MemoryHit(0x02000000, 1023), search.Search(emulator, 2, "Igual a", 1023, true));
        // Trace: A takes the counter from 1023 to 1022, holding A again leaves it at 1022,
        // releasing all keys returns it to 1023, and B takes it to 1021.
        Assert.Equal(new MemoryHit(0x02000000, 1022), Narrow("Cambió", 1 << 8));
        Assert.Equal(new MemoryHit(0x02000000, 1022), Narrow("No cambió", 1 << 8));
        Assert.Equal(new MemoryHit(0x02000000, 1023), Narrow("Aumentó", 0));
        Assert.Equal(new MemoryHit(0x02000000, 1021), Narrow("Disminuyó", 1 << 0));
        Assert.Equal(1, search.Count);
        // 1021 is 0x03FD, so a one-byte search finds the high byte 3 at 0x02000001.
        Assert.Contains(new MemoryHit(0x02000001, 3), new MemorySearch().Search(emulator, 1, "Igual a", 3, true));
    }

    [Fact]
    public void Fast_forward_takes_2_or_4_and_silences_the_audio()
    {
        var library = Demo.NewLibrary();
        using var emulator = Demo.Run(library, library.Import(Demo.Rom(library)), 1);
        var samples = 0;
        emulator.AudioReady = (_, frames) => samples += frames;
        emulator.Step();
        Assert.True(samples > 0);
        // Only 1, 2 and 4 are valid speeds; setting 3 leaves the speed at 1. At 4, no audio frames
        // are delivered.
        emulator.Speed = 3;
        Assert.Equal(1, emulator.Speed);
        emulator.Speed = 4;
        samples = 0;
        emulator.Step();
        Assert.Equal((4, 0), (emulator.Speed, samples));
    }
}
