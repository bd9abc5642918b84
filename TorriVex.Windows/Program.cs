/*
 * Starts the WinForms app. Errors from the UI thread and from building the main form are shown in
 * message boxes, and MainForm receives a data folder and a demo flag taken from the command line.
 */
namespace TorriVex.Windows;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => MessageBox.Show(e.Exception.Message, "TorriVex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorriVex");
        // "--data-dir" followed by a path replaces the default local application data folder, and
        // the path is made absolute. A trailing "--data-dir" with no value is ignored.
        var index = Array.IndexOf(args, "--data-dir"); if (index >= 0 && index + 1 < args.Length) data = Path.GetFullPath(args[index + 1]);
        try { Application.Run(new MainForm(data, args.Contains("--demo"))); }
        catch (Exception e) { MessageBox.Show(e.Message, "No se pudo iniciar TorriVex", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
