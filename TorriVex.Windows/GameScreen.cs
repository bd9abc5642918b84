/*
 * Shows the emulator's video output inside a WinForms control. UpdateFrame copies each new frame's
 * pixels into a reusable 32-bit ARGB bitmap and asks for a repaint, and OnPaint scales that bitmap
 * into a centred area that fits the control. The Filter string picks the look: "Suavizado" scales
 * smoothly by any factor, every other value uses nearest-neighbour scaling snapped to whole
 * multiples, and "Pantalla LCD" also adds faint scanlines. Before the first frame, or after
 * ResetFrame, a title card is painted instead, and IsPaused dims the picture and labels it.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using TorriVex.Core;

namespace TorriVex.Windows;

internal sealed class GameScreen : Control
{
    private Bitmap? bitmap;
    /// <summary>
    /// Setting IsPaused repaints only when the value actually changes.
    /// </summary>
    private bool isPaused;
    public bool IsPaused
    {
        get => isPaused;
        set
        {
            if (isPaused != value)
            {
                isPaused = value;
                Invalidate();
            }
        }
    }
    /// <summary>
    /// Sequence of the last frame copied; starting at -1 means a frame with any other sequence is
    /// drawn after construction or ResetFrame.
    /// </summary>
    private long sequence = -1;
    public string Filter { get; set; } = "Píxel nítido";
    /// <summary>
    /// Selectable and TabStop let the screen take keyboard focus, and double buffering keeps
    /// per-frame repaints from flickering.
    /// </summary>
    public GameScreen() { DoubleBuffered = true; SetStyle(ControlStyles.Selectable, true); BackColor = Color.FromArgb(5, 9, 16); Dock = DockStyle.Fill; TabStop = true; }
    public void UpdateFrame(VideoFrame? frame)
    {
        // A frame whose sequence matches the last one is skipped, so polling the same frame again
        // costs no copy and no repaint.
        if (frame is null || frame.Sequence == sequence) return;
        sequence = frame.Sequence;
        // The bitmap is kept across frames and is replaced only when the frame size changes; the
        // old one is disposed first.
        if (bitmap is null || bitmap.Width != frame.Width || bitmap.Height != frame.Height)
        {
            bitmap?.Dispose(); bitmap = new Bitmap(frame.Width, frame.Height, PixelFormat.Format32bppArgb);
        }
        var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        // The pixels go into the locked bitmap memory as one contiguous block, which lines up with
        // the rows because a 32-bit row is exactly Width times 4 bytes.
        try { Marshal.Copy(frame.Pixels, 0, data.Scan0, frame.Pixels.Length); }
        finally { bitmap.UnlockBits(data); }
        Invalidate();
    }
    public void ResetFrame() { bitmap?.Dispose(); bitmap = null; sequence = -1; Invalidate(); }
    public void Screenshot(string path)
    {
        // Saves the bitmap as last received, so the PNG has the frame's own size and no scaling,
        // scanlines or pause overlay.
        if (bitmap is null) throw new InvalidOperationException("Todavía no hay imagen del juego.");
        bitmap.Save(path, ImageFormat.Png);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (bitmap is null)
        {
            using var brush = new LinearGradientBrush(ClientRectangle, Color.FromArgb(16, 36, 48), BackColor, 50f);
            e.Graphics.FillRectangle(brush, ClientRectangle);
            using var title = new Font("Segoe UI", 32, FontStyle.Bold);
            TextRenderer.DrawText(e.Graphics, "TORRIVEX", title, new Rectangle(0, Height / 2 - 65, Width, 60), Theme.Accent, TextFormatFlags.HorizontalCenter);
            TextRenderer.DrawText(e.Graphics, "Tu próxima partida empieza aquí", Font, new Rectangle(0, Height / 2 + 4, Width, 35), Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.Top);
            return;
        }
        // Largest uniform factor that fits. For example, an 800x600 control with a 256x224 frame
        // gives min(3.125, 2.68) = 2.68.
        var scale = Math.Min((float)Width / bitmap.Width, (float)Height / bitmap.Height);
        // Outside "Suavizado", a factor of at least 1 is floored, so 2.68 becomes 2 and the
        // picture is 512x448 at offset (144, 76). A factor below 1 stays fractional.
        if (Filter != "Suavizado" && scale >= 1) scale = Math.Max(1, (float)Math.Floor(scale));
        var width = (int)(bitmap.Width * scale); var height = (int)(bitmap.Height * scale);
        var target = new Rectangle((Width - width) / 2, (Height - height) / 2, width, height);
        e.Graphics.InterpolationMode = Filter == "Suavizado" ? InterpolationMode.HighQualityBilinear : InterpolationMode.NearestNeighbor;
        e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
        e.Graphics.DrawImage(bitmap, target);
        // Scanlines appear only at factor 2 or more: one translucent black line every scale
        // pixels, at the top of each scaled source row.
        if (Filter == "Pantalla LCD" && scale >= 2)
        {
            using var pen = new Pen(Color.FromArgb(38, 0, 0, 0));
            for (var y = target.Top; y < target.Bottom; y += (int)scale) e.Graphics.DrawLine(pen, target.Left, y, target.Right, y);
        }
        if (IsPaused)
        {
            // The dimming covers only the picture area, not the empty bars around it.
            using var brush = new SolidBrush(Color.FromArgb(140, 5, 9, 16));
            e.Graphics.FillRectangle(brush, target);
            using var label = new Font("Segoe UI", 18, FontStyle.Bold);
            TextRenderer.DrawText(e.Graphics, "EN PAUSA", label, target, Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
    /// <summary>
    /// The bitmap belongs to this control and is freed along with it.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) bitmap?.Dispose(); base.Dispose(disposing); }
}
