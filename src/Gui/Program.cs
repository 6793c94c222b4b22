/*
 * Shows the main window on an STA thread, passing it the command-line arguments.
 */
namespace XEX26.Gui;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        Application.Run(new MainForm(args));
    }
}
