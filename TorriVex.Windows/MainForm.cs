/*
 * Main window of a Windows front end for a GBA emulator: it lists imported games as cards, opens
 * one into an Emulator that runs while this form shows its frames, and forwards keyboard and Xbox
 * pad input to it. A 16 ms timer drives the UI side each tick: it polls the pad, applies the speed
 * rule, pushes the latest frame to the GameScreen, and refreshes the status bar. The emulator,
 * audio and play-time bookkeeping are set up in OpenGame and torn down in CloseGame. Library
 * changes and settings are written back to disk as they happen.
 */
using System.Diagnostics;
using TorriVex.Core;

namespace TorriVex.Windows;

sealed class MainForm : Form
{
    readonly Library library;
    readonly AppSettings settings;
    readonly string settingsPath;
    readonly CheatCatalog catalog;
    readonly XboxInput xbox;
    /// <summary>
    /// About 60 ticks per second, so tick counts in Tick convert to time: 20 ticks is about 320 ms
    /// and 30 ticks about 480 ms.
    /// </summary>
    readonly System.Windows.Forms.Timer timer = new() { Interval = 16 };
    readonly Panel pages = new() { Dock = DockStyle.Fill, Padding = new(28, 22, 28, 18) }, libraryPage = new() { Dock = DockStyle.Fill }, playPage = new() { Dock = DockStyle.Fill };
    readonly FlowLayoutPanel cards = new() { Dock = DockStyle.Fill, AutoScroll = true, Padding = new(0, 15, 0, 0) };
    readonly TextBox search = Theme.Input("Buscar en tu biblioteca…");
    readonly GameScreen screen = new();
    readonly Label status = Theme.Label("Listo para tu primera partida", 9, Theme.Muted), padLabel = Theme.Label("○  Xbox sin conectar", 10, Theme.Muted);
    readonly Label gameTitle = Theme.Label("Consola", 23, null, true);
    readonly Label libraryCount = Theme.Label("GAME BOY ADVANCE", 9, Theme.Accent, true);
    readonly ComboBox slots = Theme.Combo(125);
    readonly Button favoriteButton, pauseButton, speedButton;

    Emulator? emulator;
    WaveAudio? audio;
    /// <summary>
    /// Bitmask of held emulator keys built by OnKeyDown/OnKeyUp from Bit(). ReadInput reads it
    /// inside the emulator, so it is volatile to make UI-thread writes visible there. It is zeroed
    /// whenever focus or the game goes away, so no key stays stuck down.
    /// </summary>
    volatile int keyboard;
    /// <summary>
    /// runningBeforeDeactivate records whether the game was running when the window lost focus.
    /// Activated only resumes the game when this flag is set and the play view is showing.
    /// </summary>
    bool tabHeld, turbo, fullScreen, favoriteOnly, closing, runningBeforeDeactivate;
    FormBorderStyle oldBorder;
    Rectangle oldBounds;
    FormWindowState oldWindowState;
    DateTime sessionStarted;
    ushort lastPadButtons;
    long ticks;
    string currentView = "library";
    /// <summary>
    /// Text of the latest Notify call. notificationUntil protects it from the periodic status-line
    /// rewrite in Tick.
    /// </summary>
    string notification = "";
    DateTime notificationUntil;

    public MainForm(string root, bool demo)
    {
        timer.Tick += Tick;
        Theme.Style(this);
        Text = "TorriVex · Biblioteca";
        ClientSize = new(1280, 810);
        MinimumSize = new(1050, 700);
        KeyPreview = true;
        // Settings come from settings.json under the data root. A new AppSettings is the fallback
        // default passed to AtomicFile.Read.
        library = new(root); settingsPath = Path.Combine(root, "settings.json"); settings = AtomicFile.Read<AppSettings>(settingsPath, new());
        catalog = new(root, Path.Combine(AppContext.BaseDirectory, "cheats")); xbox = new(settings.Xbox);

        // Three rows: a 76 px header, the body taking the remaining height, and a 34 px status
        // bar.
        TableLayoutPanel shell = new() { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Margin = Padding.Empty };
        shell.RowStyles.Add(new(SizeType.Absolute, 76));
        shell.RowStyles.Add(new(SizeType.Percent, 100));
        shell.RowStyles.Add(new(SizeType.Absolute, 34));
        Controls.Add(shell);
        TableLayoutPanel header = new() { Dock = DockStyle.Fill, Padding = new(25, 15, 25, 5), ColumnCount = 2 };
        header.ColumnStyles.Add(new(SizeType.Percent, 100));
        header.ColumnStyles.Add(new(SizeType.Absolute, 245));
        header.Controls.Add(Theme.Label("◈   K O Z O B O Y   /   GBA", 19, null, true), 0, 0);
        padLabel.Anchor = AnchorStyles.Right; header.Controls.Add(padLabel, 1, 0);
        shell.Controls.Add(header, 0, 0);
        TableLayoutPanel body = new() { Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty };
        body.ColumnStyles.Add(new(SizeType.Absolute, 195)); body.ColumnStyles.Add(new(SizeType.Percent, 100));
        shell.Controls.Add(body, 0, 1);
        FlowLayoutPanel nav = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new(18, 25, 6, 12), BackColor = Theme.Panel };
        nav.Controls.Add(Theme.Label("TU ESPACIO DE JUEGO", 8, Theme.Muted, true));
        nav.Controls.Add(Theme.Button("▦  Biblioteca", (_, _) => ShowLibrary()));
        nav.Controls.Add(Theme.Button("▷  Consola", (_, _) => ShowPlay()));
        nav.Controls.Add(Theme.Button("✧  Trucos", (_, _) => OpenCheats()));
        nav.Controls.Add(Theme.Button("⌕  Memoria", (_, _) => OpenMemory()));
        nav.Controls.Add(Theme.Button("↔  Multijugador", (_, _) => Multiplayer()));
        nav.Controls.Add(new Label { Height = 30 }); nav.Controls.Add(Theme.Label("PREFERENCIAS", 8, Theme.Muted, true));
        nav.Controls.Add(Theme.Button("⚙  Control Xbox", (_, _) => OpenControls()));
        // On Unix the folder path is quoted and handed to xdg-open. Elsewhere the folder itself is
        // opened through the shell.
        nav.Controls.Add(Theme.Button("Carpeta de datos", (_, _) => Process.Start(Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo("xdg-open", "\"" + library.Root + "\"") : new ProcessStartInfo(library.Root) { UseShellExecute = true })));
        nav.Controls.Add(Theme.Button("Acerca de", (_, _) => About()));
        Label version = Theme.Label("PC · Versión 0.1\nMotor mGBA\n\nAndroid: siguiente etapa", 9, Theme.Muted);
        version.Margin = new(0, 32, 0, 0);
        nav.Controls.Add(version);
        body.Controls.Add(nav, 0, 0); body.Controls.Add(pages, 1, 0);
        status.Dock = DockStyle.Fill; status.Padding = new(22, 5, 0, 0); shell.Controls.Add(status, 0, 2);

        pages.Controls.Add(libraryPage); pages.Controls.Add(playPage);
        FlowLayoutPanel lib = new() { Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        lib.Controls.Add(libraryCount);
        lib.Controls.Add(Theme.Label("Tu colección, a tu manera.", 27, null, true));
        lib.Controls.Add(Theme.Label("Importa tus juegos. Retoma tu aventura. Juega con tu mando.", 11, Theme.Muted));
        FlowLayoutPanel libraryTools = Theme.Row();
        libraryTools.Controls.Add(Theme.Button("+  Importar juegos", (_, _) => ImportGames(), true));
        libraryTools.Controls.Add(Theme.Button("Probar demo", (_, _) => OpenDemo()));
        favoriteButton = Theme.Button("Todos los juegos", (_, _) => { favoriteOnly = !favoriteOnly; favoriteButton.Text = favoriteOnly ? "★  Solo favoritos" : "Todos los juegos"; RefreshLibrary(); });
        libraryTools.Controls.Add(favoriteButton);
        search.Width = 280; search.TextChanged += (_, _) => RefreshLibrary();
        libraryTools.Controls.Add(search);
        lib.Controls.Add(libraryTools);
        libraryPage.SizeChanged += (_, _) => libraryTools.MaximumSize = new(libraryPage.ClientSize.Width, 0);
        // WinForms docks the controls added last first, so the Top-docked header `lib` is laid out
        // before `cards` fills the space that remains. The play page relies on the same rule for
        // its controls.
        libraryPage.Controls.Add(cards);
        libraryPage.Controls.Add(lib);

        FlowLayoutPanel play = new() { Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        play.Controls.Add(Theme.Label("AHORA JUGANDO", 9, Theme.Accent, true));
        play.Controls.Add(gameTitle);
        FlowLayoutPanel tools = Theme.Row();
        pauseButton = Theme.Button("Ⅱ  Pausa", (_, _) => TogglePause()); pauseButton.Width = 115;
        tools.Controls.Add(pauseButton);
        // Items map to state slots 1–5 through SelectedIndex + 1. Slot 0 is left to the automatic
        // session that the "Última sesión" button loads.
        for (int i = 1; i <= 5; i++) slots.Items.Add("Ranura " + i); slots.SelectedIndex = 0;
        tools.Controls.Add(slots);
        var saveBtn = Theme.Button("Guardar · F5", (_, _) => SaveState()); saveBtn.Width = 135; tools.Controls.Add(saveBtn);
        var loadBtn = Theme.Button("Cargar · F8", (_, _) => LoadState()); loadBtn.Width = 135; tools.Controls.Add(loadBtn);
        speedButton = Theme.Button("▷▷  Acelerar", (_, _) => { turbo = !turbo; UpdateSpeed(); }); speedButton.Width = 135; tools.Controls.Add(speedButton);
        var fullButton = Theme.Button("Pantalla · F11", (_, _) => ToggleFullscreen()); fullButton.Width = 145; tools.Controls.Add(fullButton);
        play.Controls.Add(tools);
        playPage.SizeChanged += (_, _) => { tools.MaximumSize = new(playPage.ClientSize.Width, 0); gameTitle.MaximumSize = new(playPage.ClientSize.Width, 0); };
        FlowLayoutPanel bottom = Theme.Row(); bottom.Dock = DockStyle.Bottom;
        // If the saved filter name is not one of the three items, SelectedIndex stays -1 and the
        // first filter is chosen.
        ComboBox filters = Theme.Combo(170); filters.Items.AddRange(["Píxel nítido", "Suavizado", "Pantalla LCD"]); filters.SelectedItem = settings.Filter; if (filters.SelectedIndex < 0) filters.SelectedIndex = 0;
        screen.Filter = filters.Text;
        filters.SelectedIndexChanged += (_, _) => { screen.Filter = settings.Filter = filters.Text; SaveSettings(); screen.Invalidate(); };
        bottom.Controls.Add(filters);
        // Only 2× and 4× are offered. Any stored Speed other than 4 shows as 2×, and a change
        // writes back 2 or 4.
        ComboBox speedChoice = Theme.Combo(85); speedChoice.Items.AddRange(["2×", "4×"]); speedChoice.SelectedIndex = settings.Speed == 4 ? 1 : 0;
        speedChoice.SelectedIndexChanged += (_, _) => { settings.Speed = speedChoice.SelectedIndex == 1 ? 4 : 2; SaveSettings(); UpdateSpeed(); };
        bottom.Controls.Add(speedChoice);
        // The toggle handler is registered before the second Click handler, which relabels the
        // button. The label therefore reads the already flipped setting. Flushing drops any
        // buffered audio so the change is heard at once.
        Button mute = Theme.Button(settings.Muted ? "Audio: apagado" : "Audio: activo", (_, _) => { settings.Muted = !settings.Muted; if (audio is not null) audio.Muted = settings.Muted; audio?.Flush(); SaveSettings(); }); mute.Click += (_, _) => mute.Text = settings.Muted ? "Audio: apagado" : "Audio: activo"; mute.Width = 140;
        bottom.Controls.Add(mute);
        var captureButton = Theme.Button("Captura", (_, _) => TakeScreenshot()); captureButton.Width = 100; bottom.Controls.Add(captureButton);
        var importButton = Theme.Button("Importar .sav", (_, _) => ImportSave()); importButton.Width = 135; bottom.Controls.Add(importButton);
        var exportButton = Theme.Button("Exportar .sav", (_, _) => ExportSave()); exportButton.Width = 135; bottom.Controls.Add(exportButton);
        var recoverButton = Theme.Button("Última sesión", (_, _) => Guard(() => { if (RequireGame()) { emulator!.LoadState(0); Notify("Sesión automática recuperada."); } })); recoverButton.Width = 135; bottom.Controls.Add(recoverButton);
        Label keys = Theme.Label("Z / X: A / B    ·    Enter: Start    ·    Shift: Select    ·    A / S: L / R    ·    Tab / RT: acelerar", 9, Theme.Muted); bottom.Controls.Add(keys);
        playPage.Controls.Add(screen); playPage.Controls.Add(bottom); playPage.Controls.Add(play);

        KeyDown += OnKeyDown; KeyUp += OnKeyUp; FormClosing += OnClosing;
        // Losing focus clears all keys and Tab turbo, since key-up events may go to another
        // window. The game pauses, and the flag remembers whether it had been running.
        Deactivate += (_, _) => { keyboard = 0; tabHeld = false; if (emulator is not null) { runningBeforeDeactivate = !emulator.Paused; emulator.Paused = true; audio?.Flush(); } };
        Activated += (_, _) => { if (emulator is not null && runningBeforeDeactivate && currentView == "play") { emulator.Paused = false; runningBeforeDeactivate = false; } };
        // The 1 ms system timer resolution requested here is released by the matching
        // timeEndPeriod call in OnClosing. The demo opens on Shown so that the window exists
        // before a game starts.
        timer.Start(); WaveAudio.timeBeginPeriod(1); RefreshLibrary(); ShowLibrary(); if (demo) Shown += (_, _) => OpenDemo();
    }

    void SaveSettings() => AtomicFile.Json(settingsPath, settings);
    /// <summary>
    /// The message stays for 7 seconds. After that, Tick's next 30-tick refresh replaces it with
    /// the live emulator status.
    /// </summary>
    void Notify(string text) { notification = text; notificationUntil = DateTime.Now.AddSeconds(7); status.Text = text; }
    /// <summary>
    /// Runs a UI action and turns any exception into an information box, so a failed load or save
    /// does not escape the event handler.
    /// </summary>
    void Guard(Action action) { try { action(); } catch (Exception error) { MessageBox.Show(this, error.Message, "TorriVex", MessageBoxButtons.OK, MessageBoxIcon.Information); } }
    bool RequireGame() { if (emulator is not null) return true; Notify("Abre un juego de tu biblioteca primero."); return false; }
    /// <summary>
    /// Leaving the play view always pauses the game and flushes audio. The library is rebuilt so
    /// the card for the open game reads "Continuar".
    /// </summary>
    void ShowLibrary() { currentView = "library"; libraryPage.Visible = true; playPage.Visible = false; libraryPage.BringToFront(); if (emulator is not null) { emulator.Paused = true; audio?.Flush(); } RefreshLibrary(); }
    void ShowPlay() { currentView = "play"; playPage.Visible = true; libraryPage.Visible = false; playPage.BringToFront(); if (emulator is not null) emulator.Paused = false; screen.Focus(); }
    void RefreshLibrary()
    {
        cards.SuspendLayout();
        // Controls.Clear only detaches the old cards. Disposing them first releases their window
        // handles.
        foreach (Control old in cards.Controls.Cast<Control>().ToArray()) old.Dispose();
        cards.Controls.Clear();
        libraryCount.Text = $"GAME BOY ADVANCE   /   {library.Games.Count} JUEGOS";
        // An empty search box matches every name, because Contains("") is true. The order puts
        // favourites first, then the most recently played, then names alphabetically.
        var games = library.Games.Where(g => (!favoriteOnly || g.Favorite) && g.Name.Contains(search.Text, StringComparison.OrdinalIgnoreCase)).OrderByDescending(g => g.Favorite).ThenByDescending(g => g.LastPlayed).ThenBy(g => g.Name).ToArray();
        if (games.Length == 0)
        {
            var empty = new FlowLayoutPanel { Width = 750, Height = 380, BackColor = Theme.Panel, FlowDirection = FlowDirection.TopDown, Padding = new(28), WrapContents = false, Margin = new(0, 10, 0, 0) };
            empty.Controls.Add(Theme.Label("◈", 38, Theme.Accent, false));
            // The heading tells apart a library with no games at all from one where the favourites
            // or search filter hides every game.
            var emptyTitle = Theme.Label(library.Games.Count == 0 ? "Una biblioteca con espacio para tus aventuras." : "No hay juegos con ese filtro.", 18, null, true);
            emptyTitle.MaximumSize = new(680, 0);
            empty.Controls.Add(emptyTitle);
            empty.Controls.Add(Theme.Label("Añade archivos .gba con «Importar juegos».\nPuedes probar el emulador con nuestra demo incluida.", 11, Theme.Muted));
            empty.Controls.Add(Theme.Label("Tus juegos y partidas se conservan en este equipo.", 10, Theme.Muted));
            cards.Controls.Add(empty);
        }
        foreach (var game in games) AddGameCard(cards, game);
        cards.ResumeLayout();
    }
    void AddGameCard(FlowLayoutPanel parent, GameEntry game)
    {
        var card = new FlowLayoutPanel { Width = 265, Height = 228, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Theme.Panel, Padding = new(18), Margin = new(0, 0, 16, 16), TabStop = false };
        card.Controls.Add(Theme.Label("◈   G A M E   B O Y   A D V A N C E", 8, Theme.Accent, true));
        Label title = Theme.Label(game.Name, 14, null, true); title.AutoSize = false; title.Size = new(230, 62); card.Controls.Add(title);
        // Play time is shown in whole minutes by integer division; for example, 150 seconds shows
        // as "2 min".
        card.Controls.Add(Theme.Label($"{game.Code} · Rev. {game.Revision}   /   {game.PlaySeconds / 60} min", 9, Theme.Muted));
        FlowLayoutPanel row = Theme.Row(); row.Width = 230;
        Button play = Theme.Button(emulator?.Game?.Id == game.Id ? "Continuar" : "Jugar", (_, _) => Guard(() => OpenGame(game)), true); play.Width = 145; row.Controls.Add(play);
        // The flag is saved at once, and the grid is rebuilt so the card moves to its new place in
        // the sort order.
        Button fav = Theme.Button(game.Favorite ? "★" : "☆", (_, _) => { game.Favorite = !game.Favorite; library.Save(); RefreshLibrary(); }); fav.Width = 52; row.Controls.Add(fav);
        card.Controls.Add(row); parent.Controls.Add(card);
    }
    void ImportGames()
    {
        using var dialog = new OpenFileDialog { Filter = "Juegos GBA (*.gba)|*.gba", Multiselect = true, Title = "Importar a la biblioteca" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        int ok = 0; var failed = new List<string>();
        // A failure on one file is recorded and the loop carries on. The summary counts only the
        // successes, and the failures are listed together afterwards.
        foreach (var file in dialog.FileNames) { try { library.Import(file); ok++; } catch (Exception error) { failed.Add(Path.GetFileName(file) + ": " + error.Message); } }
        RefreshLibrary(); Notify($"{ok} juegos importados a la biblioteca.");
        if (failed.Count > 0) MessageBox.Show(this, string.Join("\n", failed), "Archivos no importados");
    }
    /// <summary>
    /// The demo ROM is regenerated and imported each time. Any other entry with the demo's code and
    /// name, but not the entry just returned, is removed, so repeated use leaves one demo card.
    /// </summary>
    void OpenDemo() => Guard(() => { string path = Path.Combine(library.Root, "TorriVex - Demo.gba"); AtomicFile.Write(path, DemoRom.Create()); var demo = library.Import(path); library.Games.RemoveAll(g => g.Code == "KZBE" && g.Name == "TorriVex - Demo" && g.Id != demo.Id); library.Save(); OpenGame(demo); });
    void OpenGame(GameEntry game)
    {
        // Reopening the game already loaded just returns to the play view with its state intact.
        if (emulator?.Game?.Id == game.Id) { ShowPlay(); return; }
        CloseGame();
        var loaded = new Emulator(library);
        // Errors are raised from inside the emulator, so they are marshalled to the UI thread with
        // BeginInvoke. They are dropped while closing or before the window handle exists, since
        // BeginInvoke needs that handle.
        loaded.Error += message => {
            if (closing || !IsHandleCreated) return;
            BeginInvoke(() => Notify(message));
        };
        // A load failure disposes the half-built emulator and rethrows to Guard. In that case
        // `emulator` stays null, because CloseGame has already run.
        try { loaded.Load(game); } catch { loaded.Dispose(); throw; }
        emulator = loaded;
        // Audio is optional. If the device cannot be created, the game runs silently and the
        // failure shows on the status line.
        try { audio = new WaveAudio(loaded.SampleRate) { Muted = settings.Muted }; loaded.AudioReady = audio.Push; } catch (Exception ex) { Notify("El juego puede continuar sin sonido: " + ex.Message); }
        // The emulator sees the union of keyboard bits and pad bits, so either device can press
        // any button.
        loaded.ReadInput = () => (ushort)(keyboard | xbox.Mask(xbox.Poll()));
        game.LastPlayed = DateTime.Now; sessionStarted = DateTime.Now; library.Save(); Text = game.Name + " · TorriVex"; gameTitle.Text = game.Name; turbo = false; screen.ResetFrame(); ShowPlay(); loaded.Start();
        // This summary is only shown when audio started; otherwise the no-sound notice set above
        // stays visible.
        if (audio is not null) Notify($"{loaded.Version} · {game.Code} Rev. {game.Revision} · guardado automático cada 10 s");
        if (settings.AutoCheats) _ = RefreshCheatsQuietly(game);
    }
    /// <summary>
    /// A fire-and-forget background update of the cheat catalogue. A cheat list is loaded only when
    /// exactly one source matches the game, and every failure is swallowed so play is never
    /// interrupted.
    /// </summary>
    async Task RefreshCheatsQuietly(GameEntry game) { try { await catalog.RefreshAsync(); var sources = catalog.Find(catalog.SearchName(game)); if (sources.Length == 1) await catalog.LoadAsync(sources[0]); } catch { } }

    void CloseGame()
    {
        if (emulator is null) return;
        // Elapsed wall-clock time since OpenGame, paused time included, is added to the game's
        // total before the emulator is disposed.
        if (emulator.Game is not null)
            emulator.Game.PlaySeconds += (long)(DateTime.Now - sessionStarted).TotalSeconds;
        emulator.Dispose(); emulator = null; audio?.Dispose(); audio = null; library.Save();
        keyboard = 0; tabHeld = false;
    }
    void TogglePause() { if (!RequireGame()) return; emulator!.Paused = !emulator.Paused; audio?.Flush(); screen.Focus(); }
    /// <summary>
    /// The battery save is written as well, so in-game saves reach disk along with the state slot.
    /// </summary>
    void SaveState() => Guard(() => { if (RequireGame()) { emulator!.SaveState(slots.SelectedIndex + 1); emulator.SaveBattery(); Notify("Estado guardado · " + slots.Text); screen.Focus(); } });
    void LoadState() => Guard(() => { if (RequireGame()) { emulator!.LoadState(slots.SelectedIndex + 1); audio?.Flush(); Notify("Estado recuperado · " + slots.Text); screen.Focus(); } });
    /// <summary>
    /// The game runs at the chosen 2× or 4× while the turbo toggle is on, Tab is held, or the pad's
    /// right trigger is above 100. Otherwise it runs at 1×. This is evaluated every tick so the
    /// hold-to-speed-up inputs react at once.
    /// </summary>
    void UpdateSpeed() { speedButton.Text = turbo ? $"▷▷  {settings.Speed}× activo" : "▷▷  Acelerar"; if (emulator is not null) emulator.Speed = turbo || tabHeld || xbox.Poll().RightTrigger > 100 ? settings.Speed : 1; }
    void Tick(object? sender, EventArgs args)
    {
        ticks++;
        PadState state = xbox.Poll();
        // The pad connection label is refreshed only every 20 ticks, about three times a second.
        if (ticks % 20 == 0) { padLabel.Text = state.Connected ? "●  Xbox conectado" : "○  Xbox sin conectar"; padLabel.ForeColor = state.Connected ? Theme.Accent : Theme.Muted; }
        if (emulator is not null)
        {
            UpdateSpeed();
            screen.IsPaused = emulator.Paused;
            screen.UpdateFrame(emulator.Frame);
            pauseButton.Text = emulator.Paused ? "▷  Seguir" : "Ⅱ  Pausa";
            // Both bits in 0x300 must be held as a modifier. The status line advertises this chord
            // as LB + RB with X to save and Y to load.
            bool buttonChord = (state.Buttons & 0x300) == 0x300;
            // Each action fires only on the tick its bit changes from clear in lastPadButtons to
            // set. Holding the chord therefore saves or loads once, and only while the play view
            // has focus.
            if (currentView == "play" && ContainsFocus && buttonChord) { if ((state.Buttons & 0x4000) != 0 && (lastPadButtons & 0x4000) == 0) SaveState(); if ((state.Buttons & 0x8000) != 0 && (lastPadButtons & 0x8000) == 0) LoadState(); }
            if (ticks % 30 == 0 && notificationUntil < DateTime.Now) status.Text = $"{emulator.Version}    ·    {emulator.Fps:F2} Hz objetivo    ·    {emulator.Speed}×    ·    {(emulator.Paused ? "En pausa" : "Jugando")}    ·    LB + RB + X: guardar / Y: cargar";
        }
        lastPadButtons = state.Buttons;
    }

    /// <summary>
    /// Maps keyboard keys to bit positions in the keyboard mask; for example, Z sets 1 &lt;&lt; 8 =
    /// 256. Keys not listed return -1 and are ignored.
    /// </summary>
    static int Bit(Keys key) => key switch { Keys.X => 0, Keys.ShiftKey => 2, Keys.Enter => 3, Keys.Up => 4, Keys.Down => 5, Keys.Left => 6, Keys.Right => 7, Keys.Z => 8, Keys.A => 10, Keys.S => 11, _ => -1 };
    void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Outside the play view, keys go to the library controls, such as the search box,
        // unchanged.
        if (currentView != "play") return;
        if (e.KeyCode == Keys.F5) { SaveState(); e.SuppressKeyPress = true; return; }
        if (e.KeyCode == Keys.F8) { LoadState(); e.SuppressKeyPress = true; return; }
        if (e.KeyCode == Keys.F11) { ToggleFullscreen(); e.SuppressKeyPress = true; return; }
        // Escape first leaves full screen. Only when the window is not full screen does it go back
        // to the library.
        if (e.KeyCode == Keys.Escape) { if (fullScreen) ToggleFullscreen(); else ShowLibrary(); e.SuppressKeyPress = true; return; }
        if (e.KeyCode == Keys.Space) { TogglePause(); e.SuppressKeyPress = true; return; }
        if (e.KeyCode == Keys.Tab) { tabHeld = true; e.SuppressKeyPress = true; return; }
        int bit = Bit(e.KeyCode);
        if (bit >= 0) { keyboard |= 1 << bit; e.SuppressKeyPress = true; }
    }
    void OnKeyUp(object? sender, KeyEventArgs e)
    {
        // Releasing a key clears its bit in every view. A key held while switching views is
        // therefore still released.
        int bit = Bit(e.KeyCode); if (bit >= 0) keyboard &= ~(1 << bit);
        if (e.KeyCode == Keys.Tab) tabHeld = false;
    }
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // WinForms uses Tab and the arrow keys for focus navigation before KeyDown is raised. In
        // the play view they are routed to OnKeyDown here and marked as handled, so they reach the
        // game instead.
        if (currentView == "play" && (keyData & Keys.KeyCode) is Keys.Tab or Keys.Left or Keys.Up or Keys.Right or Keys.Down) { OnKeyDown(this, new(keyData)); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
    void ToggleFullscreen()
    {
        // The previous bounds, border and window state are saved for the restore. The window is
        // set to Normal before it covers the screen so that the new Bounds take effect.
        if (!fullScreen) { oldBounds = Bounds; oldBorder = FormBorderStyle; oldWindowState = WindowState; WindowState = FormWindowState.Normal; FormBorderStyle = FormBorderStyle.None; Bounds = Screen.FromControl(this).Bounds; }
        else { FormBorderStyle = oldBorder; Bounds = oldBounds; WindowState = oldWindowState; }
        fullScreen = !fullScreen; screen.Focus();
    }

    void ShowTool(Form dialog)
    {
        // Tools open with the game paused, keys cleared and audio flushed. The earlier pause state
        // is restored once the modal dialog closes.
        bool wasPaused = emulator?.Paused ?? true; if (emulator is not null) emulator.Paused = true; keyboard = 0; audio?.Flush();
        using (dialog) dialog.ShowDialog(this);
        if (emulator is not null) emulator.Paused = wasPaused;
        // Opening the modal dialog deactivates this window. Clearing the flag stops a stale value
        // from resuming the game on a later activation.
        runningBeforeDeactivate = false;
    }
    void OpenCheats() { if (RequireGame()) ShowTool(new CheatsForm(emulator!, library, catalog, settings, SaveSettings)); }
    void OpenMemory() { if (RequireGame()) ShowTool(new MemoryForm(emulator!)); }
    void OpenControls() => ShowTool(new ControlsForm(settings, xbox, () => { SaveSettings(); xbox.SetMapping(settings.Xbox); }));
    void Multiplayer() => ShowTool(new InformationForm("Cable Link · Multijugador", "La conexión entre consolas es la próxima integración.", "Los combates e intercambios de Pokémon necesitan emular el cable de enlace entre dos GBA. El núcleo libretro utilizado aquí no expone esa función.\n\nEsta versión todavía no conecta dos jugadores, ni por LAN ni por Internet.\n\nEl siguiente trabajo será integrar el enlace nativo de mGBA, comprobar dos partidas de Pokémon y después añadir el transporte de red con control de sincronización.\n\nDurante una sesión enlazada habrá que desactivar los trucos, la edición de memoria y la aceleración para conservar la sincronía."));
    void About() => ShowTool(new InformationForm("Acerca de TorriVex", "Tu biblioteca de GBA en Windows.", "TorriVex 0.1 · C# / .NET 8\nEmulación: mGBA, licencia MPL 2.0.\nCatálogo de trucos: libretro-database, CC BY-SA 4.0.\n\nCódigo de TorriVex: MIT. Las licencias de terceros se incluyen junto al ejecutable.\n\nGráficos: resolución original de GBA con escalado nítido, suavizado o efecto LCD.\n\nDatos locales:\n" + library.Root + "\n\nLa versión Android y el cable de enlace siguen pendientes."));
    /// <summary>
    /// The file name combines the first eight characters of the game Id with a yyyyMMdd-HHmmss
    /// timestamp, stored under the screenshots folder.
    /// </summary>
    void TakeScreenshot() => Guard(() => { if (RequireGame()) { string p = Path.Combine(library.Root, "screenshots", $"{emulator!.Game!.Id[..8]}-{DateTime.Now:yyyyMMdd-HHmmss}.png"); screen.Screenshot(p); Notify("Captura guardada: " + p); } });
    /// <summary>
    /// The current state goes to slot 5, the same slot the combo lists as "Ranura 5". The imported
    /// battery data is then applied, the game is reset so it reads that data, and the battery file
    /// is saved again.
    /// </summary>
    void ImportSave() => Guard(() => { if (!RequireGame()) return; using var dialog = new OpenFileDialog { Filter = "Partida GBA (*.sav;*.srm)|*.sav;*.srm", Title = "Importar partida del mismo juego" }; if (dialog.ShowDialog(this) != DialogResult.OK) return; emulator!.SaveState(5); emulator.SaveBattery(); emulator.ImportSave(File.ReadAllBytes(dialog.FileName)); emulator.Reset(); emulator.SaveBattery(); Notify("Partida importada y juego reiniciado. Estado anterior en ranura 5."); });
    /// <summary>
    /// The battery save is flushed first, so the copied file holds the latest in-game save.
    /// </summary>
    void ExportSave() => Guard(() => { if (!RequireGame()) return; using var dialog = new SaveFileDialog { Filter = "Partida GBA (*.sav)|*.sav", FileName = emulator!.Game!.Name + ".sav" }; if (dialog.ShowDialog(this) != DialogResult.OK) return; emulator.SaveBattery(); File.Copy(library.SavePath(emulator.Game!), dialog.FileName, true); Notify("Partida exportada."); });
    void OnClosing(object? sender, FormClosingEventArgs e)
    {
        // Setting `closing` first stops late emulator errors from being marshalled. Stopping the
        // timer keeps Tick from using the emulator that CloseGame disposes.
        closing = true; timer.Stop();
        try { CloseGame(); SaveSettings(); }
        catch (Exception error) { MessageBox.Show(this, error.Message, "No se pudieron guardar todos los datos"); }
        WaveAudio.timeEndPeriod(1); timer.Dispose();
    }
}
