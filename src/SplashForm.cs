using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

/// <summary>
/// Borderless topmost overlay for one slot, drawn as a layered window from a composed bitmap; A or
/// B on that slot closes it.
/// </summary>
public sealed class SplashForm : System.Windows.Forms.Form
{
    Bitmap bmpBackground;
    public Timer ButtonTimer;
    private Label lblTitle;
    private PictureBox picButtonA;
    private Label lblButtonA;
    private PictureBox picButtonB;
    private Label lblButtonB;
    private PictureBox picBattery;
    /// <summary>
    /// Slot 0 to 3 to read buttons and battery from; set it before Show, because Load renders with
    /// it.
    /// </summary>
    public int TrackedIndex = 0;
    private IContainer components = null;

    public SplashForm()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Polled every 50 ms. Buttons is compared with ==, so A or B only counts when no other button
    /// flag is set. The timer stops before Close so no further poll runs.
    /// </summary>
    public void OnTimerTick(object sender, EventArgs e)
    {
        XInput.ControllerState state = new XInput.ControllerState();

        XInput.ReadState(TrackedIndex, ref state);
        if (state.Gamepad.Buttons == XInput.GamepadButtons.A)
        {
            XInput.PowerOffController(TrackedIndex);
            ButtonTimer.Stop();
            this.Close();
        }
        else if (state.Gamepad.Buttons == XInput.GamepadButtons.B)
        {
            ButtonTimer.Stop();
            this.Close();
        }
    }

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            // Without this style the UpdateLayeredWindow call below fails.
            cp.ExStyle |= 0x80000; // 0x80000 = WS_EX_LAYERED
            return cp;
        }
    }

    /// <summary>
    /// Pushes bitmap to the form's current position with per-pixel alpha. It disposes bitmap, so
    /// callers must not reuse it. Exceptions are swallowed.
    /// </summary>
    public void ShowLayeredBitmap(Bitmap bitmap)
    {
        IntPtr screenDc = NativeMethods.GetDC(IntPtr.Zero);
        IntPtr memDc = NativeMethods.CreateCompatibleDC(screenDc);
        IntPtr hBitmap = IntPtr.Zero;
        IntPtr oldBitmap = IntPtr.Zero;

        try
        {
            hBitmap = bitmap.GetHbitmap(Color.FromArgb(0));
            oldBitmap = NativeMethods.SelectObject(memDc, hBitmap);

            Size size = new Size(bitmap.Width, bitmap.Height);
            Point pointSource = new Point(0, 0);

            Point topPos = new Point(this.Left, this.Top);

            NativeMethods.BlendFunction blend = new NativeMethods.BlendFunction();
            blend.BlendOp = 0;
            blend.BlendFlags = 0;
            blend.SourceConstantAlpha = 255;
            blend.AlphaFormat = 1;

            // Flag 2 is ULW_ALPHA: the blend is applied and colour key 0 is ignored.
            NativeMethods.UpdateLayeredWindow(this.Handle, screenDc, ref topPos, ref size, memDc, ref pointSource, 0, ref blend, 2);
        }
        catch (Exception)
        {

        }
        finally
        {
            bitmap.Dispose();
            NativeMethods.ReleaseDC(IntPtr.Zero, screenDc);

            if (hBitmap != IntPtr.Zero)
            {
                // Reselect the old bitmap before DeleteObject; GDI will not delete a bitmap still
                // selected into a DC.
                NativeMethods.SelectObject(memDc, oldBitmap);
                NativeMethods.DeleteObject(hBitmap);
            }

            NativeMethods.DeleteDC(memDc);
        }
    }

    /// <summary>
    /// Draws the four slot icons onto source in place and returns the same instance. Slots 0 and 1
    /// form the top row, 2 and 3 the bottom.
    /// </summary>
    public Bitmap DrawStateIcons(Bitmap source)
    {
        using (Graphics g = Graphics.FromImage(source))
        {
            for (int slot = 0; slot < 4; slot++)
            {
                bool connected = XInput.IsConnected(slot);

                // Only a connected tracked slot gets the 35x35 sprite; a disconnected tracked slot
                // takes the disconnected icon.
                if (connected && TrackedIndex == slot)
                {
                    switch (slot)
                    {
                        case 0:
                            // Sprite origins: slot 1 is x = 1*35+130 = 165, y = 1*40-34 = 6; slot
                            // 2 is x 128, y 40.
                            g.DrawImage(CropBitmap(ImageResources.GetButtons(), (0 * 35) + 128, (1 * 40) - 34, 35, 35), new Rectangle(22, 24, 35, 35));
                            break;
                        case 1:
                            g.DrawImage(CropBitmap(ImageResources.GetButtons(), (1 * 35) + 130, (1 * 40) - 34, 35, 35), new Rectangle(79, 24, 35, 35));
                            break;
                        case 2:
                            g.DrawImage(CropBitmap(ImageResources.GetButtons(), (0 * 35) + 128, (2 * 40) - 40, 35, 35), new Rectangle(22, 80, 35, 35));
                            break;
                        case 3:
                            g.DrawImage(CropBitmap(ImageResources.GetButtons(), (1 * 35) + 130, (2 * 40) - 40, 35, 35), new Rectangle(79, 80, 35, 35));
                            break;
                    }
                }
                else
                {
                    if (connected)
                    {
                        switch (slot)
                        {
                            case 0:
                                // The 0*183 and 0*85 terms are zero: connected sprites start at x
                                // 66 or 95, disconnected at x 3 or 32, y 13 or 42.
                                g.DrawImage(CropBitmap(ImageResources.GetButtons(), (0 * 183) + 66, (0 * 85) + 13, 27, 27), new Rectangle(25, 29, 27, 27));
                                break;
                            case 1:
                                g.DrawImage(CropBitmap(ImageResources.GetButtons(), (0 * 183) + 95, (0 * 85) + 13, 27, 27), new Rectangle(81, 29, 27, 27));
                                break;
                            case 2:
                                g.DrawImage(CropBitmap(ImageResources.GetButtons(), (0 * 183) + 66, (0 * 85) + 42, 27, 27), new Rectangle(25, 83, 27, 27));
                                break;
                            case 3:
                                g.DrawImage(CropBitmap(ImageResources.GetButtons(), (0 * 183) + 95, (0 * 85) + 42, 27, 27), new Rectangle(81, 83, 27, 27));
                                break;
                        }
                    }
                    else
                    {
                        switch (slot)
                        {
                            case 0:
                                g.DrawImage(CropBitmap(ImageResources.GetButtons(), (0 * 183) + 3, (0 * 85) + 13, 27, 27), new Rectangle(25, 29, 27, 27));
                                break;
                            case 1:
                                g.DrawImage(CropBitmap(ImageResources.GetButtons(), (0 * 183) + 32, (0 * 85) + 13, 27, 27), new Rectangle(80, 29, 27, 27));
                                break;
                            case 2:
                                g.DrawImage(CropBitmap(ImageResources.GetButtons(), (0 * 183) + 3, (0 * 85) + 42, 27, 27), new Rectangle(25, 83, 27, 27));
                                break;
                            case 3:
                                g.DrawImage(CropBitmap(ImageResources.GetButtons(), (0 * 183) + 32, (0 * 85) + 42, 27, 27), new Rectangle(80, 83, 27, 27));
                                break;
                        }
                    }
                }
            }

            return source;
        }
    }

    /// <summary>
    /// Right-aligns the battery bar in a 20 px span. barWidth is the width (levels 1, 2, 3 give 4,
    /// 10, 20 px; others give 0, no bar) and barOffset the offset. Level 2: x = 345+8+10 = 363.
    /// </summary>
    public Bitmap DrawBatteryBar(Bitmap source)
    {
        XInput.BatteryInformation battery = new XInput.BatteryInformation();
        XInput.ReadBatteryInformation(TrackedIndex, XInput.BatteryDeviceType.Gamepad, ref battery);

        int barOffset = 0;
        int barWidth = 0;
        switch (battery.BatteryLevel)
        {
            case 1:
                barWidth = 4;
                break;
            case 2:
                barWidth = 10;
                break;
            case 3:
                barWidth = 20;
                break;
            case 0:
            default:
                barWidth = 0;
                break;
        }
        barOffset = 20 - barWidth;

        using (Graphics g = Graphics.FromImage(source))
        using (Brush brush = new SolidBrush(Color.White))
        {
            g.FillRectangle(brush, new Rectangle(
                picBattery.Location.X + 8 + barOffset,
                picBattery.Location.Y + 4,
                barWidth,
                8));
        }

        return source;
    }

    /// <summary>
    /// Returns a new bitmap owned by the caller; the rectangle must lie inside bitmap or Clone
    /// throws.
    /// </summary>
    public Bitmap CropBitmap(Bitmap bitmap, int cropX, int cropY, int cropWidth, int cropHeight)
    {
        Rectangle rect = new Rectangle(cropX, cropY, cropWidth, cropHeight);
        return bitmap.Clone(rect, bitmap.PixelFormat);
    }

    /// <summary>
    /// Layers background, controls, slot icons, then battery bar; later layers draw over earlier
    /// ones. A control that fails to draw is logged and skipped.
    /// </summary>
    public Bitmap RenderBackground()
    {
        Bitmap source = new Bitmap(ImageResources.GetBackground());
        foreach (Control c in this.Controls)
        {
            try
            {
                if (c.Width > 0 && c.Height > 0)
                {
                    c.DrawToBitmap(source, c.Bounds);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(c.Name + " eror in capture" + ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }

        source = DrawStateIcons(source);
        source = DrawBatteryBar(source);

        return source;
    }

    private void SplashForm_Load(object sender, EventArgs e)
    {
        ButtonTimer = new Timer();
        ButtonTimer.Interval = 50;
        ButtonTimer.Enabled = true;
        ButtonTimer.Tick += new EventHandler(OnTimerTick);

        bmpBackground = RenderBackground();
        ShowLayeredBitmap(new Bitmap(bmpBackground));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        ShowLayeredBitmap(new Bitmap(bmpBackground));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        if (disposing && (bmpBackground != null))
        {
            bmpBackground.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        ComponentResourceManager resources = new ComponentResourceManager(typeof(SplashForm));
        this.lblTitle = new Label();
        this.picButtonA = new PictureBox();
        this.lblButtonA = new Label();
        this.picButtonB = new PictureBox();
        this.lblButtonB = new Label();
        this.picBattery = new PictureBox();
        ((ISupportInitialize)(this.picButtonA)).BeginInit();
        ((ISupportInitialize)(this.picButtonB)).BeginInit();
        ((ISupportInitialize)(this.picBattery)).BeginInit();
        this.SuspendLayout();
        // 
        // lblTitle
        // 
        this.lblTitle.AutoSize = true;
        this.lblTitle.BackColor = Color.Transparent;
        this.lblTitle.Font = new Font(ResourceStrings.DecodeString(-1654729259), 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(238)));
        this.lblTitle.ForeColor = Color.White;
        this.lblTitle.Location = new Point(123, 42);
        this.lblTitle.Name = ResourceStrings.DecodeString(-1654729276);
        this.lblTitle.Size = new Size(37, 21);
        this.lblTitle.TabIndex = 0;
        this.lblTitle.Text = AppStrings.GetString(ResourceStrings.DecodeString(-1654729417));
        // 
        // picButtonA
        // 
        this.picButtonA.Anchor = AnchorStyles.None;
        this.picButtonA.BackColor = Color.Transparent;
        this.picButtonA.Image = ImageResources.GetButtonAIcon();
        this.picButtonA.Location = new Point(127, 75);
        this.picButtonA.Margin = new Padding(0);
        this.picButtonA.Name = ResourceStrings.DecodeString(-1654729440);
        this.picButtonA.Size = new Size(21, 21);
        this.picButtonA.TabIndex = 1;
        this.picButtonA.TabStop = false;
        // 
        // lblButtonA
        // 
        this.lblButtonA.AutoSize = true;
        this.lblButtonA.BackColor = Color.Transparent;
        this.lblButtonA.Font = new Font(ResourceStrings.DecodeString(-1654729259), 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(238)));
        this.lblButtonA.ForeColor = Color.White;
        this.lblButtonA.Location = new Point(151, 75);
        this.lblButtonA.Name = ResourceStrings.DecodeString(-1654729442);
        this.lblButtonA.Size = new Size(35, 17);
        this.lblButtonA.TabIndex = 2;
        this.lblButtonA.Text = AppStrings.GetString(ResourceStrings.DecodeString(-1654729458));
        this.lblButtonA.TextAlign = ContentAlignment.MiddleCenter;
        // 
        // picButtonB
        // 
        this.picButtonB.Anchor = AnchorStyles.None;
        this.picButtonB.BackColor = Color.Transparent;
        this.picButtonB.Image = ImageResources.GetButtonBIcon();
        this.picButtonB.Location = new Point(232, 75);
        this.picButtonB.Margin = new Padding(0);
        this.picButtonB.Name = ResourceStrings.DecodeString(-1654729356);
        this.picButtonB.Size = new Size(21, 21);
        this.picButtonB.TabIndex = 1;
        this.picButtonB.TabStop = false;
        // 
        // lblButtonB
        // 
        this.lblButtonB.AutoSize = true;
        this.lblButtonB.BackColor = Color.Transparent;
        this.lblButtonB.Font = new Font(ResourceStrings.DecodeString(-1654729259), 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(238)));
        this.lblButtonB.ForeColor = Color.White;
        this.lblButtonB.Location = new Point(256, 75);
        this.lblButtonB.Name = ResourceStrings.DecodeString(-1654729374);
        this.lblButtonB.Size = new Size(37, 17);
        this.lblButtonB.TabIndex = 2;
        this.lblButtonB.Text = AppStrings.GetString(ResourceStrings.DecodeString(-1654729390));
        this.lblButtonB.TextAlign = ContentAlignment.MiddleCenter;
        // 
        // picBattery
        // 
        this.picBattery.Anchor = AnchorStyles.None;
        this.picBattery.BackColor = Color.Transparent;
        this.picBattery.Image = ImageResources.GetBatteryIcon();
        this.picBattery.Location = new Point(345, 21);
        this.picBattery.Margin = new Padding(0);
        this.picBattery.Name = ResourceStrings.DecodeString(-1654729381);
        this.picBattery.Size = new Size(32, 16);
        this.picBattery.TabIndex = 1;
        this.picBattery.TabStop = false;
        // 
        // SplashForm
        // 
        this.AutoScaleDimensions = new SizeF(6F, 13F);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.BackgroundImage = ImageResources.GetBackground();
        this.ClientSize = new Size(398, 138);
        this.Controls.Add(this.lblButtonB);
        this.Controls.Add(this.lblButtonA);
        this.Controls.Add(this.picBattery);
        this.Controls.Add(this.picButtonB);
        this.Controls.Add(this.picButtonA);
        this.Controls.Add(this.lblTitle);
        this.FormBorderStyle = FormBorderStyle.None;
        this.Icon = (Icon)resources.GetObject(ResourceStrings.DecodeString(-1654729400));
        this.Name = ResourceStrings.DecodeString(-1654729543);
        this.StartPosition = FormStartPosition.CenterScreen;
        this.Text = ResourceStrings.DecodeString(-1654729558);
        this.TopMost = true;
        this.Load += new EventHandler(this.SplashForm_Load);
        ((ISupportInitialize)(this.picButtonA)).EndInit();
        ((ISupportInitialize)(this.picButtonB)).EndInit();
        ((ISupportInitialize)(this.picBattery)).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
