// Stand-in for the RALVANEX launcher, Cranberry.Launcher.exe, which is another program and not in this
// repo: it only shows the arguments it was started with, in its title and its window.
using System;
using System.Windows.Forms;
static class Launcher {
    [STAThread]
    static void Main(string[] args) {
        string text = "Cranberry.Launcher " + string.Join(" ", args);
        Application.Run(new Form { Text = text, Controls = { new Label { Text = text, Dock = DockStyle.Fill } } });
    }
}
