/*
 * Shows a themed dialog with a large bold heading, muted body text and a close button stacked from
 * top to bottom. A zero maximum height leaves the labels unbounded vertically while capping their
 * width at 560 pixels, and AutoScroll lets long text scroll.
 */
namespace TorriVex.Windows;

sealed class InformationForm : Form
{
    public InformationForm(string title, string heading, string body)
    {
        Theme.Style(this);
        Text = title;
        ClientSize = new(620, 540);
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new(24), FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        var headingLabel = Theme.Label(heading, 18, bold: true); headingLabel.MaximumSize = new(560, 0); panel.Controls.Add(headingLabel);
        var bodyLabel = Theme.Label(body, 10, Theme.Muted); bodyLabel.MaximumSize = new(560, 0); panel.Controls.Add(bodyLabel);
        panel.Controls.Add(Theme.Button("Cerrar", (_, _) => Close(), true));
        Controls.Add(panel);
    }
}
