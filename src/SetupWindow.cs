/*
 * Shows a fixed-size dialog that collects an install folder, runs Setup.Install on a worker thread
 * and then, on the next click, optionally calls Setup.Start before closing. Progress callbacks
 * from the worker are posted back to the UI thread to move the bar and update the status label.
 * Two flags drive the flow: working blocks closing while the task runs, and done turns the install
 * button into a finish button.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class SetupWindow : Form
{
    private readonly TextBox directory = new TextBox();
    private readonly Button install = new Button();
    private readonly Button browse = new Button();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly Label status;
    private readonly CheckBox run = new CheckBox();
    /// <summary>
    /// True only from the start of an install click until its finally block; FormClosing reads it
    /// to refuse closing mid-install.
    /// </summary>
    private bool working;
    /// <summary>
    /// Set only after Setup.Install returns without throwing and never cleared, so a failed run
    /// leaves the form ready to retry.
    /// </summary>
    private bool done;

    public SetupWindow(string dir)
    {
        Text = "RALVANEX 登录器安装 · 76";
        ClientSize = new Size(620, 390);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(18, 11, 12);
        ForeColor = Color.FromArgb(236, 220, 215);
        Font = new Font("Microsoft YaHei UI", 9f);
        // If the embedded icon resource is absent the stream is null and the default form icon
        // stays.
        using (Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher.ico")) { if (icon != null) Icon = new Icon(icon); }

        AddLabel("RALVANEX", 28, 24, 550, 52, 26f, Color.FromArgb(229, 150, 129));
        AddLabel("生存竞技启动器  /  正式版 76", 30, 82, 550, 30, 12f, ForeColor);
        AddLabel("支持 64 位 Windows 10（1809 及以上）和 Windows 11\n自带 .NET 运行组件；首次启动按需下载浏览器组件。", 30, 120, 560, 48, 9f, Color.FromArgb(169, 148, 143));
        AddLabel("安装位置", 30, 181, 560, 24, 9f, ForeColor);
        directory.Text = dir;
        directory.Location = new Point(30, 210); directory.Size = new Size(448, 26);
        directory.BackColor = Color.FromArgb(35, 24, 25); directory.ForeColor = ForeColor; directory.BorderStyle = BorderStyle.FixedSingle;
        Controls.Add(directory);
        browse.Text = "浏览…"; browse.Location = new Point(490, 207); browse.Size = new Size(98, 30); Style(browse); Controls.Add(browse);
        browse.Click += delegate {
            // The dialog opens at the current text; cancelling leaves the text unchanged.
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { SelectedPath = directory.Text, Description = "选择登录器安装位置" })
            if (dialog.ShowDialog(this) == DialogResult.OK) directory.Text = dialog.SelectedPath;
        };
        progress.Location = new Point(30, 252); progress.Size = new Size(558, 8); progress.Style = ProgressBarStyle.Continuous; Controls.Add(progress);
        status = AddLabel("安装过程会保留已有游戏文件和账号设置。", 30, 268, 558, 34, 9f, Color.FromArgb(169, 148, 143));
        run.Text = "完成后启动登录器"; run.Checked = true; run.Location = new Point(30, 328); run.Size = new Size(220, 28); Controls.Add(run);
        install.Text = "安 装"; install.Location = new Point(410, 317); install.Size = new Size(178, 44); Style(install);
        install.BackColor = Color.FromArgb(167, 69, 50); Controls.Add(install);
        install.Click += async delegate {
            // After a successful install, the same button starts the installed launcher when the
            // box is ticked and closes the form.
            if (done) { if (run.Checked) Setup.Start(directory.Text); Close(); return; }
            working = true; install.Enabled = false; browse.Enabled = false; directory.Enabled = false; run.Enabled = false;
            // The path is read here on the UI thread so the worker only sees a string and never
            // touches the TextBox.
            string path = directory.Text;
            try {
                // BeginInvoke queues each update without waiting; p must lie within the bar's
                // default 0 to 100 range or setting Value throws on the UI thread.
                await Task.Run(delegate { Setup.Install(path, delegate(int p, string m) { this.BeginInvoke(new Action(delegate { progress.Value = p; status.Text = m; })); }); });
                // On success the folder field and browse button stay disabled by the finally
                // block, so the path later passed to Setup.Start matches the one installed.
                done = true; install.Text = "完 成"; status.Text = "安装完成，可以登录账号。";
            } catch (Exception error) { status.Text = error.Message; MessageBox.Show(this, error.Message, "安装未完成", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { working = false; install.Enabled = true; run.Enabled = true; if (!done) { browse.Enabled = true; directory.Enabled = true; } }
        };
        // Cancels every close attempt, including the title-bar button, while working is true.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (working) e.Cancel = true; };
    }

    /// <summary>
    /// Returns the label so the constructor can keep the status label for later updates.
    /// </summary>
    private Label AddLabel(string text, int x, int y, int w, int h, float size, Color color) { Label label = new Label { Text = text, Location = new Point(x, y), Size = new Size(w, h), Font = new Font("Microsoft YaHei UI", size), ForeColor = color }; Controls.Add(label); return label; }
    /// <summary>
    /// Shared flat look for both buttons; install overrides BackColor afterwards.
    /// </summary>
    private void Style(Button b) { b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = Color.FromArgb(91, 55, 49); b.BackColor = Color.FromArgb(48, 29, 29); b.ForeColor = ForeColor; b.Cursor = Cursors.Hand; }
}
