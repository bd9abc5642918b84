using System.Runtime.CompilerServices;
using System.Text;

namespace TorriVex.Windows;

/// <summary>
/// Members of newer .NET and Windows Forms that the program calls and net48 lacks.
/// </summary>
internal static class Compatibility
{
    static readonly ConditionalWeakTable<TextBox, string> placeholders = new();

    extension(string text)
    {
        public string Replace(string oldValue, string newValue, StringComparison comparison)
        {
            var result = new StringBuilder();
            int start = 0, found;
            while ((found = text.IndexOf(oldValue, start, comparison)) >= 0)
            {
                result.Append(text, start, found - start).Append(newValue);
                start = found + oldValue.Length;
            }
            return result.Append(text, start, text.Length - start).ToString();
        }
    }

    // Mono's TextBox draws no placeholder, so the property only keeps its text.
    extension(TextBox textBox)
    {
        public string PlaceholderText
        {
            get => placeholders.TryGetValue(textBox, out var text) ? text : "";
            set { placeholders.Remove(textBox); placeholders.Add(textBox, value); }
        }
    }
}

/// <summary>
/// What the .NET 6+ Windows Forms SDK generates for Program.Main, as it applies on net48.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
