using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Polls all four slots every 50 ms; holding guide for 20 polls (20 × 50 ms = 1 s) opens that
/// slot's overlay and pauses polling until it closes.
/// </summary>
internal sealed class TrayApplicationContext : ApplicationContext
{
    private SplashForm splashForm;
    private NotifyIcon trayIcon;
    public Timer PollTimer;
    private ContextMenu trayMenu = new ContextMenu();
    /// <summary>
    /// One counter per slot. A disconnected slot is skipped before the reset, so its count keeps
    /// its last value.
    /// </summary>
    private int[] holdCounts = new int[4];
    private ArrayList languageCodes = new ArrayList();

    public TrayApplicationContext()
    {
        BuildTrayMenu();
        Application.ApplicationExit += new EventHandler(OnApplicationExit);
        PollTimer = new Timer();
        PollTimer.Interval = 50;
        PollTimer.Enabled = true;
        PollTimer.Tick += new EventHandler(OnPollTick);
    }

    public void OnPollTick(object sender, EventArgs e)
    {
        XInput.ControllerState state = new XInput.ControllerState();
        for (int index = 0; index < 4; index++)
        {
            if (!XInput.IsConnected(index))
            {
                continue;
            }

            XInput.ReadState(index, ref state);
            // A bitmask test, so guide counts even while other buttons are held.
            if ((state.Gamepad.Buttons & XInput.GamepadButtons.Guide) != 0)
            {
                holdCounts[index]++;
            }
            else
            {
                holdCounts[index] = 0;
            }

            if (holdCounts[index] >= 20)
            {
                holdCounts[index] = 0;
                PollTimer.Stop();
                splashForm = new SplashForm();
                splashForm.Closed += new EventHandler(OnSplashClosed);
                splashForm.TrackedIndex = index;
                splashForm.Show();
                break;
            }
        }
    }

    private void OnSplashClosed(object sender, EventArgs e)
    {
        splashForm.ButtonTimer.Stop();
        // Runs pending finalizers from the closed overlay before polling resumes.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        PollTimer.Start();
    }

    public void OnCheckForUpdates(object sender, EventArgs e)
    {
        AppInfo.CheckForUpdates();
    }

    public void OnShowUpdateCheck(object sender, EventArgs e)
    {
        UpdateCheckForm form = new UpdateCheckForm();
        form.Show();
    }

    public void OnLanguageSelected(object sender, EventArgs e)
    {
        MenuItem item = sender as MenuItem;
        // Index 2 is the language submenu placed by BuildTrayMenu; item.Index matches
        // languageCodes because both were filled together.
        for (int i = 0; i < trayMenu.MenuItems[2].MenuItems.Count; i++)
        {
            trayMenu.MenuItems[2].MenuItems[i].Checked = false;
        }
        trayMenu.MenuItems[2].MenuItems[item.Index].Checked = true;
        AppInfo.SetLanguage(languageCodes[item.Index].ToString());
        MessageBox.Show(
            AppStrings.GetString(ResourceStrings.DecodeString(-1654729572), AppInfo.GetLanguage() + ResourceStrings.DecodeString(-1654728810)),
            AppStrings.GetString(ResourceStrings.DecodeString(-1654729488), AppInfo.GetLanguage() + ResourceStrings.DecodeString(-1654728810)));
        Application.Restart();
    }

    /// <summary>
    /// Adds one item per manifest resource whose name contains the language suffix, taking
    /// characters 8 and 9 as the code; a shorter name makes Substring throw. menu must start empty
    /// so indexes match languageCodes.
    /// </summary>
    public MenuItem BuildLanguageMenu(MenuItem menu)
    {
        languageCodes.Clear();
        string[] resourceNames = this.GetType().Assembly.GetManifestResourceNames();
        foreach (string resourceName in resourceNames)
        {
            if (resourceName.Contains(ResourceStrings.DecodeString(-1654728810)))
            {
                string code = resourceName.Substring(8, 2);
                languageCodes.Add(code);
                menu.MenuItems.Add(AppStrings.GetString(code + ResourceStrings.DecodeString(-1654728810)), new EventHandler(OnLanguageSelected));
                if (code == AppInfo.GetLanguage())
                {
                    menu.MenuItems[menu.MenuItems.Count - 1].Checked = true;
                }
            }
        }
        return menu;
    }

    public void BuildTrayMenu()
    {
        // Positions 0 to 4 are fixed; OnLanguageSelected relies on position 2.
        trayMenu.MenuItems.Add(0, new MenuItem(AppStrings.GetString(ResourceStrings.DecodeString(-1654729514)), new EventHandler(OnShowUpdateCheck)));
        trayMenu.MenuItems.Add(ResourceStrings.DecodeString(-1654729529));
        trayMenu.MenuItems.Add(2, BuildLanguageMenu(new MenuItem(AppStrings.GetString(ResourceStrings.DecodeString(-1654729521)), new EventHandler(OnShowUpdateCheck))));
        trayMenu.MenuItems.Add(3, new MenuItem(AppStrings.GetString(ResourceStrings.DecodeString(-1654729670)), new EventHandler(OnCheckForUpdates)));
        trayMenu.MenuItems.Add(4, new MenuItem(AppStrings.GetString(ResourceStrings.DecodeString(-1654729683)), new EventHandler(OnExit)));

        trayIcon = new NotifyIcon();
        trayIcon.Text = ResourceStrings.DecodeString(-1654729700);
        trayIcon.Visible = true;
        trayIcon.Icon = new Icon(ImageResources.GetTrayIcon(), new Size(16, 16));
        trayIcon.ContextMenu = trayMenu;
    }

    public void OnExit(object sender, EventArgs e)
    {
        Application.Exit();
    }

    /// <summary>
    /// Hiding the icon keeps it from lingering in the notification area after exit.
    /// </summary>
    public void OnApplicationExit(object sender, EventArgs e)
    {
        trayIcon.Visible = false;
    }
}
