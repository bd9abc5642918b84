/*
 * Plays interleaved 16-bit stereo PCM through the Windows waveOut API. The constructor opens the
 * default output at the given sample rate and allocates six 32 KB buffers with their headers in
 * unmanaged memory. Push copies each block of samples into the first buffer the driver is not
 * holding and queues it, and Flush drops whatever is queued. Every device call runs under one
 * lock, and after Dispose releases the buffers and closes the device, the other calls do nothing.
 */
using System.Runtime.InteropServices;

namespace TorriVex.Windows;

internal sealed class WaveAudio : IDisposable
{
    private nint handle;
    private readonly object gate = new();
    /// <summary>
    /// Six pairs of unmanaged header and data pointers, reused for the object's whole life; each
    /// header's Data field points at its paired buffer.
    /// </summary>
    private readonly List<(nint Header, nint Data)> slots = [];
    private static readonly uint headerSize = (uint)Marshal.SizeOf<Header>();
    /// <summary>
    /// Mirrors the WAVEFORMATEX layout, whose packed native form Pack = 2 reproduces.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct Format { public ushort Tag, Channels; public uint Rate, BytesPerSecond; public ushort BlockAlign, Bits, Extra; }
    private struct Header { public nint Data; public uint Length, Recorded; public nuint User; public uint Flags, Loops; public nint Next; public nuint Reserved; }
    [DllImport("winmm.dll")] private static extern uint waveOutOpen(out nint handle, uint device, ref Format format, nint callback, nint instance, uint flags);
    [DllImport("winmm.dll")] private static extern uint waveOutPrepareHeader(nint handle, nint header, uint size);
    [DllImport("winmm.dll")] private static extern uint waveOutUnprepareHeader(nint handle, nint header, uint size);
    [DllImport("winmm.dll")] private static extern uint waveOutWrite(nint handle, nint header, uint size);
    [DllImport("winmm.dll")] private static extern uint waveOutReset(nint handle);
    [DllImport("winmm.dll")] private static extern uint waveOutClose(nint handle);
    [DllImport("winmm.dll")] internal static extern uint timeBeginPeriod(uint period);
    [DllImport("winmm.dll")] internal static extern uint timeEndPeriod(uint period);
    public bool Muted { get; set; }
    public WaveAudio(int sampleRate)
    {
        // Tag 1 is PCM. With 2 channels of 16 bits, one frame is 4 bytes, so 44100 Hz gives 176400
        // bytes per second.
        var format = new Format { Tag = 1, Channels = 2, Rate = (uint)sampleRate, BytesPerSecond = (uint)(sampleRate * 4), BlockAlign = 4, Bits = 16 };
        // uint.MaxValue selects the wave mapper. Because no callback is given, Push learns that a
        // buffer has finished by reading the header flags.
        var result = waveOutOpen(out handle, uint.MaxValue, ref format, IntPtr.Zero, IntPtr.Zero, 0);
        if (result != 0) throw new IOException("Windows no pudo abrir la salida de audio (" + result + ").");
        for (var i = 0; i < 6; i++)
        {
            var data = Marshal.AllocHGlobal(32768);
            var header = Marshal.AllocHGlobal((int)headerSize);
            Marshal.StructureToPtr(new Header { Data = data }, header, false);
            slots.Add((header, data));
        }
    }
    public unsafe void Push(nint samples, int frames)
    {
        lock (gate)
        {
            // A frame is 4 bytes, so at most 8192 frames fit one 32768-byte buffer. Larger blocks,
            // empty blocks, muted output and a disposed device are all dropped without error.
            if (Muted || handle == IntPtr.Zero || frames < 1 || frames * 4 > 32768) return;
            foreach (var (header, data) in slots)
            {
                var current = Marshal.PtrToStructure<Header>(header);
                // Flag 0x10 (WHDR_INQUEUE) means the driver still holds this buffer, so it is
                // skipped; when all six are queued, the samples are dropped.
                if ((current.Flags & 0x10) != 0) continue;
                // A finished buffer that is still marked prepared (0x2) is unprepared before its
                // header is overwritten and prepared again.
                if ((current.Flags & 0x2) != 0) waveOutUnprepareHeader(handle, header, headerSize);
                Buffer.MemoryCopy((void*)samples, (void*)data, 32768, frames * 4);
                // Writing a fresh header clears the old flags, leaving only the data pointer and
                // the new byte length.
                Marshal.StructureToPtr(new Header { Data = data, Length = (uint)(frames * 4) }, header, false);
                if (waveOutPrepareHeader(handle, header, headerSize) == 0) waveOutWrite(handle, header, headerSize);
                return;
            }
        }
    }
    /// <summary>
    /// waveOutReset stops playback and returns every queued buffer, which Push can then reuse.
    /// </summary>
    public void Flush() { lock (gate) if (handle != IntPtr.Zero) waveOutReset(handle); }
    public void Dispose()
    {
        lock (gate)
        {
            if (handle == IntPtr.Zero) return;
            // Resetting first ensures no buffer is still queued when it is unprepared and freed.
            waveOutReset(handle);
            foreach (var (header, data) in slots) { waveOutUnprepareHeader(handle, header, headerSize); Marshal.FreeHGlobal(header); Marshal.FreeHGlobal(data); }
            waveOutClose(handle);
            // A zero handle marks the object as disposed, so a second Dispose returns at once.
            handle = IntPtr.Zero;
        }
    }
}
