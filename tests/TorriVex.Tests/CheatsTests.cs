/*
 * Tests CheatCatalog. One test refreshes it from a Python stub server on a free local port and
 * then reuses the on-disk cache after the server is gone. The others cover parsing of .cht text,
 * normalization of codes, and searching and loading from a bundled index. The server test sets an
 * environment variable and clears it in finally.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using TorriVex.Core;

public class CheatsTests
{
    [Fact]
    public async Task Catalog_refreshes_and_loads_through_the_stand_in_server_then_from_its_cache()
    {
        // Climbs five folders up from the test output directory to reach the stubs folder.
        var script = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/cheat-server");
        // Port 0 makes the OS pick a free port. The listener is stopped so the stub can bind that
        // same port.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        using var server = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" {port}") { UseShellExecute = false })!;
        // Points the catalog at the stub; it must be set before any catalog refreshes.
        Environment.SetEnvironmentVariable("TORRIVEX_CHEATS_SERVER", "http://127.0.0.1:" + port);
        try
        {
            // Waits at most 100 × 50 ms = 5 s for the stub to accept connections.
            for (var i = 0; i < 100 && !Listening(port); i++) await Task.Delay(50);
            var root = Demo.NewLibrary().Root;
            var catalog = new CheatCatalog(root, Path.Combine(root, "bundled"));
            await catalog.RefreshAsync();
            // The name derived from this entry must match exactly one catalog source.
            var source = Assert.Single(catalog.Find(catalog.SearchName(new GameEntry { Name = "TorriVex - Demo", Code = "KZBE" })));
            var cheats = await catalog.LoadAsync(source);
            Assert.Equal(new[] { "Esquina roja", "Esquina verde", "Truco 4" }, cheats.Select(c => c.Description));
            server.Kill(); server.WaitForExit();
            // With the server killed, this refresh completes without throwing, and the next load
            // returns the same codes from the cache.
            await catalog.RefreshAsync();
            Assert.Equal(cheats.Select(c => c.Code), (await catalog.LoadAsync(source)).Select(c => c.Code));
            // A new catalog with no bundled folder still sees two sources, because the refresh
            // stored the list under root.
            Assert.Equal(2, new CheatCatalog(root, "").Sources.Count);
            // With no cache and no server, refreshing a fresh library throws.
            await Assert.ThrowsAnyAsync<HttpRequestException>(() => new CheatCatalog(Demo.NewLibrary().Root, "").RefreshAsync());
        }
        finally
        {
            Environment.SetEnvironmentVariable("TORRIVEX_CHEATS_SERVER", null);
            if (!server.HasExited) server.Kill();
        }
    }

    /// <summary>
    /// A successful connection means the stub is listening.
    /// </summary>
    static bool Listening(int port)
    {
        try { using var client = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }

    [Fact]
    public void Parse_skips_unusable_entries_and_reads_quotes_and_default_descriptions()
    {
        // Trace: cheat0 unescapes its quotes and normalizes "82003a12+270f" to "82003A12 270F".
        // Cheat1 has an empty code, cheat2 uses handler 1, cheat4's code is too short and cheat5
        // has no code, so all four are dropped. Cheat3 has no description and becomes "Truco 3".
        var cheats = CheatCatalog.Parse("cheats = 6\ncheat0_desc = \"Dinero \\\"máximo\\\" y vidas\"\ncheat0_code = \"82003a12+270f\"\r\ncheat1_desc = \"Sin código\"\ncheat1_code = \"\"\ncheat2_desc = \"Otro motor\"\ncheat2_code = \"82000002+7FFF\"\ncheat2_handler = 1\ncheat3_code = \"32003A10 0009\"\ncheat3_handler = 0\ncheat4_desc = \"Malo\"\ncheat4_code = \"1234\"\ncheat5_desc = \"Sin línea de código\"");
        Assert.Equal(new[] { ("Dinero \"máximo\" y vidas", "82003A12 270F"), ("Truco 3", "32003A10 0009") }, cheats.Select(c => (c.Description, c.Code)));
    }

    [Fact]
    public void NormalizeCode_takes_8_plus_4_or_8_digit_pairs_only()
    {
        // Spaces and "+" both separate groups. The output is upper case, with a space inside each
        // pair and "+" between pairs.
        Assert.Equal("82000002 001F+3200ABCD 12345678", CheatCatalog.NormalizeCode(" 82000002+001f 3200abcd  12345678 "));
        // Three groups leave an unpaired value, which gives "Usa pares". A non-hex digit or a
        // three-digit value is reported as an unsupported format.
        Assert.StartsWith("Usa pares", Assert.Throws<InvalidDataException>(() => CheatCatalog.NormalizeCode("82000002 001F 1234")).Message);
        Assert.StartsWith("Formato no compatible", Assert.Throws<InvalidDataException>(() => CheatCatalog.NormalizeCode("8200000G 001F")).Message);
        Assert.StartsWith("Formato no compatible", Assert.Throws<InvalidDataException>(() => CheatCatalog.NormalizeCode("82000002 01F")).Message);
    }

    [Fact]
    public async Task The_bundled_catalog_is_searched_by_name_and_loads_only_plain_cht_names()
    {
        var root = Demo.NewLibrary().Root;
        var bundled = Directory.CreateDirectory(Path.Combine(root, "bundled")).FullName;
        // The index lists three sources, but only the .cht file for "Otra Aventura" exists on
        // disk.
        AtomicFile.Json(Path.Combine(bundled, "index.json"), new[] { new CheatSource("Pokemon - Emerald Version (USA, Europe).cht"), new CheatSource("Pokémon Pinball (Europe).cht"), new CheatSource("Otra Aventura (Europe).cht") });
        File.WriteAllText(Path.Combine(bundled, "Otra Aventura (Europe).cht"), "cheat0_desc = \"Vidas\"\ncheat0_code = \"32003A10 0009\"");
        var catalog = new CheatCatalog(root, bundled);
        // "Esmeralda" appears nowhere in the index, so the result comes from the code BPEE.
        Assert.Equal("Pokemon - Emerald", catalog.SearchName(new GameEntry { Name = "Esmeralda", Code = "BPEE" }));
        // The region and "[!]" suffixes are removed from the game name.
        Assert.Equal("Otra Aventura", catalog.SearchName(new GameEntry { Name = "Otra Aventura (Europe) [!]", Code = "KOAE" }));
        // Matching ignores case and accents, so "POKÉMON" finds both Pokémon entries.
        Assert.Equal(2, catalog.Find("POKÉMON").Length);
        Assert.Equal("Otra Aventura (Europe)", Assert.Single(catalog.Find("otra aventura")).ToString());
        Assert.Equal("Vidas", Assert.Single(await catalog.LoadAsync(catalog.Find("otra")[0])).Description);
        // Names that climb out of the folder or do not end in .cht are refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => catalog.LoadAsync(new CheatSource("../Otra Aventura (Europe).cht")));
        await Assert.ThrowsAsync<InvalidDataException>(() => catalog.LoadAsync(new CheatSource("Otra Aventura (Europe).txt")));
    }
}
