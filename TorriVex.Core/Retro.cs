/*
 * Declares the P/Invoke surface of the mgba_libretro native core, following the libretro C API.
 * Sequential structs mirror the C structs field for field, the Cdecl delegates type the callbacks
 * the core calls back into, and the extern functions are its entry points. Under the libretro
 * convention, callbacks are registered first, then retro_init, retro_load_game, retro_run once per
 * frame, and finally retro_unload_game and retro_deinit. Every delegate handed to a retro_set_*
 * function must stay referenced by its caller for as long as the core may call it, because the
 * marshalled function pointer does not keep the delegate alive.
 */
using System.Runtime.InteropServices;

namespace TorriVex.Core;

internal static class Retro
{
    /// <summary>
    /// The runtime's native library search adds the platform's file extension to this name.
    /// </summary>
    const string Dll = "mgba_libretro";

    /// <summary>
    /// Name, Version and Extensions point to C strings owned by the core. The two bools are
    /// marshalled as one byte each to match the C bool.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct SystemInfo { public nint Name, Version, Extensions; [MarshalAs(UnmanagedType.I1)] public bool FullPath, BlockExtract; }
    [StructLayout(LayoutKind.Sequential)] internal struct Geometry { public uint Width, Height, MaxWidth, MaxHeight; public float Aspect; }
    [StructLayout(LayoutKind.Sequential)] internal struct Timing { public double Fps, SampleRate; }
    [StructLayout(LayoutKind.Sequential)] internal struct AvInfo { public Geometry Geometry; public Timing Timing; }
    /// <summary>
    /// Data points to Size bytes of ROM image. Path and Meta are C string pointers. nuint matches
    /// size_t on both 32- and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct GameInfo { public nint Path, Data; public nuint Size; public nint Meta; }
    [StructLayout(LayoutKind.Sequential)] internal struct Variable { public nint Key, Value; }
    /// <summary>
    /// Field order and widths must match retro_memory_descriptor exactly: a 64-bit flags word, then
    /// a pointer, then five size_t values, then a string pointer. Any reordering shifts every later
    /// field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct MemoryDescriptor { public ulong Flags; public nint Pointer; public nuint Offset, Start, Select, Disconnect, Length; public nint AddressSpace; }
    /// <summary>
    /// Descriptors points to an array of Count MemoryDescriptor entries owned by the core.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct MemoryMap { public nint Descriptors; public uint Count; }

    /// <summary>
    /// Data's meaning depends on command. Returning false tells the core that the command is not
    /// supported.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] internal delegate bool Environment(uint command, nint data);
    /// <summary>
    /// Pitch is the byte length of one row, which can exceed width times pixel size. Under
    /// libretro, data can be zero when the core repeats the previous frame.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Video(nint data, uint width, uint height, nuint pitch);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Audio(short left, short right);
    /// <summary>
    /// Frames counts stereo frames, so data holds frames × 2 interleaved shorts. The return value
    /// is the number of frames consumed.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate nuint AudioBatch(nint data, nuint frames);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Poll();
    /// <summary>
    /// For the joypad device, id is the button number and a nonzero return means pressed.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate short Input(uint port, uint device, uint index, uint id);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void retro_set_environment(Environment callback);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void retro_set_video_refresh(Video callback);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void retro_set_audio_sample(Audio callback);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void retro_set_audio_sample_batch(AudioBatch callback);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void retro_set_input_poll(Poll callback);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void retro_set_input_state(Input callback);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void retro_get_system_info(out SystemInfo info);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void retro_get_system_av_info(out AvInfo info);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void retro_init();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void retro_deinit();
    /// <summary>
    /// Passing by ref hands the core a pointer to the struct. The Path and Data it points to must
    /// stay valid for the duration of the call.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] internal static extern bool retro_load_game(ref GameInfo info);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void retro_unload_game();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void retro_run();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void retro_reset();
    /// <summary>
    /// This gives the buffer size that retro_serialize needs and that retro_unserialize expects.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern nuint retro_serialize_size();
    /// <summary>
    /// The byte array is pinned for the duration of the call. The core writes up to size bytes into
    /// it.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] internal static extern bool retro_serialize(byte[] data, nuint size);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)][return: MarshalAs(UnmanagedType.I1)] internal static extern bool retro_unserialize(byte[] data, nuint size);
    /// <summary>
    /// Together with retro_get_memory_size, this exposes one memory region by id. A zero pointer or
    /// a zero size means the core has no such region.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern nint retro_get_memory_data(uint id);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern nuint retro_get_memory_size(uint id);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void retro_cheat_reset();
    /// <summary>
    /// Code is passed as a zero-terminated UTF-8 string that exists only for the duration of the
    /// call. Index selects the cheat slot.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)] internal static extern void retro_cheat_set(uint index, [MarshalAs(UnmanagedType.I1)] bool enabled, [MarshalAs(UnmanagedType.LPUTF8Str)] string code);
}
