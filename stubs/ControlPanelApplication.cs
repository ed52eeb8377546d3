// Stand-in for the VersaPad control panel (ControlPanelDLL\x86\ControlPanelApplication.exe),
// which the tray icon's click starts: it only opens its window.
using System.Windows.Forms;

static class ControlPanelApplication
{
    static void Main()
    {
        Application.Run(new Form { Text = "VersaPad Control Panel" });
    }
}
