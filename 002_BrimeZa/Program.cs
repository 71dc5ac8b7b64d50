using System;
using System.Windows.Forms;

// The licence manager's start: opens the licence manager window.
static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new App.Licensing.LicenseForm());
    }
}
