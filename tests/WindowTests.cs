/*
 * DownloadWindow as a user drives it under Xvfb: controls found by their text and clicked on the
 * window's thread, modal dialogs (forms in Application.OpenForms under Mono) answered the same way.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class WindowTests
{
    [Fact]
    public void DownloadRefusesARelativeFolderThenEndsVerifiedAfterOpeningExplorer()
    {
        string folder = Host.Folder();
        DownloadWindow window = Open();
        Label state = Find<Label>(window, "下载完成后解压安装包，运行其中的启动程序。");
        TextBox directory = window.Controls.OfType<TextBox>().Single();
        window.Invoke(new Action(() => directory.Text = "relative"));
        Click(window, "开始下载");
        Answer(window, "保存目录无效", null, "OK");
        window.Invoke(new Action(() => directory.Text = folder));
        Click(window, "开始下载");
        Until(() => state.Text == "下载完成并通过校验。请解压安装包后运行启动程序。", () => state.Text);
        Assert.Equal(Release.Load().Full.Sha256, Install.HashFile(Path.Combine(folder, "taldaria-workbench-v1.3.0-win-x64.zip")));
        window.Invoke(new Action(window.Close));
    }

    [Fact]
    public void UpdateAppliesThePackageRestartsTheWorkbenchAndCloses()
    {
        string root = Host.Workbench("1.2.0");
        DownloadWindow window = Open();
        Label state = Find<Label>(window, "下载完成后解压安装包，运行其中的启动程序。");
        Click(window, "更新已有工作台");
        Answer(window, "选择原来的 TaldariaWorkbench.exe", Path.Combine(root, "TaldariaWorkbench.exe"), "Open");
        Answer(window, "晨光工作台", null, "OK");
        Until(() => window.IsDisposed, () => state.Text);
        Assert.Equal("已更新至 V1.3.0", state.Text);
        Assert.Equal(new Version(1, 3, 0), Install.Installed(root));
    }

    /// <summary>
    /// Mono's WinForms posts every await continuation to the thread that made the process's first
    /// control, so all windows here share one UI thread, as in one run of the program.
    /// </summary>
    static readonly Control Anchor = StartUiThread();

    static Control StartUiThread()
    {
        Control anchor = null;
        var ready = new ManualResetEventSlim();
        var ui = new Thread(() => { anchor = new Control(); anchor.Handle.ToString(); ready.Set(); Application.Run(); });
        ui.SetApartmentState(ApartmentState.STA);
        ui.IsBackground = true;
        ui.Start();
        ready.Wait();
        return anchor;
    }

    static DownloadWindow Open()
    {
        return (DownloadWindow)Anchor.Invoke(new Func<DownloadWindow>(() => { var window = new DownloadWindow(); window.Show(); return window; }));
    }

    static T Find<T>(Control parent, string text) where T : Control
    {
        return parent.Controls.OfType<T>().Single(control => control.Text == text);
    }

    /// <summary>
    /// Posted rather than invoked, since a click may open a modal dialog that waits for the test.
    /// </summary>
    static void Click(Form form, string text)
    {
        form.BeginInvoke(new Action(() => Find<Button>(form, text).PerformClick()));
    }

    /// <summary>
    /// Waits for the modal dialog with this caption, types the file name if one is given, clicks
    /// the button and waits until the dialog has closed, as a user would before going on.
    /// </summary>
    static void Answer(Form window, string caption, string file, string button)
    {
        Form dialog = null;
        Func<Form> open = () => (Form)window.Invoke(new Func<Form>(() => Application.OpenForms.Cast<Form>().FirstOrDefault(form => form != window && form.Text == caption)));
        Until(() => (dialog = open()) != null, () => caption);
        if (file != null) window.Invoke(new Action(() => dialog.Controls.OfType<ComboBox>().First(box => box.Text == "").Text = file));
        Click(dialog, button);
        Until(() => open() == null, () => caption);
    }

    static void Until(Func<bool> done, Func<string> state)
    {
        var timer = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(timer.Elapsed.TotalSeconds < 60, "Timed out at: " + state());
            Thread.Sleep(50);
        }
    }
}
