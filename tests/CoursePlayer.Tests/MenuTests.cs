using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.Http;
using System.Windows.Forms;
using AxWMPLib;
using CefSharp.WinForms;
using Microsoft.Win32;
using Xunit;

namespace CoursePlayer.Tests
{
    public class MenuTests
    {
        private static void Menu(MainForm form, string handler) => Ui.Run(() => Ui.Call(form, handler, form, EventArgs.Empty));

        private static readonly string StubData = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/data/");
        private static readonly string Versions = File.ReadAllText(StubData + "versions.json");

        /// <summary>The stand-in's getCoursePlatformVersion answers this version and ForceUpdate list.</summary>
        private static void ServeVersion(string version, string force) => File.WriteAllText(StubData + "versions.json", Versions.Replace(
            "\"VersionNum\": \"1.0.0\", \"ReleaseDate\": \"2026-01-10T00:00:00\", \"ForceUpdate\": \"\"",
            "\"VersionNum\": \"" + version + "\", \"ReleaseDate\": \"2026-01-10T00:00:00\", \"ForceUpdate\": \"" + force + "\""));

        /// <summary>CheckPlatformNewVersion as the start (menu false) or the help menu (true) calls it.</summary>
        private static bool CheckVersion(MainForm form, bool menu)
        {
            object[] args = { false, menu };
            Ui.Run(() => typeof(MainForm).GetMethod("CheckPlatformNewVersion").Invoke(form, args));
            return (bool)args[0];
        }

        /// <summary>
        /// Counts the program's Application.Exit calls: the form refuses to close for them, which
        /// keeps the tests' UI thread alive.
        /// </summary>
        private static Func<int> CountExits(MainForm form)
        {
            int exits = 0;
            Ui.Run(() => form.FormClosing += (s, e) =>
            {
                if (e.CloseReason != CloseReason.ApplicationExitCall) return;
                e.Cancel = true;
                exits++;
            });
            return () => exits;
        }

        /// <summary>工具 > 选项 saves the PDF and web page open methods, and shows them again.</summary>
        [Fact]
        public void OptionsSaveTheOpenMethods()
        {
            MainForm form = Session.OpenWithSeries();
            try
            {
                string shown = null;
                Ui.OnDialog = dialog =>
                {
                    if (!(dialog is OptionForm)) return false;
                    shown = Ui.Find<RadioButton>(dialog, "rbPdfPictures").Checked + "|" + Ui.Find<RadioButton>(dialog, "rbUrlPlayer").Checked;
                    Ui.Find<RadioButton>(dialog, "rbPdfViewer").Checked = true;
                    Ui.Find<RadioButton>(dialog, "rbUrlBrowser").Checked = true;
                    Ui.Find<Button>(dialog, "btnOK").PerformClick();
                    return true;
                };
                Menu(form, "选项ToolStripMenuItem_Click");
                Assert.Equal("True|True", shown);
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Session.RegistryKey))
                {
                    Assert.Equal("1", key.GetValue("PdfOpenMethod"));
                    Assert.Equal("System Default Browser", key.GetValue("UrlOpenMethod"));
                }
                Menu(form, "toolStripBtnOption_Click");
                Assert.Equal("False|False", shown);
            }
            finally
            {
                Session.Close(form);
            }
        }

        /// <summary>
        /// 帮助: About shows the program and its version, 关于本电脑 the system (Windows version
        /// unknown here), and the update check finds no newer version on the stand-in.
        /// </summary>
        [Fact]
        public void HelpMenuShowsAboutComputerAndVersion()
        {
            MainForm form = Session.OpenWithSeries();
            try
            {
                string about = null;
                Ui.OnDialog = dialog =>
                {
                    if (!(dialog is About)) return false;
                    about = Ui.Find<Label>(dialog, "lblName").Text;
                    dialog.DialogResult = DialogResult.OK;
                    return true;
                };
                Menu(form, "关于蜂堡课程平台ToolStripMenuItem_Click");
                Assert.Equal("蜂堡课程平台  版本 1.0.0.0", about);

                Menu(form, "关于本电脑ToolStripMenuItem_Click");
                Assert.Equal("当前电脑为" + (Environment.Is64BitOperatingSystem ? "64" : "32") + "位系统，Windows 未知", Ui.Messages.Last());

                Menu(form, "检测是否有新版本ToolStripMenuItem_Click");
                Assert.Equal("没有发现新版本！", Ui.Messages.Last());
            }
            finally
            {
                Session.Close(form);
            }
        }

        private const string Assistant = "Software\\Jallatra\\大秋助教", CloudDisk = "Software\\Jallatra\\CloudDisk";

        /// <summary>
        /// The installed assistant and cloud disk start; the assistant and the cloud disk offer their downloads
        /// when no installed program is registered; the learning-card, CES, CMS and lecture-hall pages go to the system browser,
        /// which cannot start here.
        /// </summary>
        [Fact]
        public void OtherProductsOfferDownloadsAndPages()
        {
            MainForm form = Session.OpenWithSeries();
            try
            {
                // An installed program is started from the folder that the registry names.
                foreach (var (key, program, handler) in new[] { (Assistant, "ShibaAssistantWPF.exe", "大秋助教ToolStripMenuItem_Click"), (CloudDisk, "云盘.exe", "btnStartCloudDisk_Click") })
                {
                    string folder = Path.Combine(Path.GetTempPath(), "program-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(folder);
                    File.WriteAllText(Path.Combine(folder, program), "#!/bin/sh\ntouch started\n");
                    System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(folder, program)).WaitForExit();
                    using (RegistryKey installed = Registry.CurrentUser.CreateSubKey(key)) installed.SetValue("InstallDirectory", folder);
                    Menu(form, handler);
                    Assert.True(Ui.WaitFor(() => File.Exists(Path.Combine(folder, "started"))));
                    Assert.Empty(Ui.Messages);
                    Registry.CurrentUser.DeleteSubKeyTree(key);
                }

                Ui.MessageAnswer = DialogResult.Cancel;
                Menu(form, "大秋助教ToolStripMenuItem_Click");
                Assert.Equal("未找到大秋助教启动文件！点击确定按钮开始下载，下载后请自行安装。", Ui.Messages.Last());
                Menu(form, "btnStartCloudDisk_Click");
                Assert.Equal("未找到蜂堡云盘启动文件！点击确定按钮开始下载，下载后请自行安装。", Ui.Messages.Last());
                foreach (string page in new[] { "toolStripBtnCardManage_Click", "toolStripBtnEvaluateManage_Click", "toolStripBtnCMS_Click", "btnStartNormeRo_Click" })
                {
                    Ui.Messages.Clear();
                    Menu(form, page);
                    Assert.StartsWith("无法在系统默认浏览器打开网页！", Ui.Messages.Single());
                }
            }
            finally
            {
                Session.Close(form);
            }
        }

        /// <summary>
        /// The embedded browser's back and forward follow its history; a new window needs the
        /// system browser; a page's download reports its end or error.
        /// </summary>
        [Fact]
        public void EmbeddedBrowserGoesBackAndForward()
        {
            MainForm form = Session.OpenWithSeries();
            try
            {
                var chromium = Ui.Run(() => (ChromiumWebBrowser)Ui.Get<WebBrowser>(form, "webBrowser1").Controls[0]);
                Ui.Run(() => { chromium.Load("https://www.coursehub.example/a"); chromium.Load("https://www.coursehub.example/b"); });
                Menu(form, "toolStripBtnBack_Click");
                Assert.Equal("https://www.coursehub.example/a", Ui.Get<string>(form, "currentUrl"));
                Menu(form, "toolStripBtnForward_Click");
                Assert.Equal("https://www.coursehub.example/b", Ui.Get<string>(form, "currentUrl"));
                Menu(form, "toolStripBtnNewWindow_Click");
                Assert.Equal("无法在系统默认浏览器打开网页！", Ui.Messages.Last());

                // A page's download goes to the chosen file and reports its end, or its error.
                foreach (var (name, message) in new[] { ("notice.txt", "下载完毕！"), ("gone.txt", "下载文件时出错：") })
                {
                    string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                    Ui.OnDialog = dialog => Ui.SaveAs(dialog, target);
                    int shown = Ui.Messages.Count;
                    var item = new CefSharp.DownloadItem { SuggestedFileName = name, OriginalUrl = "http://files.normero.example/normero/" + name };
                    Ui.Run(() => chromium.DownloadHandler.OnBeforeDownload(chromium, null, item, null));
                    Assert.True(Ui.WaitFor(() => Ui.Messages.Count > shown), name);
                    Assert.StartsWith(message, Ui.Messages.Last());
                    Assert.Equal(name == "notice.txt", File.Exists(target) && new FileInfo(target).Length > 0);
                }
            }
            finally
            {
                Session.Close(form);
            }
        }

        /// <summary>
        /// The local control service plays and pauses the player over HTTP on its localhost port,
        /// opens a lesson in the course tree and a material beside it; an unknown path changes nothing.
        /// </summary>
        [Fact]
        public void LocalControlServicePlaysAndPauses()
        {
            MainForm form = Session.OpenWithSeries();
            try
            {
                AxWindowsMediaPlayer player = Ui.Get<AxWindowsMediaPlayer>(form, "axWindowsMediaPlayer1");
                string video = Path.Combine(Path.GetTempPath(), "control.mp4");
                File.WriteAllText(video, "video");
                Ui.Run(() => { player.URL = video; player.Ctlcontrols.pause(); });
                using (var client = new HttpClient(new HttpClientHandler { UseProxy = false }))
                {
                    string Get(string path) => client.GetStringAsync("http://localhost:18088" + path).Result;
                    Assert.Equal("ok", Get("/api/course/play"));
                    Assert.Equal(WMPLib.WMPPlayState.wmppsPlaying, Ui.Run(() => player.playState));
                    Assert.Equal("ok", Get("/api/course/pause"));
                    Assert.Equal(WMPLib.WMPPlayState.wmppsPaused, Ui.Run(() => player.playState));
                    Assert.Equal("ok", Get("/api/course/unknown"));
                    Assert.Equal(WMPLib.WMPPlayState.wmppsPaused, Ui.Run(() => player.playState));
                    Assert.Equal("ok", Get("/api/course/open?courseId=" + Uri.EscapeDataString("教师备课") + "&lessonName=1"));
                    Assert.Equal("教师备课 第1节", Ui.Run(() => Ui.Get<TreeView>(form, "treeView1").SelectedNode.Text));
                    Assert.Equal("ok", Get("/api/course/play_textbook?coursewareName=" + Uri.EscapeDataString("备课说明")));
                    Assert.Equal("备课说明", Ui.Run(() => Ui.Get<TreeView>(form, "treeView1").SelectedNode.Text));
                    Assert.Equal("点击鼠标右键可下载", Ui.Run(() => Ui.Get<Label>(form, "lblProgress").Text));
                }
            }
            finally
            {
                Session.Close(form);
            }
        }

        /// <summary>课程管理 > 退出 deletes the decrypted copies, and asks first while a download runs.</summary>
        [Fact]
        public void ExitAsksWhileDownloadingAndDeletesDecryptedCopies()
        {
            MainForm form = Session.OpenWithSeries();
            try
            {
                string copy = Path.Combine(MainForm.AppTempFolder, "abc_decrypt.tmp");
                File.WriteAllText(copy, "decrypted");
                Ui.Run(() => Ui.Get<Label>(form, "lblProgress").Text = "下载进度：40%");
                Ui.MessageAnswer = DialogResult.Cancel;
                Menu(form, "退出ToolStripMenuItem_Click");
                Assert.Equal("有文件在下载中，继续退出将停止下载。您确定要继续吗？", Ui.Messages.Last());
                Assert.False(File.Exists(copy));
                Assert.True(Ui.Run(() => form.Visible));

                Ui.MessageAnswer = DialogResult.OK;
                Menu(form, "退出ToolStripMenuItem_Click");
                Assert.True(Ui.WaitFor(() => form.IsDisposed || !form.Visible));
            }
            finally
            {
                Session.Close(form);
            }
        }
    
        /// <summary>
        /// The update check's rules against the stand-in's version: a newer minor version is
        /// offered, a newer build only on the menu's check, and a school listed in ForceUpdate is
        /// not prompted when nothing is newer; a newer curriculum reopens the course centre.
        /// </summary>
        [Fact]
        public void UpdateCheckComparesVersions()
        {
            MainForm form = Session.OpenWithSeries();
            try
            {
                Ui.MessageAnswer = DialogResult.No;

                ServeVersion("1.1.0", "");
                Assert.True(CheckVersion(form, false));
                Assert.Equal("发现新版本！是否立即下载并安装？", Ui.Messages.Last());

                Ui.Messages.Clear();
                ServeVersion("1.0.1", "");
                Assert.True(CheckVersion(form, false));
                Assert.Empty(Ui.Messages);
                CheckVersion(form, true);
                Assert.Equal("发现新版本！是否立即下载并安装？", Ui.Messages.Last());

                Ui.Messages.Clear();
                ServeVersion("1.0.0", "COS1001");
                Assert.False(CheckVersion(form, true));
                Assert.Empty(Ui.Messages);

                // The curriculum check reopens the course centre only for a newer series version.
                int centre = 0;
                Ui.OnDialog = dialog => { centre += dialog is CurriculumCenterForm ? 1 : 0; dialog.DialogResult = DialogResult.Cancel; return true; };
                Ui.Run(() => Ui.Call(form, "CheckCurriculumNewVersion"));
                Assert.Equal(0, centre);
                File.WriteAllText(StubData + "versions.json", Versions.Replace("\"VersionNum\": \"1.0\",", "\"VersionNum\": \"1.1\","));
                Ui.Run(() => Ui.Call(form, "CheckCurriculumNewVersion"));
                Assert.Equal(1, centre);
            }
            finally
            {
                File.WriteAllText(StubData + "versions.json", Versions);
                Session.Close(form);
            }
        }

        /// <summary>
        /// A forced update (the school listed in ForceUpdate, or a newer major version) cannot be
        /// declined: No, or Yes without choosing a file, ends the program; with a file chosen the
        /// installer downloads and the program ends after saying how to install it.
        /// </summary>
        [Fact]
        public void ForcedUpdateEndsTheProgramUnlessDownloaded()
        {
            MainForm form = Session.OpenWithSeries();
            string target = Path.Combine(Path.GetTempPath(), "installer-" + Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                Func<int> exits = CountExits(form);
                const string forced = "发现新版本！请下载并安装，否则系统无法使用。现在立即开始下载吗？";
                Ui.MessageAnswer = DialogResult.No;
                ServeVersion("1.0.1", "COS1001");
                CheckVersion(form, false);
                Assert.Equal(new[] { forced }, Ui.Messages);
                Assert.Equal(1, exits());

                Ui.Messages.Clear();
                Ui.MessageAnswer = DialogResult.Yes;
                ServeVersion("2.0.0", "");
                CheckVersion(form, false);
                Assert.Equal(new[] { forced, "在安装新版本之前，系统无法使用！" }, Ui.Messages);
                Assert.Equal(2, exits());

                Ui.Messages.Clear();
                Ui.OnDialog = dialog => Ui.SaveAs(dialog, target);
                CheckVersion(form, false);
                Assert.True(Ui.WaitFor(() => exits() == 3));
                Assert.Equal(forced, Ui.Messages.First());
                Assert.StartsWith("文件下载成功！解压缩后双击目录下的‘蜂堡课程平台安装程序.exe’文件即可完成安装！", Ui.Messages.Last());
                Assert.Equal((byte)'P', File.ReadAllBytes(target)[0]);
            }
            finally
            {
                File.WriteAllText(StubData + "versions.json", Versions);
                Session.Close(form);
            }
        }
    
        /// <summary>
        /// The assistant's installer is offered, saved where the user chooses with the download
        /// panel shown meanwhile, and the panel goes away when the download completes; the same
        /// for 课程管理 > 未来思维 > 下载蜂堡未来思维互动平台.
        /// </summary>
        [Fact]
        public void InstallerDownloadsToTheChosenFile()
        {
            MainForm form = Session.OpenWithSeries();
            string target = Path.Combine(Path.GetTempPath(), "assistant-" + Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                Ui.OnDialog = dialog => Ui.SaveAs(dialog, target);
                Menu(form, "toolStripBtnShiba_Click");
                Assert.Equal("未找到大秋助教启动文件！点击确定按钮开始下载，下载后请自行安装。", Ui.Messages.Last());
                GroupBox panel = Ui.Get<GroupBox>(form, "groupBoxDownload");
                Assert.True(Ui.WaitFor(() => File.Exists(target) && new FileInfo(target).Length > 0 && !panel.Visible));
                Assert.Equal((byte)'P', File.ReadAllBytes(target)[0]);

                Ui.OnDialog = dialog => Ui.SaveAs(dialog, target + ".zip");
                Menu(form, "下载蜂堡未来思维互动平台ToolStripMenuItem_Click");
                Assert.True(Ui.WaitFor(() => File.Exists(target + ".zip") && new FileInfo(target + ".zip").Length > 0 && !panel.Visible));
            }
            finally
            {
                Session.Close(form);
            }
        }

        /// <summary>
        /// The download panel's cancel button stops a running installer download after asking, and
        /// a failed download says so (not that it succeeded); both give the tree back.
        /// </summary>
        [Fact]
        public void InstallerDownloadFailsOrIsCancelled()
        {
            string installers = File.ReadAllText(StubData + "installers.json");
            MainForm form = Session.OpenWithSeries();
            string target = Path.Combine(Path.GetTempPath(), "assistant-" + Guid.NewGuid().ToString("N") + ".zip");
            var holding = new TcpListener(IPAddress.Loopback, 0);
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            try
            {
                GroupBox panel = Ui.Get<GroupBox>(form, "groupBoxDownload");
                Ui.OnDialog = dialog => Ui.SaveAs(dialog, target);
                // A proxy that takes the request and never answers keeps the download running.
                holding.Start();
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)holding.LocalEndpoint).Port);
                Menu(form, "toolStripBtnShiba_Click");
                var request = holding.AcceptTcpClientAsync();
                Assert.True(request.Wait(20000));
                Assert.True(Ui.Run(() => panel.Visible));
                Ui.Messages.Clear();
                Ui.MessageAnswer = DialogResult.Yes;
                Menu(form, "button1_Click");
                Assert.True(Ui.WaitFor(() => !panel.Visible));
                Assert.Equal(new[] { "是否要取消下载？" }, Ui.Messages);
                Assert.True(Ui.Run(() => Ui.Get<TreeView>(form, "treeView1").Visible));
                request.Result.Close();
                WebRequest.DefaultWebProxy = proxy;

                Ui.Messages.Clear();
                Ui.MessageAnswer = DialogResult.OK;
                Ui.OnDialog = dialog => Ui.SaveAs(dialog, target + ".zip"); // a new file: no overwrite question
                File.WriteAllText(StubData + "installers.json", installers.Replace("\"大秋助教安装程序.zip\"", "\"gone.zip\""));
                Menu(form, "toolStripBtnShiba_Click");
                Assert.True(Ui.WaitFor(() => Ui.Messages.Count == 2 && !panel.Visible));
                Assert.StartsWith("下载出错：", Ui.Messages.Last());
                Assert.True(Ui.Run(() => Ui.Get<TreeView>(form, "treeView1").Visible));
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
                holding.Stop();
                File.WriteAllText(StubData + "installers.json", installers);
                Session.Close(form);
            }
        }
    }
}
