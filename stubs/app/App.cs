// Stand-in for the app that Setup installs, which can't be had here: a tiny
// Windows Forms program that opens one window.
using System.Windows.Forms;

static class App
{
    [System.STAThread]
    static void Main()
    {
        Application.Run(new Form { Text = "Avenger Pro" });
    }
}
