// Example host of 001 SolvoZoBettaGUI and 005 GUILibraryWPF (WPF: builds here, runs on Windows): a window
// shows 001's GraphUI with ten minutes of levels; the graph's right-click "Goto time" opens 005's
// DateTimeDialog, and the graph zooms in on the time chosen.   dotnet run --project examples/GraphWindow
using System.Windows;
using SolvoZo.Betta.GUI.Drawing;
using SolvoZo.GUILibrary;
using Squid = SolvoZo.Squid.Languages.Language;

static class Program
{
    [STAThread]
    static void Main()
    {
        var app = new Application();
        var start = new DateTime(2024, 3, 1, 10, 0, 0);
        var graph = new GraphUI { Title = "LAeq" };
        // one level a second: 50 dB rising and falling by 8 dB every 5 minutes
        graph.AddSeries("LAeq", start, Enumerable.Range(0, 600).Select(i => 50 + 8 * MathF.Sin(i * MathF.PI / 150)).ToList(), 1);
        // GraphUI shows its "Goto time" menu item only when its host handles it
        graph.GotoClicked += (sender, e) =>
        {
            var dialog = new DateTimeDialog(Squid.GotoTime, Squid.GotoTime) { StartTime = graph.DataStartTime, EndTime = graph.DataEndTime, SelectedTime = graph.ViewStartTime };
            if (dialog.ShowDialog() == true)
            {
                graph.ZoomAndCentre(10, dialog.SelectedTime);
            }
        };
        app.Run(new Window { Title = "GraphUI", Width = 900, Height = 500, Content = graph });
    }
}
