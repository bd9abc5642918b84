/*
 * Holds the app's dark colour palette and factory methods that build labels, buttons, text inputs,
 * combo boxes and wrapping rows already styled with it, so screens share one look. Style applies
 * the palette and base font to a form and replaces WinForms' automatic scaling with a single
 * manual DPI scale when the form loads.
 */
namespace TorriVex.Windows;

internal static class Theme
{
    public static readonly Color Background = Color.FromArgb(13, 19, 29);
    public static readonly Color Panel = Color.FromArgb(21, 30, 43);
    public static readonly Color Border = Color.FromArgb(39, 53, 70);
    public static readonly Color Text = Color.FromArgb(231, 239, 247);
    public static readonly Color Muted = Color.FromArgb(151, 169, 190);
    public static readonly Color Accent = Color.FromArgb(81, 229, 180);

    /// <summary>
    /// The bottom margin of 10 spaces out stacked labels, and a null color falls back to the Text
    /// colour.
    /// </summary>
    public static Label Label(string text, float size = 10, Color? color = null, bool bold = false) => new()
    {
        Text = text,
        // The font goes first: Mono sizes an AutoSize label with the font it has at that moment.
        Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
        AutoSize = true,
        ForeColor = color ?? Text,
        BackColor = Color.Transparent,
        Margin = new Padding(0, 0, 0, 10),
    };

    /// <summary>
    /// Primary buttons invert the scheme, with an accent background, dark text and no border, while
    /// other buttons use the panel colour with a one-pixel border. The size is fixed at 155 by 40
    /// before DPI scaling, and the given handler is attached to Click.
    /// </summary>
    public static Button Button(string text, EventHandler action, bool primary = false)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = false,
            Width = 155,
            Height = 40,
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Accent : Panel,
            ForeColor = primary ? Background : Text,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Margin = new Padding(0, 0, 9, 9),
        };
        button.FlatAppearance.BorderSize = primary ? 0 : 1;
        button.FlatAppearance.BorderColor = Border;
        button.Click += action;
        return button;
    }

    /// <summary>
    /// Text boxes have a fixed width of 260 and show the placeholder while they are empty.
    /// </summary>
    public static TextBox Input(string placeholder = "") => new()
    {
        PlaceholderText = placeholder,
        BackColor = Panel,
        ForeColor = Text,
        BorderStyle = BorderStyle.FixedSingle,
        Font = new Font("Segoe UI", 11),
        Width = 260,
        Margin = new Padding(0, 0, 10, 10),
    };

    /// <summary>
    /// DropDownList limits the box to its items, so no free text can be typed.
    /// </summary>
    public static ComboBox Combo(int width = 220) => new()
    {
        BackColor = Panel,
        ForeColor = Text,
        FlatStyle = FlatStyle.Flat,
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = width,
        Font = new Font("Segoe UI", 10),
        Margin = new Padding(0, 0, 10, 10),
    };

    /// <summary>
    /// Rows dock to the top, grow with their content and wrap children onto new lines when the
    /// width runs out.
    /// </summary>
    public static FlowLayoutPanel Row() => new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        WrapContents = true,
        Padding = new Padding(0, 7, 0, 0),
    };

    public static void Style(Form form)
    {
        // Automatic scaling is off, and the form scales itself once on Load by the screen DPI
        // divided by 96. At 144 DPI the factor is 1.5, so a 155-pixel button becomes about 232
        // pixels wide; at 96 DPI nothing changes.
        form.AutoScaleMode = AutoScaleMode.None;
        form.Load += (_, _) =>
        {
            using var graphics = form.CreateGraphics();
            var factor = graphics.DpiX / 96f;
            if (factor != 1f) form.Scale(new SizeF(factor, factor));
        };
        form.BackColor = Background;
        form.ForeColor = Text;
        form.Font = new Font("Segoe UI", 10f);
        form.StartPosition = FormStartPosition.CenterParent;
    }
}
