using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Text;
using System.Windows.Forms;

public sealed class UpdateCheckForm : Form
{
    private ProgressBar progressBar;
    private Label lblStatus;
    private string updateUrl = AppInfo.BaseUrl + ResourceStrings.DecodeString(-1654729157) + AppInfo.CurrentVersion;
    private IContainer components = null;

    public UpdateCheckForm()
    {
        InitializeComponent();
    }

    public void OnDownloadCompleted(object sender, DownloadStringCompletedEventArgs e)
    {
        try
        {
            string result = e.Result;
            string[] parts = result.Split(new char[] { '|' });
            if (Convert.ToBoolean(parts[0]))
            {
                string message = AppStrings.GetString(ResourceStrings.DecodeString(-1654729174));
                message = message.Replace(ResourceStrings.DecodeString(-1654728872), parts[1]);
                DialogResult answer = MessageBox.Show(message, AppStrings.GetString(ResourceStrings.DecodeString(-1654729212)), MessageBoxButtons.YesNo);
                if (answer == DialogResult.Yes)
                {
                    try
                    {
                        Uri downloadUri;
                        if (Uri.TryCreate(parts[2], UriKind.Absolute, out downloadUri)
                            && (downloadUri.Scheme == Uri.UriSchemeHttp || downloadUri.Scheme == Uri.UriSchemeHttps))
                        {
                            Process.Start(parts[2]);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
                CloseForm();
            }
            else
            {
                MessageBox.Show(AppStrings.GetString(ResourceStrings.DecodeString(-1654729102)), AppStrings.GetString(ResourceStrings.DecodeString(-1654729212)));
                CloseForm();
            }
        }
        catch (Exception)
        {
            MessageBox.Show(AppStrings.GetString(ResourceStrings.DecodeString(-1654729105)));
            CloseForm();
        }
    }

    private void DownloadUpdate(object state)
    {
        WebClient client = new WebClient();
        Uri uri = new Uri(updateUrl);
        client.Proxy = null;
        client.DownloadStringCompleted += new DownloadStringCompletedEventHandler(OnDownloadCompleted);
        client.DownloadStringAsync(uri);
    }

    public void CloseForm()
    {
        if (this.InvokeRequired)
        {
            this.BeginInvoke(new Callback(CloseForm));
        }
        else
        {
            Close();
        }
    }

    private void UpdateCheckForm_Shown(object sender, System.EventArgs e)
    {
        new DownloadHandler(DownloadUpdate).BeginInvoke(this, null, null);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.progressBar = new ProgressBar();
        this.lblStatus = new Label();
        this.SuspendLayout();
        // 
        // progressBar
        // 
        this.progressBar.Anchor = AnchorStyles.None;
        this.progressBar.Location = new Point(23, 40);
        this.progressBar.Margin = new Padding(0);
        this.progressBar.MarqueeAnimationSpeed = 30;
        this.progressBar.Name = ResourceStrings.DecodeString(-1654729123);
        this.progressBar.Size = new Size(240, 23);
        this.progressBar.Style = ProgressBarStyle.Marquee;
        this.progressBar.TabIndex = 0;
        // 
        // lblStatus
        // 
        this.lblStatus.AutoSize = true;
        this.lblStatus.Location = new Point(23, 14);
        this.lblStatus.Margin = new Padding(0);
        this.lblStatus.Name = ResourceStrings.DecodeString(-1654729144);
        this.lblStatus.Size = new Size(101, 13);
        this.lblStatus.TabIndex = 1;
        this.lblStatus.Text = AppStrings.GetString(ResourceStrings.DecodeString(-1654729283));
        // 
        // UpdateCheckForm
        // 
        this.AutoScaleDimensions = new SizeF(6F, 13F);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.ClientSize = new Size(284, 74);
        this.Controls.Add(this.lblStatus);
        this.Controls.Add(this.progressBar);
        this.FormBorderStyle = FormBorderStyle.FixedSingle;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = ResourceStrings.DecodeString(-1654729322);
        this.ShowIcon = false;
        this.ShowInTaskbar = false;
        this.SizeGripStyle = SizeGripStyle.Hide;
        this.StartPosition = FormStartPosition.CenterScreen;
        this.Text = AppStrings.GetString(ResourceStrings.DecodeString(-1654729212));
        this.Shown += new EventHandler(this.UpdateCheckForm_Shown);
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    public delegate void DownloadHandler(object state);
}
