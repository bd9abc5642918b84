/*
 * Lists, downloads, caches and parses Game Boy Advance cheat catalogs from the libretro-database
 * repository on GitHub. The shared Sources list is first loaded from the cached index in
 * root/cheats, or from the bundled folder when no cached index exists. RefreshAsync replaces it
 * with a fresh listing at most once a week. Find and SearchName pick a CheatSource, and LoadAsync
 * turns its .cht file into Cheat objects through Parse and NormalizeCode. LoadAsync reads the
 * cached copy first, then the bundled one, and downloads only as a last resort.
 */
using System.Net.Http.Json;
using System.Text.RegularExpressions;

namespace TorriVex.Core;

/// <summary>
/// One cheat parsed from a catalog; Parse never sets Enabled, so it starts false, and ToString
/// returns the description for list display.
/// </summary>
public sealed class Cheat
{
    public string Description { get; set; } = "";
    public string Code { get; set; } = "";
    public bool Enabled { get; set; }
    public override string ToString() => Description;
}

public sealed record CheatSource(string Name)
{
    /// <summary>
    /// The name is escaped so that spaces and other characters in catalog file names form a valid
    /// URL path segment.
    /// </summary>
    public string Url => CheatCatalog.Server("https://raw.githubusercontent.com/libretro/libretro-database/master/cht/Nintendo%20-%20Game%20Boy%20Advance/" + Uri.EscapeDataString(Name));
    public override string ToString() => Path.GetFileNameWithoutExtension(Name);
}

public sealed class CheatCatalog
{
    /// <summary>
    /// One shared client serves the index listing and the file downloads, and each request gets the
    /// same 20-second timeout.
    /// </summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly string cache, bundled;
    public List<CheatSource> Sources { get; private set; } = [];

    public CheatCatalog(string root, string bundledPath)
    {
        cache = Path.Combine(root, "cheats");
        bundled = bundledPath;
        Directory.CreateDirectory(cache);
        var index = Path.Combine(cache, "index.json");
        if (!File.Exists(index)) index = Path.Combine(bundled, "index.json");
        // An empty list is passed as the default value to read with.
        Sources = AtomicFile.Read(index, new List<CheatSource>());
    }

    public async Task RefreshAsync()
    {
        var index = Path.Combine(cache, "index.json");
        // Only the cached index counts toward the 7-day window, so while only the bundled index
        // exists every call goes to the network.
        if (File.Exists(index) && DateTime.UtcNow - File.GetLastWriteTimeUtc(index) < TimeSpan.FromDays(7)) return;
        // GitHub's contents API lists the folder, and the User-Agent header is needed because that
        // API turns away requests without one.
        using var request = new HttpRequestMessage(HttpMethod.Get, Server("https://api.github.com/repos/libretro/libretro-database/contents/cht/Nintendo%20-%20Game%20Boy%20Advance"));
        request.Headers.UserAgent.ParseAdd("TorriVex/0.1");
        using var response = await http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var entries = await response.Content.ReadFromJsonAsync<List<GitEntry>>() ?? [];
        var sources = entries.Where(e => e.type == "file" && e.name.EndsWith(".cht", StringComparison.OrdinalIgnoreCase)).Select(e => new CheatSource(e.name)).OrderBy(s => s.Name).ToList();
        // An empty listing throws before assignment, so the current Sources and the cached index
        // are left unchanged.
        if (sources.Count == 0) throw new InvalidDataException("La fuente no devolvió catálogos de trucos.");
        Sources = sources;
        AtomicFile.Json(index, Sources);
    }

    public async Task<List<Cheat>> LoadAsync(CheatSource source)
    {
        // A name holding directory parts is rejected so that both combined paths stay inside their
        // folders; this ".cht" check is case-sensitive, unlike the filter in RefreshAsync.
        if (Path.GetFileName(source.Name) != source.Name || !source.Name.EndsWith(".cht")) throw new InvalidDataException("El nombre del catálogo no es válido.");
        var local = Path.Combine(cache, source.Name);
        var built = Path.Combine(bundled, source.Name);
        string text;
        if (File.Exists(local)) text = await File.ReadAllTextAsync(local);
        else if (File.Exists(built)) text = await File.ReadAllTextAsync(built);
        else
        {
            text = await http.GetStringAsync(source.Url);
            // The limit of 2,000,000 characters is checked only after the whole body has been
            // received.
            if (text.Length > 2_000_000) throw new InvalidDataException("El catálogo excede el tamaño permitido.");
            // Parsing before the write means a text that makes Parse throw is never cached.
            Parse(text);
            AtomicFile.Write(local, System.Text.Encoding.UTF8.GetBytes(text));
        }
        return Parse(text);
    }

    /// <summary>
    /// Groups lines of the form cheatN_key = value by N; for example, cheat0_desc = "Infinite HP"
    /// sets entries[0]["desc"] to Infinite HP, with the outer quotes trimmed and \" unescaped. A
    /// repeated key overwrites the earlier value, and cheats come out in ascending N.
    /// </summary>
    public static List<Cheat> Parse(string text)
    {
        var entries = new Dictionary<int, Dictionary<string, string>>();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            var m = Regex.Match(line, "^cheat(\\d+)_(\\w+)\\s*=\\s*(.*)$");
            if (!m.Success) continue;
            // A digit run too long for an int makes int.Parse throw OverflowException, which is
            // not caught here.
            var index = int.Parse(m.Groups[1].Value);
            if (!entries.TryGetValue(index, out var entry)) entries[index] = entry = [];
            entry[m.Groups[2].Value] = m.Groups[3].Value.Trim().Trim('"').Replace("\\\"", "\"");
        }
        var result = new List<Cheat>();
        foreach (var (index, entry) in entries.OrderBy(p => p.Key))
        {
            if (!entry.TryGetValue("code", out var code) || string.IsNullOrWhiteSpace(code)) continue;
            // Entries whose handler is present and not "0" are skipped.
            if (entry.TryGetValue("handler", out var handler) && handler != "0") continue;
            // Codes that NormalizeCode rejects drop only that cheat; a cheat without desc gets
            // "Truco N".
            try { result.Add(new Cheat { Description = entry.GetValueOrDefault("desc", "Truco " + index), Code = NormalizeCode(code) }); }
            catch (InvalidDataException) { }
        }
        return result;
    }

    /// <summary>
    /// Splits on runs of + or whitespace and requires address/value pairs, 8 hex digits followed by
    /// 4 or 8, at most 4096 parts. For example, "0200abcd 1234+03001000 00000063" becomes "0200ABCD
    /// 1234+03001000 00000063". An empty string splits into one empty part, which is odd, so it
    /// throws.
    /// </summary>
    public static string NormalizeCode(string code)
    {
        var parts = Regex.Split(code.Trim(), "[+\\s]+", RegexOptions.CultureInvariant);
        if (parts.Length == 0 || parts.Length % 2 != 0 || parts.Length > 4096) throw new InvalidDataException("Usa pares de códigos: 8 dígitos hexadecimales + 4 u 8 dígitos.");
        var normal = new List<string>();
        for (int i = 0; i < parts.Length; i += 2)
        {
            if (!Regex.IsMatch(parts[i], "^[0-9a-fA-F]{8}$") || !Regex.IsMatch(parts[i + 1], "^([0-9a-fA-F]{4}|[0-9a-fA-F]{8})$"))
                throw new InvalidDataException("Formato no compatible. Se admiten códigos GBA CodeBreaker, GameShark y Action Replay en pares de 8+4 u 8+8 dígitos.");
            normal.Add(parts[i].ToUpperInvariant() + " " + parts[i + 1].ToUpperInvariant());
        }
        return string.Join("+", normal);
    }

    public string SearchName(GameEntry game)
    {
        // Math.Min guards game codes shorter than three characters.
        var known = game.Code[..Math.Min(3, game.Code.Length)] switch { "BPE" => "Pokemon - Emerald", "BPR" => "Pokemon - FireRed", "BPG" => "Pokemon - Leaf", "AXV" => "Pokemon - Ruby", "AXP" => "Pokemon - Sapphire", _ => null };
        // Strips parenthesized and bracketed tags, so "Metroid Fusion (USA) [!]" becomes "Metroid
        // Fusion".
        return known ?? Regex.Replace(game.Name, "\\s*\\([^)]*\\)|\\s*\\[[^\\]]*\\]", "").Trim();
    }

    /// <summary>
    /// Matching ignores case plus é and á, and results are capped at 300; an empty query matches
    /// every source.
    /// </summary>
    public CheatSource[] Find(string query) => Sources.Where(s => Fold(s.Name).Contains(Fold(query))).Take(300).ToArray();
    // TORRIVEX_CHEATS_SERVER, when set, takes the place of the scheme and host of the catalog's addresses.
    internal static string Server(string url) => Environment.GetEnvironmentVariable("TORRIVEX_CHEATS_SERVER") is { Length: > 0 } server ? server.TrimEnd('/') + url.Substring(url.IndexOf('/', 8)) : url;
    private static string Fold(string text) => text.ToLowerInvariant().Replace("é", "e").Replace("á", "a");
    /// <summary>
    /// Only name and type are read from each listing entry.
    /// </summary>
    private sealed class GitEntry { public string name { get; set; } = ""; public string type { get; set; } = ""; }
}
