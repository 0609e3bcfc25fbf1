using System.Text.Json;
using System.Windows;

namespace ElleTra;

static class Entry
{
    [STAThread]
    static void Main(string[] args)
    {
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.PerMonitorV2);
        var app = new Application();
        var preview = args.Contains("--preview");
        // Any of the three flags keeps the window from opening a real connection, so layout checks
        // and the stop-button check never reach the network.
        var window = new HostWindow(preview || args.Contains("--self-test") || args.Contains("--test-stop"));
        if (args.Length == 2 && args[0] == "--self-test")
        {
            // Runs after the first render so ActualWidth and ActualHeight are measured; it only
            // fires with exactly two arguments, the flag then the output path.
            window.ContentRendered += (_, _) => { File.WriteAllText(args[1], JsonSerializer.Serialize(window.InspectLayout())); window.Close(); };
        }
        if (args.Length == 2 && args[0] == "--test-stop")
        {
            window.ContentRendered += (_, _) => { File.WriteAllText(args[1], JsonSerializer.Serialize(window.InspectStopButton())); window.Close(); };
        }
        app.Run(window);
    }
}
