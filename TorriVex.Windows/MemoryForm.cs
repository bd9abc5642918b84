/*
 * Two emulator tool windows. MemoryForm runs a MemorySearch over emulator memory: the first search
 * must be an "Igual a" match, and later searches narrow those hits. Reads, writes and freezes all
 * use the address box and the selected width, and the first write or freeze saves a state to slot
 * 5. ControlsForm maps six GBA buttons to gamepad bit masks and stores the map in settings through
 * the save callback only if every mask is distinct. Its timer shows the polled pad state while the
 * window is open.
 */
using TorriVex.Core;

namespace TorriVex.Windows;

sealed class MemoryForm : Form
{
    readonly Emulator emulator;
    readonly ComboBox width = Theme.Combo(100);
    readonly ComboBox comparison = Theme.Combo(165);
    readonly TextBox target = Theme.Input("Valor decimal o 0xHEX");
    readonly TextBox address = Theme.Input("02000000");
    readonly TextBox value = Theme.Input("Nuevo valor");
    readonly Label message = Theme.Label("Busca un valor conocido y reduce los resultados después de que cambie en el juego.", 9, Theme.Muted);
    readonly ListView results = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, BackColor = Theme.Panel, ForeColor = Theme.Text, BorderStyle = BorderStyle.None, HideSelection = false };
    /// <summary>
    /// A fresh MemorySearch is assigned rather than reset, and every place that does this also sets
    /// first back to true and clears the list.
    /// </summary>
    MemorySearch scanner = new();
    /// <summary>
    /// first stays true until a search returns without throwing. backup makes slot 5 keep the state
    /// from before the first write or freeze in this window's lifetime.
    /// </summary>
    bool first = true, backup;

    public MemoryForm(Emulator emulator)
    {
        this.emulator = emulator;
        Theme.Style(this);
        Text = "Laboratorio de memoria · " + emulator.Game.Name;
        ClientSize = new(870, 650);
        MinimumSize = new(800, 600);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(22), RowCount = 6 };
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.RowStyles.Add(new(SizeType.Percent, 100));
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.RowStyles.Add(new(SizeType.Absolute, 65));
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.Controls.Add(Theme.Label("MEMORIA  /  EWRAM + IWRAM\nLos parámetros dependen del juego. No todos se almacenan como números simples.", 11, Theme.Accent), 0, 0);
        var search = Theme.Row();
        // Hits from an earlier search were taken at another width, so changing the width throws
        // them away.
        width.Items.AddRange(new object[] { "8 bits", "16 bits", "32 bits" }); width.SelectedIndex = 1; width.SelectedIndexChanged += (_, _) => { scanner = new(); first = true; results.Items.Clear(); };
        comparison.Items.AddRange(new object[] { "Igual a", "Cambió", "No cambió", "Aumentó", "Disminuyó" }); comparison.SelectedIndex = 0; target.Width = 155; target.Text = "100";
        search.Controls.AddRange(new Control[] { width, comparison, target, Theme.Button("Buscar / reducir", (_, _) => Search()), Theme.Button("Nueva búsqueda", (_, _) => { scanner = new(); first = true; results.Items.Clear(); message.Text = "Búsqueda reiniciada."; }, false) });
        root.Controls.Add(search, 0, 1);
        results.Columns.Add("Dirección GBA", 200); results.Columns.Add("Decimal", 170); results.Columns.Add("Hexadecimal", 170);
        // Rows show the address as 8 hex digits, which Address() parses back, so picking a row
        // targets that address.
        results.SelectedIndexChanged += (_, _) => { if (results.SelectedItems.Count > 0) address.Text = results.SelectedItems[0].Text; };
        root.Controls.Add(results, 0, 2);
        var edit = Theme.Row(); address.Width = 125; address.Text = "02000002"; value.Width = 145; value.Text = "31";
        edit.Controls.Add(address); edit.Controls.Add(value);
        edit.Controls.Add(Theme.Button("Leer", (_, _) => Act(() => { var current = emulator.ReadMemory(Address(), WidthBytes); value.Text = current.ToString(); message.Text = $"Valor: {current} / 0x{current:X}"; }), false));
        edit.Controls.Add(Theme.Button("Escribir", (_, _) => Act(() => { Backup(); emulator.WriteMemory(Address(), WidthBytes, Number(value.Text)); message.Text = "Valor escrito. Estado anterior en ranura 5."; })));
        edit.Controls.Add(Theme.Button("Congelar valor", (_, _) => Act(() => { Backup(); emulator.Freeze(Address(), WidthBytes, Number(value.Text)); message.Text = $"{emulator.Frozen.Count} valores congelados. Se aplican antes de cada fotograma."; }), false));
        root.Controls.Add(edit, 0, 3);
        message.Dock = DockStyle.Fill; message.AutoSize = false; message.Padding = new(0, 8, 0, 0); root.Controls.Add(message, 0, 4);
        var bottom = Theme.Row();
        bottom.Controls.Add(Theme.Button("Avanzar 1 fotograma", (_, _) => { emulator.Step(); message.Text = "Un fotograma ejecutado. Puedes volver a leer o reducir la búsqueda."; }, false));
        // The label is updated by a separate Click handler that reads Paused after the click.
        var run = Theme.Button("Reanudar juego", (_, _) => emulator.Paused = !emulator.Paused, false);
        run.Click += (_, _) => run.Text = emulator.Paused ? "Reanudar juego" : "Pausar juego";
        bottom.Controls.Add(run);
        bottom.Controls.Add(Theme.Button("Quitar congelados", (_, _) => { emulator.ClearFrozen(); message.Text = "Valores liberados."; }, false));
        bottom.Controls.Add(Theme.Button("Cerrar", (_, _) => Close(), false));
        root.Controls.Add(bottom, 0, 5);
        Controls.Add(root);
        // Closing the window leaves the emulator paused.
        FormClosing += (_, _) => emulator.Paused = true;
    }

    /// <summary>
    /// Maps selector indexes 0, 1 and 2 to 1, 2 and 4 bytes.
    /// </summary>
    int WidthBytes => 1 << width.SelectedIndex;
    /// <summary>
    /// Always parsed as hex, with any "0x" removed: "02000002" and "0x02000002" both give
    /// 0x02000002. Bad text throws, and Act reports it.
    /// </summary>
    uint Address() => uint.Parse(address.Text.Replace("0x", "", StringComparison.OrdinalIgnoreCase), System.Globalization.NumberStyles.HexNumber);
    /// <summary>
    /// Only a leading "0x" switches to hex: "0x1F" and "31" both give 31. Negative or out-of-range
    /// text throws.
    /// </summary>
    static uint Number(string text) => text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? uint.Parse(text[2..], System.Globalization.NumberStyles.HexNumber) : uint.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Every button action runs through this, so parse or emulator errors show up in the message
    /// label and do not escape the handler.
    /// </summary>
    void Act(Action action) { try { action(); } catch (Exception exception) { message.Text = exception.Message; } }
    /// <summary>
    /// Only the first call saves, so later edits never overwrite the backup in slot 5.
    /// </summary>
    void Backup() { if (backup) return; emulator.SaveState(5); backup = true; }
    void Search() => Act(() =>
    {
        // Relative comparisons need an earlier snapshot, which only a first "Igual a" search
        // creates.
        if (first && comparison.Text != "Igual a") throw new InvalidOperationException("Empieza con «Igual a» para crear la primera búsqueda.");
        // The target is parsed only for "Igual a", and the other comparisons pass 0. first tells
        // the scanner to start a new candidate set.
        var hits = scanner.Search(emulator, WidthBytes, comparison.Text, comparison.Text == "Igual a" ? Number(target.Text) : 0, first);
        first = false;
        results.BeginUpdate(); results.Items.Clear();
        foreach (var hit in hits) results.Items.Add(new ListViewItem([hit.Address.ToString("X8"), hit.Value.ToString(), "0x" + hit.Value.ToString("X")]));
        results.EndUpdate();
        // scanner.Count is the total hit count, which can be larger than the number of listed
        // hits.
        message.Text = $"{scanner.Count:N0} coincidencias. Se muestran hasta 500. Modifica el valor en el juego y reduce la búsqueda.";
    });
}

sealed class ControlsForm : Form
{
    /// <summary>
    /// Each entry pairs a display name with one pad bit mask. Combo items are added in this order,
    /// so a combo's SelectedIndex indexes this array.
    /// </summary>
    static readonly (string Name, int Bit)[] buttons =
    [
        ("A", 1 << 12), ("B", 1 << 13), ("X", 1 << 14), ("Y", 1 << 15), ("LB", 1 << 8), ("RB", 1 << 9), ("Menu / Start", 1 << 4), ("View / Select", 1 << 5), ("Stick izquierdo", 1 << 6), ("Stick derecho", 1 << 7)];
    /// <summary>
    /// Ticks every 100 ms on the UI thread, so the tick handler can set the label directly.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new() { Interval = 100 };

    public ControlsForm(AppSettings settings, XboxInput xbox, Action save)
    {
        Theme.Style(this);
        Text = "Control Xbox";
        ClientSize = new(620, 610);
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new(24), FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        panel.Controls.Add(Theme.Label("Hecho para jugar con mando.", 23, bold: true));
        panel.Controls.Add(Theme.Label("Cruceta o stick izquierdo: mover · RT: acelerar\nLB + RB + X: guardar · LB + RB + Y: cargar", 10, Theme.Muted));
        Label state = Theme.Label("Buscando control…", 11, Theme.Accent);
        panel.Controls.Add(state);
        Dictionary<string, ComboBox> choices = [];
        string[] gba = ["A", "B", "L", "R", "Start", "Select"];
        foreach (string name in gba)
        {
            var row = Theme.Row();
            row.Width = 540;
            var label = Theme.Label("GBA " + name, 11); label.AutoSize = false; label.Width = 160; row.Controls.Add(label);
            var combo = Theme.Combo(260);
            combo.Items.AddRange([.. buttons.Select(b => b.Name)]);
            // A missing setting gives 0, and an unmatched mask makes FindIndex return -1. Both
            // fall back to index 0 ("A"). A stored 1 << 13 (8192) selects index 1, "B".
            combo.SelectedIndex = Math.Max(0, Array.FindIndex(buttons, b => b.Bit == settings.Xbox.GetValueOrDefault(name)));
            choices[name] = combo; row.Controls.Add(combo); panel.Controls.Add(row);
        }
        panel.Controls.Add(Theme.Label("Teclado: flechas, Z / X, A / S, Enter y Shift.\nF5: guardar · F8: cargar · F11: pantalla · Espacio: pausa", 10, Theme.Muted));
        panel.Controls.Add(Theme.Button("Guardar controles", (_, _) =>
        {
            // Builds the GBA name → mask map from the current selections.
            Dictionary<string, int> choice = choices.ToDictionary(p => p.Key, p => buttons[p.Value.SelectedIndex].Bit);
            // If A and B both pick 1 << 12, Distinct gives 5 values for 6 keys, and the save is
            // refused.
            if (choice.Values.Distinct().Count() != choice.Count) { MessageBox.Show(this, "Asigna un botón distinto a cada función de GBA.", "Botones repetidos"); return; }
            // The whole map is replaced, then save runs before the window closes.
            settings.Xbox = choice; save(); Close();
        }));
        Controls.Add(panel);
        timer.Tick += (_, _) =>
        {
            // Polled on each tick. Buttons is shown as 4 hex digits so the pressed bits can be
            // matched to the masks above.
            var padState = xbox.Poll();
            state.Text = padState.Connected ? $"● Xbox conectado · Botones 0x{padState.Buttons:X4} · RT {padState.RightTrigger}" : "○ Conecta el control Xbox por USB o su conexión inalámbrica de Windows.";
        };
        // The timer is disposed on close so it stops polling after the window is gone.
        timer.Start(); FormClosed += (_, _) => timer.Dispose();
    }
}
