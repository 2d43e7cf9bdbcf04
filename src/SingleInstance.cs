using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// Holds user32 window imports and one static mutex shared by the whole process.
/// </summary>
public sealed class SingleInstance
{
    [DllImport("user32.dll")]
    private static extern int ShowWindow(IntPtr hWnd, int showflag);
    [DllImport("user32.dll")]
    private static extern int SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern int IsIconic(IntPtr hWnd);

    static System.Threading.Mutex mutex;
}
