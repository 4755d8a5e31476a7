// Stand-in for the game client main.exe, which can't run here: a small window that shows the
// config.ini text it found beside itself when it started, and exits when closed.
using System.Windows.Forms;

var path = Path.Combine(AppContext.BaseDirectory, "config.ini");
var text = File.Exists(path) ? File.ReadAllText(path) : "(no config.ini)";
Application.Run(new Form
{
    Text = "main.exe (stand-in game client)",
    Controls = { new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Text = text } },
});
