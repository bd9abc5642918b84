using System.Security.Cryptography;
namespace TorriVex.Core;
public sealed class Library
{

    public string Root { get; }
    public List<GameEntry> Games { get; }

    /// <summary>
    /// Creates each data subfolder under the root (existing ones are left as they are) before
    /// reading the game list from library.json.
    /// </summary>
    public Library(string root)
    {
        Root = root;
        foreach (var e in new[] { "roms", "saves", "states", "cheats", "system", "screenshots" })
            Directory.CreateDirectory(Path.Combine(root, e));
        Games = AtomicFile.Read(Path.Combine(root, "library.json"), new List<GameEntry>());
    }

    public GameEntry Import(string path)
    {
        if (!string.Equals(Path.GetExtension(path), ".gba", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Selecciona un archivo de Game Boy Advance (.gba). Extrae los ZIP antes de importarlos.");

        var info = new FileInfo(path);
        // The 192-byte minimum keeps the header reads below in range: the code at 0xAC (172) ends
        // at byte 176, and the revision at 0xBC is byte 188.
        if (info.Length < 192 || info.Length > 32 * 1024 * 1024)
            throw new InvalidDataException("El tamaño del archivo no corresponde a una ROM de GBA (192 bytes a 32 MiB).");

        var data = File.ReadAllBytes(path);
        // The id is the lowercase hex SHA-256 of the ROM bytes, so importing identical content
        // again, even under another file name, returns the stored entry and writes nothing.
        var id = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        var existing = Games.FirstOrDefault(g => g.Id == id);
        if (existing != null) return existing;

        var rom = Path.Combine(Root, "roms", id + ".gba");
        AtomicFile.Write(rom, data);

        var code = System.Text.Encoding.ASCII.GetString(data, 0xAC, 4);
        var entry = new GameEntry { Id = id, Name = Path.GetFileNameWithoutExtension(path), File = rom, Code = code, Revision = data[0xBC] };
        Games.Add(entry);
        Save();
        return entry;
    }

    public void Save() => AtomicFile.Json(Path.Combine(Root, "library.json"), Games);
    public string SavePath(GameEntry game) => Path.Combine(Root, "saves", game.Id + ".sav");
    /// <summary>
    /// Each slot gets its own file; for example, slot 2 gives "&lt;id&gt;.2.torrivex" in the states
    /// folder.
    /// </summary>
    public string StatePath(GameEntry game, int slot) => Path.Combine(Root, "states", game.Id + $".{slot}.torrivex");
}

public sealed class AppSettings
{
    public string Filter { get; set; } = "Píxel nítido";
    public int Speed { get; set; } = 2;
    public bool AutoCheats { get; set; } = true;
    public bool Muted { get; set; }
    /// <summary>
    /// Values are single-bit masks; for example, A maps to 1 &lt;&lt; 12 = 4096.
    /// </summary>
    public Dictionary<string, int> Xbox { get; set; } = new() { ["A"] = 1 << 12, ["B"] = 1 << 13, ["L"] = 1 << 8, ["R"] = 1 << 9, ["Start"] = 1 << 4, ["Select"] = 1 << 5 };
}
