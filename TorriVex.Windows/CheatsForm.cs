/*
 * The game's cheat list, the cheat catalog and own codes. Nothing reaches the emulator until
 * «Aplicar», which also keeps the list for this game in the library's cheats folder; a window
 * opened while the emulator has no cheats starts from that file.
 */
using TorriVex.Core;

namespace TorriVex.Windows;

/// <summary>
/// The list box items are the Cheat objects themselves. Ticking a box changes only the box;
/// Cheat.Enabled is updated from the ticks in Apply.
/// </summary>
sealed class CheatsForm : Form
{
    readonly Emulator emulator;
    readonly CheatCatalog catalog;
    readonly string path;
    readonly CheckedListBox cheats = new() { Dock = DockStyle.Fill, BackColor = Theme.Panel, ForeColor = Theme.Text, BorderStyle = BorderStyle.None, CheckOnClick = true };
    readonly ListBox sources = new() { Dock = DockStyle.Fill, BackColor = Theme.Panel, ForeColor = Theme.Text, BorderStyle = BorderStyle.None };
    readonly TextBox search = Theme.Input("Buscar en el catálogo");
    readonly TextBox description = Theme.Input("Descripción");
    readonly TextBox code = Theme.Input("Código: 8 dígitos + 4 u 8");
    readonly Label message = Theme.Label("Marca los trucos que quieras usar y pulsa «Aplicar».", 9, Theme.Muted);

    public CheatsForm(Emulator emulator, Library library, CheatCatalog catalog, AppSettings settings, Action save)
    {
        this.emulator = emulator;
        this.catalog = catalog;
        // A game must be loaded before this form is built, because the file name comes from
        // emulator.Game.Id.
        path = Path.Combine(library.Root, "cheats", emulator.Game!.Id + ".json");
        Theme.Style(this);
        Text = "Trucos · " + emulator.Game.Name;
        ClientSize = new(870, 700);
        MinimumSize = new(800, 620);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(22), RowCount = 7 };
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.RowStyles.Add(new(SizeType.Percent, 55));
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.RowStyles.Add(new(SizeType.Percent, 45));
        root.RowStyles.Add(new(SizeType.Absolute, 45));
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.Controls.Add(Theme.Label("TRUCOS  /  CODEBREAKER, GAMESHARK Y ACTION REPLAY", 11, Theme.Accent), 0, 0);
        root.Controls.Add(cheats, 0, 1);
        var own = Theme.Row(); description.Width = 230; code.Width = 250;
        own.Controls.AddRange(new Control[] { Theme.Label("Tu código:", 10, Theme.Muted), description, code, Theme.Button("Añadir código", (_, _) => Act(() =>
        {
            // NormalizeCode throws InvalidDataException for a malformed code. That happens before
            // anything is added, so Act shows the error and the typed text stays in the boxes.
            var normal = CheatCatalog.NormalizeCode(code.Text);
            // A blank description falls back to the normalized code. Items.Add returns the new
            // index, which is then used to tick the entry.
            cheats.SetItemChecked(cheats.Items.Add(new Cheat { Description = description.Text.Trim() is { Length: > 0 } text ? text : normal, Code = normal, Enabled = true }), true);
            code.Text = ""; description.Text = ""; message.Text = "Código añadido. Pulsa «Aplicar» para usarlo.";
        })) });
        root.Controls.Add(own, 0, 2);
        // Every keystroke reruns catalog.Find and rebuilds the catalog list.
        var find = Theme.Row(); search.Width = 300; search.TextChanged += (_, _) => ShowSources();
        find.Controls.AddRange(new Control[] { search, Theme.Button("Actualizar catálogo", (_, _) => ActAsync(async () =>
        {
            message.Text = "Actualizando el catálogo…";
            await catalog.RefreshAsync();
            ShowSources(); message.Text = $"Catálogo con {catalog.Sources.Count} juegos.";
        })), Theme.Button("Cargar trucos", (_, _) => ActAsync(async () =>
        {
            // Throwing is how a missing selection is reported; ActAsync turns the exception into
            // the message line.
            if (sources.SelectedItem is not CheatSource source) throw new InvalidOperationException("Elige un juego del catálogo.");
            var loaded = await catalog.LoadAsync(source);
            // Catalog cheats are appended unticked, and duplicates are not filtered out. They take
            // effect only once ticked and applied.
            foreach (var cheat in loaded) cheats.Items.Add(cheat, false);
            message.Text = $"{loaded.Count} trucos de {source} añadidos sin activar.";
        }), false) });
        root.Controls.Add(find, 0, 3);
        root.Controls.Add(sources, 0, 4);
        message.Dock = DockStyle.Fill; message.AutoSize = false; message.Padding = new(0, 8, 0, 0); root.Controls.Add(message, 0, 5);
        var bottom = Theme.Row();
        var auto = new CheckBox { Text = "Buscar trucos al abrir un juego", Checked = settings.AutoCheats, AutoSize = true, ForeColor = Theme.Text, Margin = new(0, 10, 16, 0) };
        // This setting is saved immediately, independently of «Aplicar».
        auto.CheckedChanged += (_, _) => Act(() => { settings.AutoCheats = auto.Checked; save(); });
        bottom.Controls.Add(auto);
        bottom.Controls.Add(Theme.Button("Aplicar", (_, _) => Act(Apply), true));
        bottom.Controls.Add(Theme.Button("Cerrar", (_, _) => Close(), false));
        root.Controls.Add(bottom, 0, 6);
        Controls.Add(root);
        Act(() =>
        {
            var current = emulator.CurrentCheats;
            // Cheats already set in the emulator take precedence; the saved file is read only when
            // there are none. An empty list is passed as the default value.
            if (current.Count == 0) current = AtomicFile.Read(path, new List<Cheat>());
            foreach (var cheat in current) cheats.Items.Add(cheat, cheat.Enabled);
        });
        // Assigning the text raises TextChanged, which fills the catalog list through ShowSources.
        search.Text = catalog.SearchName(emulator.Game);
    }

    void ShowSources()
    {
        // BeginUpdate and EndUpdate keep the list from redrawing once per added item.
        sources.BeginUpdate(); sources.Items.Clear();
        sources.Items.AddRange(catalog.Find(search.Text));
        sources.EndUpdate();
    }
    void Apply()
    {
        var list = cheats.Items.Cast<Cheat>().ToList();
        // Items and tick states share indices, so this copies each tick onto its Cheat.
        for (var i = 0; i < list.Count; i++) list[i].Enabled = cheats.GetItemChecked(i);
        // The emulator is given the list before it is saved. If ApplyCheats throws on a bad code,
        // Act reports it and the file is not written.
        emulator.ApplyCheats(list);
        AtomicFile.Json(path, list);
        message.Text = $"{list.Count(c => c.Enabled)} trucos activos. La lista se guardó para este juego.";
    }
    void Act(Action action) { try { action(); } catch (Exception exception) { message.Text = exception.Message; } }
    /// <summary>
    /// Await resumes on the Windows Forms thread, so the catch can update the label. Async void is
    /// only acceptable here because every exception is caught.
    /// </summary>
    async void ActAsync(Func<Task> action) { try { await action(); } catch (Exception exception) { message.Text = exception.Message; } }
}
