/*
 * Shows a fixed-size dialog for either downloading the newest installer package into a chosen
 * folder or updating an existing installation in place. All work runs from the download button's
 * handler: it checks the path, loads the release on a pool thread, and then either runs a fresh
 * FastDownload or, in update mode, has an Install job fetch, apply and restart. Progress callbacks
 * come from worker threads and are marshalled to the UI thread. The busy flag blocks re-entry and
 * window closing, and pausing cancels the active engine, which surfaces as
 * OperationCanceledException.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class DownloadWindow : Form
{
    private readonly TextBox directory;
    private readonly Label state;
    private readonly Label progressText;
    private readonly ProgressBar progress;
    private readonly Button download;
    private readonly Button browse;
    private readonly Button pause;
    private readonly Button upgrade;
    /// <summary>
    /// Engine that pause and closing can cancel; set directly for plain downloads or through the
    /// Fetch callback for updates, and cleared once the transfer ends.
    /// </summary>
    private FastDownload active;
    /// <summary>
    /// Folder of an existing installation; non-null means update mode, and choosing a new folder
    /// clears it.
    /// </summary>
    private string root;
    private bool busy;

    internal DownloadWindow()
    {
        directory = new TextBox();
        state = new Label();
        progressText = new Label();
        progress = new ProgressBar();
        download = new Button();
        browse = new Button();
        pause = new Button();
        upgrade = new Button();
        Text = "晨光工作台 · 加速下载";
        ClientSize = new Size(610, 350);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Microsoft YaHei UI", 10);
        BackColor = Color.White;
        // The extracted icon is disposed by the using block, so the form keeps a clone.
        using (var icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)) if (icon != null) Icon = (Icon)icon.Clone();
        var title = new Label { Text = "下载晨光工作台", Bounds = new Rectangle(25, 22, 560, 35), Font = new Font(Font.FontFamily, 17, FontStyle.Bold), ForeColor = Color.FromArgb(46, 58, 112) };
        var summary = new Label { Text = "新电脑选择“开始下载”。已有工作台可直接更新，保留本机资料。", Bounds = new Rectangle(25, 66, 560, 28) };
        var location = new Label { Text = "保存位置", Bounds = new Rectangle(25, 105, 560, 27) };
        directory.Bounds = new Rectangle(25, 137, 438, 30);
        directory.Text = Program.Downloads();
        browse.Text = "选择目录"; browse.Bounds = new Rectangle(475, 135, 110, 33);
        browse.Click += delegate
        {
            using (var dialog = new FolderBrowserDialog { Description = "选择工作台保存位置", SelectedPath = directory.Text })
                if (dialog.ShowDialog(this) == DialogResult.OK) { directory.Text = dialog.SelectedPath; root = null; download.Text = "开始下载"; }
        };
        // A maximum of 1000 gives tenth-of-a-percent steps, so 250 of 1000 bytes shows as 250.
        progress.Bounds = new Rectangle(25, 189, 560, 20); progress.Maximum = 1000;
        progressText.Text = "连接官网获取最新版 · 支持暂停续传";
        progressText.Bounds = new Rectangle(25, 216, 560, 24);
        state.Text = "下载完成后解压安装包，运行其中的启动程序。";
        state.Bounds = new Rectangle(25, 245, 560, 45);
        download.Text = "开始下载"; download.Bounds = new Rectangle(370, 301, 215, 35);
        download.BackColor = Color.FromArgb(93, 105, 235); download.ForeColor = Color.White;
        pause.Text = "暂停"; pause.Bounds = new Rectangle(245, 301, 110, 35); pause.Enabled = false;
        // Only requests cancellation; the awaiting handler ends through its
        // OperationCanceledException branch.
        pause.Click += delegate { if (active != null) { state.Text = "正在暂停，下载进度会保留…"; active.Cancel(); } };
        upgrade.Text = "更新已有工作台"; upgrade.Bounds = new Rectangle(25, 301, 190, 35);
        upgrade.Click += delegate
        {
            using (var picker = new OpenFileDialog { Title = "选择原来的 TaldariaWorkbench.exe", Filter = "晨光工作台|TaldariaWorkbench.exe", CheckFileExists = true })
            {
                if (picker.ShowDialog(this) != DialogResult.OK) return;
                root = Path.GetDirectoryName(picker.FileName);
                directory.Text = root;
                download.Text = "继续更新";
                // Reuses the download handler, which now sees root set and takes the update path.
                download.PerformClick();
            }
        };
        download.Click += async delegate
        {
            if (busy) return;
            string destination;
            // GetFullPath would silently resolve a relative path against the current directory, so
            // the raw text must also be rooted; invalid paths throw and are shown as a message.
            try { destination = Path.GetFullPath(directory.Text); if (!Path.IsPathRooted(directory.Text)) throw new IOException("请选择完整的保存路径。"); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "保存目录无效", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Controls are locked before the first await so a second click or folder change cannot
            // overlap a run.
            busy = true; upgrade.Enabled = download.Enabled = browse.Enabled = directory.Enabled = false; pause.Enabled = false;
            // initial stays -1 until the first report arrives.
            Stopwatch timer = Stopwatch.StartNew(); long initial = -1;
            Action<long, long> report = delegate(long done, long total)
            {
                // Reports arrive on worker threads; BeginInvoke posts the update without blocking
                // the download.
                BeginInvoke(new Action(delegate
                {
                    // The first report records bytes already on disk from a resumed run and
                    // restarts the timer, so speed counts only this session: resuming at 40 MB and
                    // reaching 60 MB two seconds later shows 10 MB/s.
                    if (initial < 0) { initial = done; timer.Restart(); }
                    progress.Value = (int)Math.Min(1000, 1000.0 * done / total);
                    double seconds = timer.Elapsed.TotalSeconds, speed = seconds > 0 ? (done - initial) / 1000000.0 / seconds : 0;
                    progressText.Text = string.Format(CultureInfo.InvariantCulture, "{0:F1}%   {1:F1} / {2:F1} MB   {3:F2} MB/s", 100.0 * done / total, done / 1000000.0, total / 1000000.0, speed);
                    state.Text = done == total ? "下载已完成，正在合并并校验完整安装包…" : "正在下载；暂停或关闭后可重新打开本工具继续。";
                }));
            };
            try
            {
                state.Text = "正在核验官网版本…";
                Release release = await Task.Run(Release.Load);
                DownloadTarget target = release.Full;
                Install job = null;
                if (root != null)
                {
                    Version installed = Install.Installed(root);
                    // Returning inside the try still runs the finally block, which unlocks the
                    // controls.
                    if (installed >= release.Version) { state.Text = "当前版本 V" + installed + " 已是最新。"; return; }
                    job = new Install(root, release); target = await Task.Run(delegate { return job.Select(); });
                    // The size is rounded up to whole megabytes, so 12.3 MB is shown as 13.
                    if (MessageBox.Show(this, "从 V" + installed + " 更新到 V" + release.Version + "，约 " + Math.Ceiling(target.Length / 1000000.0) + " MB。\n请保存工作并退出原工作台。更新成功后会重新打开工作台。", "晨光工作台", MessageBoxButtons.OKCancel) != DialogResult.OK) { state.Text = "已取消更新。"; return; }
                }
                pause.Enabled = true; state.Text = "正在连接下载服务器…";
                if (job != null)
                {
                    await Task.Run(delegate { return job.Fetch(target, delegate(FastDownload engine) { active = engine; }, report); });
                    // Pausing is turned off before applying, so only the fetch step can be
                    // cancelled.
                    pause.Enabled = false; active = null; state.Text = "正在校验并安装，请勿关闭或断电…";
                    await Task.Run(delegate { job.Apply(target, delegate { }); });
                    state.Text = "已更新至 V" + release.Version;
                    // Close is posted rather than called, so it runs after the finally block has
                    // cleared busy; otherwise the closing handler would refuse it.
                    Program.Restart(root); BeginInvoke(new Action(Close));
                    return;
                }
                active = new FastDownload(target, destination, report);
                string file = await Task.Run(delegate { return active.Run(); });
                state.Text = "下载已校验，正在打开文件位置…"; Program.OpenFolder(file);
                progress.Value = 1000; state.Text = "下载完成并通过校验。请解压安装包后运行启动程序。"; download.Text = "重新检查";
            }
            catch (OperationCanceledException) { state.Text = "下载已暂停，进度已保留。点击继续即可续传。"; download.Text = "继续下载"; }
            catch (Exception ex) { state.Text = "未完成，请检查网络、目录权限及工作台是否已退出。"; download.Text = "重试"; MessageBox.Show(this, ex.Message, "晨光工作台", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            finally
            {
                // In update mode the folder box stays locked because it shows the installation
                // folder.
                active = null; busy = false; upgrade.Enabled = download.Enabled = browse.Enabled = true; directory.Enabled = root == null; pause.Enabled = false;
            }
        };
        // While busy, the first close is refused and turned into a pause request; the window
        // closes only on a later attempt once the run has ended.
        FormClosing += delegate (object sender, FormClosingEventArgs args) { if (busy) { args.Cancel = true; if (active != null) active.Cancel(); if (active != null) state.Text = "正在暂停，保留进度后可以关闭窗口。"; } };
        Controls.AddRange(new Control[] { title, summary, location, directory, browse, progress, progressText, state, download, pause, upgrade });
    }
}
