/*
 * Hosts a libretro core through Retro. The constructor registers callback delegates and
 * initializes the core, Load pins a ROM and restores its battery save, and Start runs frames on a
 * background thread paced to the core's frame rate. Every call into the core and every touch of
 * its memory goes through the gate lock, so saves, states, cheats and memory edits from other
 * threads are serialized with emulation. Video is published as whole frames, audio goes to
 * AudioReady, and input comes from ReadInput once per poll.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace TorriVex.Core;

public sealed class Emulator : IDisposable
{
    private readonly Retro.Environment environment;
    private readonly Retro.Video video;
    private readonly Retro.Audio audio;
    private readonly Retro.AudioBatch audioBatch;
    private readonly Retro.Poll poll;
    private readonly Retro.Input input;
    private readonly Library library;
    /// <summary>
    /// Unmanaged UTF-8 copies made by String stay allocated until Dispose, since the core may keep
    /// the pointers.
    /// </summary>
    private readonly List<IntPtr> strings = [];
    /// <summary>
    /// Core option values keyed by option name; each holds the first choice the core declared.
    /// </summary>
    private readonly Dictionary<string, IntPtr> variables = [];
    /// <summary>
    /// Memory descriptors kept from the core's map; only these regions can be read, searched,
    /// written or frozen.
    /// </summary>
    private readonly List<Retro.MemoryDescriptor> memory = [];
    /// <summary>
    /// Values that Step rewrites before every frame; guarded by gate.
    /// </summary>
    private readonly List<FrozenValue> frozen = [];
    /// <summary>
    /// Serializes core calls and access to memory, frozen and currentCheats between the worker and
    /// other threads.
    /// </summary>
    private readonly object gate = new();
    private readonly IntPtr systemPath, saveDirectory, corePath;
    private Thread? worker;
    private volatile bool stop, paused;
    private volatile int speed = 1;
    /// <summary>
    /// Set during core negotiation; selects how OnVideo decodes pixels.
    /// </summary>
    private int pixelFormat;
    /// <summary>
    /// Buttons from the last poll; bit n answers input id n.
    /// </summary>
    private ushort inputMask;
    /// <summary>
    /// Increments per delivered frame, so readers of Frame can tell a new frame from one they
    /// already drew.
    /// </summary>
    private long sequence;
    private bool loaded, disposed;
    private byte[]? rom;
    /// <summary>
    /// Pins rom so the address handed to the core stays valid while the game is loaded.
    /// </summary>
    private GCHandle romHandle;
    private VideoFrame frame;
    public event Action<string>? Error;
    public GameEntry? Game { get; private set; }
    public string Version { get; }
    public double Fps { get; private set; } = 59.7275;
    public int SampleRate { get; private set; } = 32768;
    public Func<ushort>? ReadInput { get; set; }
    public Action<IntPtr, int>? AudioReady { get; set; }
    /// <summary>
    /// Frames are replaced whole with Volatile.Write, so a reader gets either the old frame or the
    /// new one, never a mix.
    /// </summary>
    public VideoFrame Frame => Volatile.Read(ref frame);

    public int Speed
    {
        get => speed;
        // Only 1, 2 and 4 are accepted; any other value, such as 3, resets to normal speed.
        set => speed = value is 1 or 2 or 4 ? value : 1;
    }
    public bool Paused { get => paused; set => paused = value; }
    public IReadOnlyList<FrozenValue> Frozen
    {
        get
        {
            lock (gate)
            {
                // Returns a snapshot so callers can enumerate it while the worker keeps running.
                return frozen.ToArray();
            }
        }
    }

    public List<Cheat> CurrentCheats
    {
        get
        {
            lock (gate)
            {
                // Returns copies, so editing the result leaves the recorded list unchanged.
                return currentCheats.Select(c => new Cheat
                {
                    Description = c.Description,
                    Code = c.Code,
                    Enabled = c.Enabled
                }).ToList();
            }
        }
    }
    private List<Cheat> currentCheats = [];

    /// <summary>
    /// Registers every callback before retro_init, then reads the core's name and version, which
    /// SaveState and LoadState embed.
    /// </summary>
    public Emulator(Library library)
    {
        this.library = library;
        systemPath = String(Path.Combine(library.Root, "system"));
        saveDirectory = String(Path.Combine(library.Root, "saves"));
        corePath = String(Path.Combine(AppContext.BaseDirectory, "mgba_libretro.dll"));
        // The delegates are stored in fields so they stay alive while the core holds their
        // function pointers.
        environment = Environment;
        video = OnVideo;
        audio = (_, _) => { };
        audioBatch = (data, count) =>
        {
            // Audio is forwarded only at normal speed and when unpaused, so fast or paused play is
            // silent. Returning count tells the core that every frame was consumed.
            if (speed == 1 && !paused) AudioReady?.Invoke(data, checked((int)count));
            return count;
        };
        // Buttons are read once per poll, so every input query in that frame sees the same state.
        poll = () => inputMask = ReadInput?.Invoke() ?? 0;
        input = (port, device, _, id) =>
        {
            // Answers only port 0 with device type 1 in the low byte. Id 256 returns the whole
            // mask, and ids 0 to 15 return their own bit; for example, mask 0x0009 gives 1 for ids
            // 0 and 3.
            if (port != 0 || (device & 0xff) != 1) return 0;
            if (id == 256) return (short)inputMask;
            return id < 16 && (inputMask & (1 << (int)id)) != 0 ? (short)1 : (short)0;
        };
        Retro.retro_set_environment(environment);
        Retro.retro_set_video_refresh(video);
        Retro.retro_set_audio_sample(audio);
        Retro.retro_set_audio_sample_batch(audioBatch);
        Retro.retro_set_input_poll(poll);
        Retro.retro_set_input_state(input);
        Retro.retro_init();
        Retro.retro_get_system_info(out var info);
        Version = Marshal.PtrToStringUTF8(info.Name) + " " + Marshal.PtrToStringUTF8(info.Version);
    }

    private IntPtr String(string text)
    {
        var pointer = Marshal.StringToCoTaskMemUTF8(text);
        strings.Add(pointer);
        return pointer;
    }
    /// <summary>
    /// Answers the core's environment queries. Unknown commands return false, and any marshalling
    /// failure is caught and returned as false rather than unwinding into native code.
    /// </summary>
    private bool Environment(uint command, IntPtr data)
    {
        // Clears bit 16, so a command sent with that bit set takes the same case as without it.
        var value = command & 0xfffeffffu;
        try
        {
            switch (value)
            {
                case 3:
                    Marshal.WriteByte(data, 1);
                    return true;
                case 9:
                    Marshal.WriteIntPtr(data, systemPath);
                    return true;
                case 10:
                    // Accepts only formats 0 to 2, the three that OnVideo decodes; a refused
                    // format leaves the previous one in place.
                    var format = Marshal.ReadInt32(data);
                    if (format is < 0 or > 2)
                        return false;
                    pixelFormat = format;
                    return true;
                case 15:
                    {
                        // Writes back the stored pointer for the key, or zero when the key is
                        // unknown, and returns whether a value was found.
                        var descriptor = Marshal.PtrToStructure<Retro.Variable>(data);
                        var key = Marshal.PtrToStringUTF8(descriptor.Key) ?? "";
                        descriptor.Value = variables.GetValueOrDefault(key);
                        Marshal.StructureToPtr(descriptor, data, false);
                        return descriptor.Value != IntPtr.Zero;
                    }
                case 16:
                    // Reads the option declarations until a null key or 200 entries, keeping each
                    // option's first choice. For example, "Mode; Fast|Slow" keeps "Fast"; text
                    // without ';' keeps everything up to the first '|'.
                    for (var i = 0; i < 200; i++)
                    {
                        var item = Marshal.PtrToStructure<Retro.Variable>(data + i * Marshal.SizeOf<Retro.Variable>());
                        if (item.Key == IntPtr.Zero) break;
                        var key = Marshal.PtrToStringUTF8(item.Key)!;
                        var values = Marshal.PtrToStringUTF8(item.Value) ?? "";
                        var choices = values[(values.IndexOf(';') + 1)..].Trim()
                            .Split('|')[0];
                        variables[key] = String(choices);
                    }
                    return true;
                case 17:
                    Marshal.WriteByte(data, 0);
                    return true;
                case 19:
                    Marshal.WriteIntPtr(data, corePath);
                    return true;
                case 31:
                    Marshal.WriteIntPtr(data, saveDirectory);
                    return true;
                case 36:
                    {
                        // Rebuilds the region list from at most 64 descriptors. It keeps only
                        // those starting at 0x02000000 or 0x03000000 that have a non-null pointer,
                        // a length from 1 byte to 256 KiB and bit 0 of Flags clear.
                        var map = Marshal.PtrToStructure<Retro.MemoryMap>(data);
                        memory.Clear();
                        var length = Marshal.SizeOf<Retro.MemoryDescriptor>();
                        for (var i = 0; i < (int)Math.Min(map.Count, 64); i++)
                        {
                            var item = Marshal.PtrToStructure<Retro.MemoryDescriptor>(map.Descriptors + i * length);
                            if (item.Pointer != IntPtr.Zero && item.Start is 0x02000000 or 0x03000000 &&
                                item.Length > 0 && item.Length <= 256 * 1024 && (item.Flags & 1) == 0)
                                memory.Add(item);
                        }
                        return true;
                    }
                case 39: Marshal.WriteInt32(data, 3); return true;
                case 47: Marshal.WriteInt32(data, 3); return true;
                // Reports 1 while Speed is above 1, otherwise 0.
                case 49: Marshal.WriteByte(data, speed > 1 ? (byte)1 : (byte)0); return true;
                case 51: return true;
                case 52:
                case 59:
                    Marshal.WriteInt32(data, 0);
                    return true;
                case 8:
                case 11:
                case 18:
                case 35:
                case 37:
                case 42:
                    return true;
                default: return false;
            }
        }
        catch { return false; }
    }
    /// <summary>
    /// Converts the frame to opaque 32-bit ARGB ints and publishes it. Null pointers, the -1
    /// pointer and frames wider or taller than 1024 are skipped, so the previous frame stays
    /// visible.
    /// </summary>
    private unsafe void OnVideo(IntPtr data, uint width, uint height, nuint pitch)
    {
        if (data == IntPtr.Zero || data == new IntPtr(-1) || width > 1024 || height > 1024)
            return;
        var pixels = new int[width * height];
        for (var y = 0; y < height; y++)
        {
            // Each row starts pitch bytes after the previous one, which can be more than width
            // times the pixel size.
            var row = (byte*)(data + (int)(y * (long)pitch));
            for (var x = 0; x < width; x++)
            {
                int red, green, blue;
                if (pixelFormat == 1)
                {
                    // 32-bit pixels are used as they are, with the top byte forced to opaque.
                    pixels[y * width + x] = unchecked((int)0xff000000 | (int)(((uint*)row)[x]));
                    continue;
                }
                var pixel = ((ushort*)row)[x];
                if (pixelFormat == 2)
                {
                    // In 5-6-5 format, the 5-bit channels scale by 255/31 and the 6-bit green by
                    // 255/63. For example, 0x8410 gives red 16*255/31 = 131, green 32*255/63 = 129
                    // and blue 131.
                    red = (pixel >> 11) * 255 / 31;
                    green = ((pixel >> 5) & 63) * 255 / 63;
                }
                else
                {
                    // In 5-5-5 format all three channels are 5 bits, and the top bit is ignored.
                    red = ((pixel >> 10) & 31) * 255 / 31;
                    green = ((pixel >> 5) & 31) * 255 / 31;
                }
                blue = (pixel & 31) * 255 / 31;
                pixels[y * width + x] = unchecked((int)(0xff000000 | ((uint)red << 16) | ((uint)green << 8) | (uint)blue));
            }
        }
        Volatile.Write(ref frame, new VideoFrame(pixels, (int)width, (int)height, ++sequence));
    }

    /// <summary>
    /// Only one game can be loaded per instance. If loading or the save import fails, the pin is
    /// freed, and the game is unloaded when it was already loaded, so loaded stays false.
    /// </summary>
    public void Load(GameEntry game)
    {
        if (loaded)
            throw new InvalidOperationException("Cierra la sesión anterior antes de abrir otro juego.");
        lock (gate)
        {
            rom = File.ReadAllBytes(game.File);
            romHandle = GCHandle.Alloc(rom, GCHandleType.Pinned);
            var info = new Retro.GameInfo { Path = String(game.File), Data = romHandle.AddrOfPinnedObject(), Size = (nuint)rom.Length };
            if (!Retro.retro_load_game(ref info))
            {
                romHandle.Free(); rom = null;
                throw new InvalidDataException("mGBA no pudo abrir este juego.");
            }
            // Takes the core's timing so that Run paces frames at the real rate and SampleRate
            // reports the core's audio rate.
            Retro.retro_get_system_av_info(out var av);
            Fps = av.Timing.Fps; SampleRate = (int)av.Timing.SampleRate;
            if (File.Exists(library.SavePath(game)))
                try { ImportSave(File.ReadAllBytes(library.SavePath(game)), true); }
                catch { Retro.retro_unload_game(); romHandle.Free(); rom = null; throw; }
            loaded = true; Game = game;
        }
    }
    /// <summary>
    /// Does nothing until a game is loaded, or while a worker already exists.
    /// </summary>
    public void Start()
    {
        if (!loaded || worker != null) return;
        stop = false;
        worker = new Thread(Run) { IsBackground = true, Name = "TorriVex · mGBA" };
        worker.Start();
    }
    /// <summary>
    /// Paced loop: each frame advances ideal by 1/(Fps*speed), about 8.37 ms at 59.7275 fps and
    /// speed 2, then waits until the clock reaches ideal.
    /// </summary>
    private void Run()
    {
        var clock = Stopwatch.StartNew();
        double ideal = clock.Elapsed.TotalSeconds, nextSave = ideal;
        while (!stop)
        {
            try
            {
                // While paused, ideal keeps resyncing to now, so resuming does not rush to catch
                // up.
                if (paused) { Thread.Sleep(8); ideal = clock.Elapsed.TotalSeconds; continue; }
                Step();
                var now = clock.Elapsed.TotalSeconds;
                // Writes the battery save roughly every 10 seconds of wall time.
                if (now - nextSave > 10) { SaveBattery(); nextSave = now; }
                ideal += 1.0 / (Fps * speed);
                // When more than 0.1 s behind, the loop drops the backlog instead of running
                // frames back to back.
                if (now - ideal > 0.1) ideal = now;
                while (!stop && clock.Elapsed.TotalSeconds < ideal)
                {
                    // Sleeps while more than 2 ms remain and spins for the last stretch to land
                    // closer to ideal.
                    if (ideal - clock.Elapsed.TotalSeconds > 0.002) Thread.Sleep(1);
                    else Thread.SpinWait(80);
                }
            }
            catch (Exception exception) { paused = true; Error?.Invoke(exception.Message); }
        }
    }
    /// <summary>
    /// Frozen values are written first, so the frame runs with them in place.
    /// </summary>
    public void Step()
    {
        lock (gate)
        {
            if (!loaded) return;
            foreach (var value in frozen)
                WriteMemoryUnsafe(value.Address, value.Width, value.Value);
            Retro.retro_run();
        }
    }
    public void SaveBattery()
    {
        lock (gate)
        {
            if (!loaded || Game == null) return;
            // Copies memory block 0 and writes it atomically; nothing is written when the core
            // reports no block.
            var size = checked((int)Retro.retro_get_memory_size(0));
            var data = Retro.retro_get_memory_data(0);
            if (size == 0 || data == IntPtr.Zero) return;
            var bytes = new byte[size];
            Marshal.Copy(data, bytes, 0, size);
            AtomicFile.Write(library.SavePath(Game), bytes);
        }
    }
    public void ImportSave(byte[] bytes, bool atStart = false)
    {
        lock (gate)
        {
            var size = checked((int)Retro.retro_get_memory_size(0));
            var data = Retro.retro_get_memory_data(0);
            // At load, a file up to the block size is copied into the block's start; later imports
            // must match the size exactly. For example, a 32768-byte file fits a 65536-byte block
            // at load but is rejected later.
            if (data == IntPtr.Zero || (atStart ? bytes.Length > size : size != bytes.Length))
                throw new InvalidDataException($"La partida tiene {bytes.Length} bytes; este juego espera {size}.");
            Marshal.Copy(bytes, 0, data, bytes.Length);
        }
    }
    public void SaveState(int slot)
    {
        lock (gate)
        {
            if (Game == null) throw new InvalidOperationException("Abre un juego primero.");
            var data = new byte[checked((int)Retro.retro_serialize_size())];
            if (!Retro.retro_serialize(data, (nuint)data.Length))
                throw new IOException("No se pudo crear el estado.");
            using var memory = new MemoryStream();
            using var writer = new BinaryWriter(memory, Encoding.UTF8, true);
            // Layout is the marker string, game Id, core Version, data length, then the state
            // bytes; LoadState checks them in that order.
            writer.Write("TORRIVEX_STATE_1"); writer.Write(Game.Id); writer.Write(Version);
            writer.Write(data.Length); writer.Write(data);
            AtomicFile.Write(library.StatePath(Game, slot), memory.ToArray());
        }
    }
    public void LoadState(int slot)
    {
        lock (gate)
        {
            if (Game == null) throw new InvalidOperationException("Abre un juego primero.");
            var path = library.StatePath(Game, slot);
            if (!File.Exists(path))
                throw new FileNotFoundException($"No hay estado guardado en la ranura {slot}.");
            using var reader = new BinaryReader(File.OpenRead(path));
            // States from another game or core version are rejected before anything reaches the
            // core.
            if (reader.ReadString() != "TORRIVEX_STATE_1" ||
                reader.ReadString() != Game.Id || reader.ReadString() != Version)
                throw new InvalidDataException("El estado pertenece a otro juego o a otra versión del motor.");
            var length = reader.ReadInt32();
            // The length must equal the core's current state size and lie between 1 byte and 64
            // MiB.
            if (length != (int)Retro.retro_serialize_size() || length is < 1 or > 64 * 1024 * 1024)
                throw new InvalidDataException("El tamaño del estado no es válido.");
            var data = reader.ReadBytes(length);
            // A short read means the file is truncated.
            if (data.Length != length || !Retro.retro_unserialize(data, (nuint)length))
                throw new InvalidDataException("El estado está incompleto o no es compatible.");
        }
    }
    /// <summary>
    /// Resets the core's cheats and installs only the enabled codes, normalized, at consecutive
    /// indices. It records copies of every cheat, enabled or not, for CurrentCheats.
    /// </summary>
    public void ApplyCheats(IEnumerable<Cheat> cheats)
    {
        lock (gate)
        {
            var source = cheats.ToList();
            var active = source.Where(c => c.Enabled).Select(c => CheatCatalog.NormalizeCode(c.Code)).ToArray();
            Retro.retro_cheat_reset();
            uint index = 0;
            foreach (var code in active)
                Retro.retro_cheat_set(index++, true, code);
            currentCheats = source.Select(c => new Cheat
            {
                Description = c.Description,
                Code = c.Code,
                Enabled = c.Enabled
            }).ToList();
        }
    }
    /// <summary>
    /// Clears freezes and cheats together with the core reset, so play restarts unmodified.
    /// </summary>
    public void Reset()
    {
        lock (gate)
        {
            frozen.Clear();
            Retro.retro_cheat_reset();
            currentCheats.Clear();
            Retro.retro_reset();
        }
    }
    public MemoryRegion[] Regions
    {
        get
        {
            lock (gate)
            {
                // The label is chosen by start address; any region not at 0x02000000 is labelled
                // IWRAM.
                return memory.Select(m => new MemoryRegion((uint)m.Start, (int)m.Length, m.Start == 0x02000000 ? "EWRAM · 256 KiB" : "IWRAM · 32 KiB")).ToArray();
            }
        }
    }
    public byte[] ReadRegion(MemoryRegion region)
    {
        lock (gate)
        {
            // Matches by start and length; First throws when no kept region matches.
            var source = memory.First(m => m.Start == region.Start && (int)m.Length == region.Length);
            var bytes = new byte[region.Length];
            // Offset moves to the region's first byte within the core's buffer.
            Marshal.Copy(source.Pointer + (int)source.Offset, bytes, 0, bytes.Length);
            return bytes;
        }
    }
    /// <summary>
    /// Maps an emulated address to a host pointer; the whole access must fit inside one kept
    /// region. For a region at 0x03000000 of 0x8000 bytes, 0x03007FFE at width 4 ends at 0x03008002
    /// and is rejected. An unmatched address yields a default descriptor whose null Pointer
    /// triggers the throw.
    /// </summary>
    private IntPtr Resolve(uint address, int width)
    {
        if (width is not (1 or 2 or 4)) throw new ArgumentOutOfRangeException(nameof(width));
        var descriptor = memory.FirstOrDefault(m => address >= m.Start && (ulong)address + (uint)width <= m.Start + m.Length);
        if (descriptor.Pointer == IntPtr.Zero) throw new ArgumentOutOfRangeException(nameof(address), "La dirección debe estar dentro de EWRAM o IWRAM.");
        return descriptor.Pointer + checked((int)(address - descriptor.Start + descriptor.Offset));
    }
    public uint ReadMemory(uint address, int width)
    {
        lock (gate)
        {
            var pointer = Resolve(address, width);
            // Values are read in host byte order; Resolve has already limited width to 1, 2 or 4.
            return width switch
            {
                1 => Marshal.ReadByte(pointer),
                2 => (ushort)Marshal.ReadInt16(pointer),
                _ => (uint)Marshal.ReadInt32(pointer)
            };
        }
    }
    /// <summary>
    /// The caller must hold gate. Values too wide for width are rejected, such as 0x100 at width 1.
    /// </summary>
    private void WriteMemoryUnsafe(uint address, int width, uint value)
    {
        if (width == 1 && value > 0xff || width == 2 && value > 0xffff)
            throw new ArgumentOutOfRangeException(nameof(value), "El valor no cabe en el tamaño seleccionado.");
        var pointer = Resolve(address, width);
        if (width == 1) Marshal.WriteByte(pointer, (byte)value);
        else if (width == 2) Marshal.WriteInt16(pointer, (short)value);
        else Marshal.WriteInt32(pointer, (int)value);
    }
    public void WriteMemory(uint address, int width, uint value)
    {
        lock (gate)
        {
            WriteMemoryUnsafe(address, width, value);
        }
    }
    /// <summary>
    /// Writes now and stores the value so Step restores it every frame. An existing freeze at the
    /// same address is replaced whatever its width.
    /// </summary>
    public void Freeze(uint address, int width, uint value)
    {
        lock (gate)
        {
            WriteMemoryUnsafe(address, width, value);
            frozen.RemoveAll(v => v.Address == address);
            frozen.Add(new FrozenValue(address, width, value));
        }
    }
    public void ClearFrozen()
    {
        lock (gate)
        {
            frozen.Clear();
        }
    }
    /// <summary>
    /// Stops and joins the worker, then saves the battery and state slot 0, unloads and
    /// deinitializes the core, and frees the ROM pin and strings. A save failure is reported
    /// through Error without stopping the release.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        stop = true;
        worker?.Join();
        lock (gate)
        {
            if (loaded)
            {
                try { SaveBattery(); SaveState(0); }
                catch (Exception exception) { Error?.Invoke("No se pudo guardar al cerrar: " + exception.Message); }
                Retro.retro_unload_game();
                loaded = false;
            }
            Retro.retro_deinit();
            if (romHandle.IsAllocated) romHandle.Free();
            foreach (var pointer in strings) Marshal.FreeCoTaskMem(pointer);
            strings.Clear();
            disposed = true;
        }
        // Keeps the callback delegates reachable until the core has been shut down.
        GC.KeepAlive(environment);
        GC.KeepAlive(video);
        GC.KeepAlive(audio);
        GC.KeepAlive(audioBatch);
        GC.KeepAlive(poll);
        GC.KeepAlive(input);
    }
}
