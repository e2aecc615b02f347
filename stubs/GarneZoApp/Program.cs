using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

// Stand-in for the GarneZo app, which is not part of this project. The payload carries it as both
// GarneZo.exe and GarneZoService.exe: a small window titled "GarneZo" that shows which file was
// started and with which arguments, so the start after an install can be seen.
internal static class StandIn
{
    [STAThread]
    static void Main(string[] args)
    {
        Form window = new Form { Text = "GarneZo", ClientSize = new Size(360, 120) };
        window.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Text = Path.GetFileName(Assembly.GetExecutingAssembly().Location) + " " + string.Join(" ", args)
        });
        Application.Run(window);
    }
}
