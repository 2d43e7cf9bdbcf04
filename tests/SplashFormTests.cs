using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

public sealed class SplashFormTests : IDisposable
{
    private readonly SplashForm overlay;

    // The stand-in's count of the DCs not yet released (GR_GDIOBJECTS).
    [DllImport("libwindows_dlls.so")]
    private static extern int GetGuiResources(IntPtr process, int flags);

    public SplashFormTests()
    {
        BehindTheCheck.Enter();
        // Two controllers, no buttons held, battery level 3; the overlay watches slot 1.
        Controllers.Set("1 0x0000 3", "1 0x0000 3");
        this.overlay = new SplashForm();
        this.overlay.TrackedIndex = 1;
        this.overlay.Show();
    }

    public void Dispose()
    {
        this.overlay.Dispose();
    }

    /// <summary>
    /// A alone turns slot 1 off and closes the overlay. B alone only closes it. A and B together do
    /// neither. Slot 0 stays connected in every case.
    /// </summary>
    [Theory]
    [InlineData("0x1000", false, true)]
    [InlineData("0x2000", true, true)]
    [InlineData("0x3000", true, false)]
    public void AAloneTurnsControllerOffAndBAloneCloses(string buttons, bool stillConnected, bool closed)
    {
        Controllers.Set("1 0x0000 3", "1 " + buttons + " 3");

        this.overlay.OnTimerTick(null, EventArgs.Empty);

        Assert.Equal(stillConnected, XInput.IsConnected(1));
        Assert.True(XInput.IsConnected(0));
        Assert.Equal(closed, this.overlay.IsDisposed);
    }

    /// <summary>
    /// The full bar is 20 px, starting 8 px right of the icon. Level 1 fills the rightmost 4 px,
    /// level 2 the rightmost 10 px, and level 3 all 20 px.
    /// </summary>
    [Theory]
    [InlineData(0, 0)]
    [InlineData(1, 4)]
    [InlineData(2, 10)]
    [InlineData(3, 20)]
    public void BatteryBarWidthFollowsLevelRightAlignedBesideIcon(int level, int width)
    {
        Controllers.Set("1 0x0000 3", "1 0x0000 " + level);
        Point icon = ((PictureBox)typeof(SplashForm).GetField("picBattery", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this.overlay)).Location;

        // Mono may scale the layout, so the picture is as large as the form has become.
        using (Bitmap bitmap = this.overlay.DrawBatteryBar(new Bitmap(this.overlay.ClientSize.Width, this.overlay.ClientSize.Height)))
        {
            for (int x = 0; x <= 20; x++)
            {
                bool white = bitmap.GetPixel(icon.X + 8 + x, icon.Y + 4).ToArgb() == Color.White.ToArgb();
                Assert.Equal(x >= 20 - width && x < 20, white);
            }
        }
    }

    [Fact]
    public void ShowingThePictureReleasesBothDeviceContextsAlsoWhenItFails()
    {
        // Counted after the form exists, so only the two pushes can change it.
        int before = GetGuiResources(IntPtr.Zero, 0);
        Bitmap picture = this.overlay.RenderBackground();

        this.overlay.ShowLayeredBitmap(picture);
        // The picture is disposed once shown, so a second push fails inside.
        this.overlay.ShowLayeredBitmap(picture);

        Assert.Equal(before, GetGuiResources(IntPtr.Zero, 0));
    }
}
