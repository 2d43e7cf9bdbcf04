using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public sealed class TrayApplicationContextTests : IDisposable
{
    private readonly TrayApplicationContext context;

    public TrayApplicationContextTests()
    {
        BehindTheCheck.Enter();
        Controllers.Set();
        this.context = new TrayApplicationContext();
    }

    public void Dispose()
    {
        // Closing an overlay re-enables the poll timer, so forms close before the timer is
        // disposed.
        foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
        {
            form.Close();
        }
        this.context.PollTimer.Dispose();
        // The exit handler is called directly because no message loop runs in these tests.
        this.context.OnApplicationExit(null, EventArgs.Empty);
    }

    [Fact]
    public void StartShowsTrayIconWithFiveItemsAndPollsEvery50Ms()
    {
        NotifyIcon trayIcon = (NotifyIcon)typeof(TrayApplicationContext).GetField("trayIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this.context);

        Assert.True(trayIcon.Visible);
        Assert.NotNull(trayIcon.Icon);
        Assert.Equal(5, trayIcon.ContextMenu.MenuItems.Count);
        // No language file is embedded, so the language submenu at index 2 is empty.
        Assert.Equal(0, trayIcon.ContextMenu.MenuItems[2].MenuItems.Count);
        Assert.True(this.context.PollTimer.Enabled);
        Assert.Equal(50, this.context.PollTimer.Interval);
    }

    [Fact]
    public void ChosenLanguageComesBackAfterSettingsReload()
    {
        string before = AppInfo.GetLanguage();
        try
        {
            AppInfo.SetLanguage("de");
            // Reload rereads stored settings, so the language must have been saved, not just held
            // in memory.
            XboxExt.Properties.Settings.Default.Reload();
            Assert.Equal("de", AppInfo.GetLanguage());
        }
        finally
        {
            // Restores the previous language so other tests are unaffected.
            AppInfo.SetLanguage(before);
        }
    }

    [Fact]
    public void UpdateItemOpensUpdateCheck()
    {
        this.context.OnCheckForUpdates(null, EventArgs.Empty);

        Assert.Single(Application.OpenForms.OfType<UpdateCheckForm>());
    }

    [Fact]
    public void GuideHeldForTwentyPollsOpensOverlayForThatSlotUntilItCloses()
    {
        // Guide (0x0400) is held on slot 1 only. The twentieth poll, one second at 50 ms, opens
        // the overlay.
        Controllers.Set("1 0x0000 3", "1 0x0400 3");
        this.Poll(19);
        Assert.Empty(Application.OpenForms.OfType<SplashForm>());

        this.Poll(1);
        SplashForm overlay = Application.OpenForms.OfType<SplashForm>().Single();
        Assert.Equal(1, overlay.TrackedIndex);
        // Polling pauses while the overlay is open and resumes when it closes.
        Assert.False(this.context.PollTimer.Enabled);

        overlay.Close();
        Assert.True(this.context.PollTimer.Enabled);
    }

    [Fact]
    public void GuideLetGoStartsCountOverWhileDisconnectedSlotKeepsIt()
    {
        // Count: 19 held, then release resets it. 10 held, then 5 disconnected polls keep 10. 9
        // more make 19, and the twentieth opens slot 0.
        Controllers.Set("1 0x0400 3");
        this.Poll(19);
        Controllers.Set("1 0x0000 3");
        this.Poll(1);
        Controllers.Set("1 0x0400 3");
        this.Poll(10);
        Controllers.Set();
        this.Poll(5);
        Controllers.Set("1 0x0400 3");
        this.Poll(9);
        Assert.Empty(Application.OpenForms.OfType<SplashForm>());

        this.Poll(1);
        Assert.Equal(0, Application.OpenForms.OfType<SplashForm>().Single().TrackedIndex);
    }

    private void Poll(int count)
    {
        for (int i = 0; i < count; i++)
        {
            this.context.OnPollTick(null, EventArgs.Empty);
        }
    }
}
