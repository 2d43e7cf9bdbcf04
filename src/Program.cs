using System;
using System.Windows.Forms;

internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment for clipboard and dialogs.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.Run(new TrayApplicationContext());
    }
}
