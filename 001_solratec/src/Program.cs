using System.Windows.Forms;

namespace SolraTec;

internal static class Program
{
    /// <summary>Starts the tray monitor; <c>--minimized</c> keeps the window hidden until opened from the tray.</summary>
    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var startMinimized = args.Any(a => string.Equals(a, "--minimized", StringComparison.OrdinalIgnoreCase));
        Application.Run(new MonitorApplicationContext(startMinimized));
    }
}
