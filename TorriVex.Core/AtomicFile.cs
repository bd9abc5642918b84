/*
 * Writes files through a temporary copy and reads JSON with a backup fallback. Write puts the
 * bytes in a uniquely named temp file, flushes it to disk, then swaps it into place, keeping the
 * earlier file as .bak. Read falls back to that .bak when the main file does not parse.
 */
using System;
using System.IO;
using System.Text.Json;

namespace TorriVex.Core;

public static class AtomicFile
{
    public static void Write(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(true);
            }
            // Replace keeps the old contents as .bak, and finally deletes the temp file if the
            // swap did not consume it.
            if (File.Exists(path)) File.Replace(temporary, path, path + ".bak", true);
            else File.Move(temporary, path);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    public static void Json<T>(string path, T value) => Write(path, JsonSerializer.SerializeToUtf8Bytes(value, new JsonSerializerOptions { WriteIndented = true }));
    public static T Read<T>(string path, T fallback)
    {
        if (!File.Exists(path)) return fallback;
        // A missing file or a JSON null both yield fallback.
        try { return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path)) ?? fallback; }
        catch (JsonException)
        {
            if (File.Exists(path + ".bak")) return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path + ".bak")) ?? fallback;
            throw new InvalidDataException("El archivo " + Path.GetFileName(path) + " está dañado. Conserva el original para recuperarlo.");
        }
    }
}
