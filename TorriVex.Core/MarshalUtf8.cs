/*
 * Adds UTF-8 string marshalling to Marshal as static extension members. PtrToStringUTF8 returns
 * null for a zero pointer; otherwise it counts bytes up to the first zero and decodes them.
 * StringToCoTaskMemUTF8 allocates one extra byte for the terminating zero, and that block must be
 * released with Marshal.FreeCoTaskMem.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace TorriVex.Core;

/// <summary>
/// The UTF-8 members of Marshal that net48 lacks, as Emulator calls them.
/// </summary>
internal static class MarshalUtf8
{
    extension(Marshal)
    {
        public static string? PtrToStringUTF8(IntPtr pointer)
        {
            if (pointer == IntPtr.Zero) return null;
            var length = 0;
            while (Marshal.ReadByte(pointer, length) != 0) length++;
            var bytes = new byte[length];
            Marshal.Copy(pointer, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }

        public static IntPtr StringToCoTaskMemUTF8(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            var pointer = Marshal.AllocCoTaskMem(bytes.Length + 1);
            Marshal.Copy(bytes, 0, pointer, bytes.Length);
            Marshal.WriteByte(pointer, bytes.Length, 0);
            return pointer;
        }
    }
}
