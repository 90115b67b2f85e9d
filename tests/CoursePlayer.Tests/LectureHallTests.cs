using System;
using System.Drawing;
using System.Net;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AxWMPLib;
using Xunit;

namespace CoursePlayer.Tests
{
    public class LectureHallTests
    {
        private static string[] Roots(TreeView tree) => Ui.Run(() => tree.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray());

        private static string[] Items(ComboBox box) => Ui.Run(() => box.Items.Cast<object>().Select(i => box.GetItemText(i)).ToArray());

        private static void Select(MainForm form, string tab) =>
            Ui.Run(() => Ui.Get<TabControl>(form, "tabControl1").SelectedTab = Ui.Get<TabPage>(form, tab));

        private static void Choose(ComboBox box, string text) =>
            Ui.Run(() => box.SelectedIndex = box.Items.Cast<object>().Select(i => box.GetItemText(i)).ToList().IndexOf(text));

        /// <summary>
        /// Tab 我的讲堂: the halls, years and categories load; the refresh button builds the
        /// activity tree (undated, then by month with the ADT node), the lesson tree after 课,
        /// saves each to TreeCache, and 清空缓存 deletes the cache.
        /// </summary>
        [Fact]
        public void MyLectureHallBuildsAndCachesTrees()
        {
            MainForm form = Session.OpenWithSeries();
            try
            {
                Select(form, "tabPage2");
                ComboBox halls = Ui.Get<ComboBox>(form, "comboBox1"), years = Ui.Get<ComboBox>(form, "comboBox3"), types = Ui.Get<ComboBox>(form, "comboBox2");
                TreeView tree = Ui.Get<TreeView>(form, "treeView2");
                Button refresh = Ui.Get<Button>(form, "btnRefreshTreeView");
                Assert.Equal(new[] { "小班数学讲堂", "大班科学讲堂" }, Items(halls));
                Assert.Equal(new[] { "日期不挂钩", "2023", "2024", "2025", "2026", "2027" }, Items(years));
                Assert.Equal(new[] { "户外活动" }, Items(types));

                Ui.Run(() => Ui.Call(form, refresh.Name + "_Click", refresh, EventArgs.Empty));
                Assert.Equal(new[] { "亲子运动会" }, Roots(tree));

                Choose(years, "2026");
                Assert.Empty(Roots(tree));
                Assert.Equal(Color.DarkOrange, Ui.Run(() => refresh.BackColor));
                Ui.Run(() => Ui.Call(form, refresh.Name + "_Click", refresh, EventArgs.Empty));
                Assert.Equal(new[] { "2026-04" }, Roots(tree));
                TreeNode trip = Session.Find(tree, "春游");
                Assert.Equal(new[] { "活动视频", "ADT观察记录" }, Ui.Run(() => trip.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray()));
                Assert.True(File.Exists("TreeCache/COS1001-我的讲堂-小班数学讲堂-活-2026-户外活动.tree"));

                Ui.Run(() => Ui.Call(form, "btnCourse_Click", form, EventArgs.Empty));
                Assert.Equal(new[] { "数学课" }, Items(types));
                Ui.Run(() => Ui.Call(form, refresh.Name + "_Click", refresh, EventArgs.Empty));
                Assert.Equal(new[] { "2026-03", "2026-04" }, Roots(tree));
                Assert.Equal(5, Session.Find(tree, "认识数字").Nodes.Count);
                string cache = "TreeCache/COS1001-我的讲堂-小班数学讲堂-课-2026-数学课.tree";
                Assert.True(File.Exists(cache));

                Ui.Run(() => tree.Nodes.Clear());
                Ui.Run(() => Ui.Call(form, refresh.Name + "_Click", refresh, EventArgs.Empty));
                Assert.Equal(new[] { "2026-03", "2026-04" }, Roots(tree));

                Ui.Run(() => Ui.Call(form, "ItemClearCache_Click", form, EventArgs.Empty));
                Assert.False(File.Exists(cache));
            }
            finally
            {
                Session.Close(form);
            }
        }
    
        /// <summary>Tab 我的讲堂, year 2026, 课 mode, tree refreshed.</summary>
        private static void ShowMyLessons2026(MainForm form)
        {
            Select(form, "tabPage2");
            Choose(Ui.Get<ComboBox>(form, "comboBox3"), "2026");
            Ui.Run(() => Ui.Call(form, "btnCourse_Click", form, EventArgs.Empty));
            Ui.Run(() => Ui.Call(form, "btnRefreshTreeView_Click", form, EventArgs.Empty));
        }

        /// <summary>Opens tab 平台讲堂 the way the course centre does, with the first platform hall.</summary>
        private static MainForm OpenPlatformHall()
        {
            MainForm form = Session.OpenWithSeries();
            Session.ChooseInCurriculumCenter(2);
            Ui.Run(() => Ui.Call(form, "toolStripBtnCurriculumCenter_Click", form, EventArgs.Empty));
            return form;
        }

        private static void RightClick(MainForm form, string treeName, string node, string entry)
        {
            TreeView tree = Ui.Get<TreeView>(form, treeName);
            Session.Menu(form, treeName, treeName == "treeView2" ? "treeView2_MouseDown" : "treeView2_P3_MouseDown", Session.Find(tree, node), entry);
        }

        private static void LeftClick(MainForm form, string treeName, string node)
        {
            TreeView tree = Ui.Get<TreeView>(form, treeName);
            Session.Click(form, treeName, treeName == "treeView2" ? "treeView2_MouseDown" : "treeView2_P3_MouseDown", Session.Find(tree, node));
        }

        /// <summary>Runs a UI action while every request goes to a closed local port.</summary>
        private static void WithNetworkDown(Action action)
        {
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
            try { Ui.Run(action); }
            finally { WebRequest.DefaultWebProxy = proxy; }
        }

        private static void WaitBlack(MainForm form, string treeName, params string[] nodes)
        {
            TreeView tree = Ui.Get<TreeView>(form, treeName);
            Assert.True(Ui.WaitFor(() => nodes.All(n => Session.Find(tree, n).ForeColor != Color.LightGray)));
            System.Threading.Thread.Sleep(300);
            LeftClick(form, treeName, nodes[0]);
        }

        /// <summary>
        /// Tab 平台讲堂 with the platform halls: undated and dated lesson trees (a failed refresh
        /// saves no cache); a folder and a single material download into
        /// Courses/NORMERO&lt;COSNUM&gt; in the XOR coding and open as a picture list (the previous
        /// thumbnails released) and a text, and from the control service's play_* paths; a text
        /// or picture that the server lacks gives its error.
        /// </summary>
        [Fact]
        public void PlatformLectureHallTreesDownloadAndOpen()
        {
            MainForm form = OpenPlatformHall();
            try
            {
                ComboBox halls = Ui.Get<ComboBox>(form, "comboBox1_P3"), years = Ui.Get<ComboBox>(form, "comboBox3_P3"), types = Ui.Get<ComboBox>(form, "comboBox2_P3");
                TreeView tree = Ui.Get<TreeView>(form, "treeView2_P3");
                Button refresh = Ui.Get<Button>(form, "btnRefreshTreeView_P3");
                Assert.Equal(new[] { "平台美术讲堂", "平台音乐讲堂" }, Items(halls));
                Assert.Equal("平台美术讲堂", Ui.Run(() => halls.Text));
                Assert.Equal(new[] { "手工课" }, Items(types));
                Ui.Run(() => Ui.Call(form, refresh.Name + "_Click", refresh, EventArgs.Empty));
                Assert.Equal(new[] { "折纸" }, Roots(tree));
                string cache = "TreeCache/COS1001-平台讲堂-平台美术讲堂-课-日期不挂钩-手工课.tree";
                Assert.True(File.Exists(cache));
                // A refresh with the network down saves no cache; the next one asks the server.
                File.Delete(cache);
                WithNetworkDown(() => Ui.Call(form, refresh.Name + "_Click", refresh, EventArgs.Empty));
                Assert.False(File.Exists(cache));
                Ui.Run(() => Ui.Call(form, refresh.Name + "_Click", refresh, EventArgs.Empty));
                Assert.Equal(new[] { "折纸" }, Roots(tree));

                RightClick(form, "treeView2_P3", "折纸", "下载该目录");
                WaitBlack(form, "treeView2_P3", "折纸步骤", "说明");
                string folder = Path.Combine("Courses", "NORMERO" + MainForm.COSNUM);
                Assert.Equal(3, Directory.GetFiles(folder, "*_encrypt.tmp").Length);
                byte[] notice = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/data/files/normero/notice.txt"));
                string coded = Directory.GetFiles(folder, "*_encrypt.tmp").Single(f => new FileInfo(f).Length == notice.Length);
                Assert.NotEqual(notice, File.ReadAllBytes(coded));
                Assert.Equal(0, LorritixExchangeTool.tools.FileEncryption3.XorFile(coded, "decoded.tmp", out string error));
                Assert.Equal(notice, File.ReadAllBytes("decoded.tmp"));

                LeftClick(form, "treeView2_P3", "折纸步骤");
                Assert.Equal(2, Ui.Run(() => Ui.Get<FlowLayoutPanel>(form, "flowLayoutPanel1").Controls.Count));
                Control thumbnail = Ui.Run(() => Ui.Get<FlowLayoutPanel>(form, "flowLayoutPanel1").Controls[0]);
                LeftClick(form, "treeView2_P3", "说明");
                Assert.Contains("活动说明", Ui.Run(() => Ui.Get<TextBox>(form, "textBox1").Text));
                // The control service's play_* paths open a material beside the selected one.
                using (var client = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { UseProxy = false }))
                {
                    Assert.Equal("ok", client.GetStringAsync("http://localhost:18088/api/course/play_number?coursewareName=" + Uri.EscapeDataString("折纸步骤")).Result);
                }
                Assert.True(Ui.Run(() => Ui.Get<FlowLayoutPanel>(form, "flowLayoutPanel1").Visible));
                Assert.True(Ui.Run(() => thumbnail.IsDisposed));

                // A text that cannot be fetched and a picture that cannot be downloaded say so.
                Ui.Run(() => ((CoursewareNodeData)Session.Find(tree, "说明").Tag).FileName = "http://files.normero.example/normero/gone.txt");
                LeftClick(form, "treeView2_P3", "说明");
                Assert.Contains("404", Ui.Messages.Last());
                Ui.Run(() => ((CoursewareNodeData)Session.Find(tree, "折纸步骤").Tag).PicListFiles = "http://files.normero.example/normero/gone.png");
                RightClick(form, "treeView2_P3", "折纸步骤", "下载该课件");
                Assert.Contains("404", Ui.Messages.Last());
                Assert.StartsWith("下载出错：", Ui.Run(() => Ui.Get<Label>(form, "lblProgress").Text));

                Choose(years, "2026");
                Assert.Equal(new[] { "美术课" }, Items(types));
                Ui.Run(() => Ui.Call(form, refresh.Name + "_Click", refresh, EventArgs.Empty));
                Assert.Equal(new[] { "2026-05" }, Roots(tree));
                RightClick(form, "treeView2_P3", "颜色卡", "下载该课件");
                WaitBlack(form, "treeView2_P3", "颜色卡");
                Assert.True(Ui.Run(() => Ui.Get<FlowLayoutPanel>(form, "flowLayoutPanel1").Visible));
            }
            finally
            {
                Session.Close(form);
            }
        }

        /// <summary>
        /// Tab 我的讲堂's tree opens its materials through the same handler as tab 3: a folder
        /// download, the video (a broken copy only says so), an Office file in the browser pane,
        /// and the ADT node's QR code
        /// with the teacher's staff ID;
        /// downloading the folder again asks first.
        /// </summary>
        [Fact]
        public void MyLectureHallMaterialsOpen()
        {
            MainForm form = Session.OpenWithSeries();
            try
            {
                ShowMyLessons2026(form);
                RightClick(form, "treeView2", "认识数字", "下载该目录");
                WaitBlack(form, "treeView2", "数字儿歌", "练习册", "教案", "演示文稿", "记录表");

                LeftClick(form, "treeView2", "数字儿歌");
                AxWindowsMediaPlayer player = Ui.Get<AxWindowsMediaPlayer>(form, "axWindowsMediaPlayer1");
                Assert.Equal(WMPLib.WMPPlayState.wmppsPlaying, Ui.Run(() => player.playState));
                File.Delete(Ui.Run(() => player.URL));
                Ui.Run(() => player.Ctlcontrols.play());
                Assert.Equal("无法播放媒体文件！文件可能已损坏，请点击鼠标右键重新下载。", Ui.Messages.Last());
                LeftClick(form, "treeView2", "教案");
                Assert.True(Ui.Run(() => Ui.Get<WebBrowser>(form, "webBrowser1").Visible && !Ui.Get<TextBox>(form, "textBox1").Visible));

                Ui.MessageAnswer = DialogResult.Cancel;
                RightClick(form, "treeView2", "认识数字", "重新下载该目录");
                Assert.Equal("确定要执行该操作吗？", Ui.Messages.Last());

                Ui.Run(() => Ui.Call(form, "btnActivity_Click", form, EventArgs.Empty));
                Ui.Run(() => Ui.Call(form, "btnRefreshTreeView_Click", form, EventArgs.Empty));
                LeftClick(form, "treeView2", "ADT观察记录");
                PictureBox picture = Ui.Get<PictureBox>(form, "pictureBox1");
                Assert.True(Ui.Run(() => picture.Visible && picture.Image.Width == 300));
                string link = Ui.Run(() => new ZXing.BarcodeReader().Decode((Bitmap)picture.Image).Text);
                Assert.Contains("&cosNum=COS1001&staffID=8001&staffName=", link);
            }
            finally
            {
                Session.Close(form);
            }
        }
    
        /// <summary>
        /// The info button: NormeroInfoForm with the hall's name, number and the QR code of
        /// getQRURL's link; its copy button puts the number on the clipboard; offline it is
        /// refused.
        /// </summary>
        [Fact]
        public void LectureHallInfoShowsNameNumberAndQrCode()
        {
            MainForm form = Session.OpenWithSeries();
            try
            {
                Select(form, "tabPage2");
                string shown = null;
                Ui.OnDialog = dialog =>
                {
                    if (!(dialog is NormeroInfoForm)) return false;
                    shown = Ui.Get<Label>(dialog, "lblNormeroName").Text + "|" + Ui.Get<Label>(dialog, "lblNormeroNum").Text
                        + "|" + (Ui.Get<PictureBox>(dialog, "pictureBox1").Image != null);
                    // The copy button's own message box must not open inside the closer's timer tick.
                    dialog.BeginInvoke(new Action(() =>
                    {
                        Ui.Call(dialog, "btnCopy_Click", dialog, EventArgs.Empty);
                        dialog.DialogResult = DialogResult.OK;
                    }));
                    return true;
                };
                Ui.Run(() => Ui.Call(form, "btnNormeroInfo_Click", form, EventArgs.Empty));
                Assert.Equal("小班数学讲堂|N1001|True", shown);
                Assert.Equal("讲堂码已经复制到剪贴板！", Ui.Messages.Last());
                Assert.Equal("N1001", Ui.Run(() => Clipboard.GetText()));

                MainForm.IsOffline = true;
                Ui.Run(() => Ui.Call(form, "btnNormeroInfo_Click", form, EventArgs.Empty));
                Assert.Equal("离线模式下该功能无法使用！", Ui.Messages.Last());
            }
            finally
            {
                MainForm.IsOffline = false;
                Session.Close(form);
            }
        }

        /// <summary>
        /// Offline, both lecture-hall tabs fill their selectors from the TreeCache file names and
        /// show the cached trees, with no server to ask.
        /// </summary>
        [Fact]
        public void OfflineTabsUseTheTreeCache()
        {
            MainForm form = OpenPlatformHall();
            try
            {
                Ui.Run(() => Ui.Call(form, "btnRefreshTreeView_P3_Click", form, EventArgs.Empty));
                Select(form, "tabPage2");
                Choose(Ui.Get<ComboBox>(form, "comboBox3"), "2026");
                Ui.Run(() => Ui.Call(form, "btnRefreshTreeView_Click", form, EventArgs.Empty));
            }
            finally
            {
                Session.Close(form);
            }

            IWebProxy proxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
            form = Session.OpenMainForm(offline: true);
            try
            {
                Select(form, "tabPage2");
                Assert.Equal(new[] { "小班数学讲堂" }, Items(Ui.Get<ComboBox>(form, "comboBox1")));
                Assert.Equal(new[] { "2026" }, Items(Ui.Get<ComboBox>(form, "comboBox3")));
                Ui.Run(() => Ui.Call(form, "btnRefreshTreeView_Click", form, EventArgs.Empty));
                Assert.Equal(new[] { "2026-04" }, Roots(Ui.Get<TreeView>(form, "treeView2")));

                Select(form, "tabPage3");
                Assert.Equal(new[] { "平台美术讲堂" }, Items(Ui.Get<ComboBox>(form, "comboBox1_P3")));
                Ui.Run(() => Ui.Call(form, "btnRefreshTreeView_P3_Click", form, EventArgs.Empty));
                Assert.Equal(new[] { "折纸" }, Roots(Ui.Get<TreeView>(form, "treeView2_P3")));
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
                Session.Close(form);
            }
        }

        /// <summary>
        /// 平台讲堂 after a restart shows the hall last chosen in the course centre: online with
        /// the centre cancelled, and offline from the TreeCache.
        /// </summary>
        [Fact]
        public void PlatformHallIsKeptAfterRestart()
        {
            MainForm form = OpenPlatformHall();
            try
            {
                Ui.Run(() => Ui.Call(form, "btnRefreshTreeView_P3_Click", form, EventArgs.Empty));
                Session.ChooseInCurriculumCenter(3);
                Ui.Run(() => Ui.Call(form, "toolStripBtnCurriculumCenter_Click", form, EventArgs.Empty));
            }
            finally
            {
                Session.Close(form);
            }

            Session.ChooseInCurriculumCenter(-1);
            form = Session.OpenMainForm();
            try
            {
                Select(form, "tabPage3");
                Assert.Equal("平台音乐讲堂", Ui.Run(() => Ui.Get<ComboBox>(form, "comboBox1_P3").Text));
                Choose(Ui.Get<ComboBox>(form, "comboBox3_P3"), "2026");
                Ui.Run(() => Ui.Call(form, "btnRefreshTreeView_P3_Click", form, EventArgs.Empty));
                Assert.Equal(new[] { "2026-06" }, Roots(Ui.Get<TreeView>(form, "treeView2_P3")));
            }
            finally
            {
                Session.Close(form);
            }

            // Offline the halls come in the order of the cache files: save the one listed last.
            string saved = Directory.GetFiles("TreeCache").Last().Split('-')[2];
            Session.SetOption("CurriculumName", saved);
            form = Session.OpenMainForm(offline: true);
            try
            {
                Select(form, "tabPage3");
                Assert.Equal(saved, Ui.Run(() => Ui.Get<ComboBox>(form, "comboBox1_P3").Text));
                Ui.Messages.Clear();
                Ui.Run(() => Ui.Call(form, "btnRefreshTreeView_P3_Click", form, EventArgs.Empty));
                Assert.Empty(Ui.Messages);
                Assert.NotEmpty(Roots(Ui.Get<TreeView>(form, "treeView2_P3")));
            }
            finally
            {
                Session.Close(form);
            }
        }

        /// <summary>
        /// What the halls rest on: an account with no halls hides the selectors, a material whose
        /// file is missing on the server reports the download error, a cache file that cannot be
        /// read gives the code's message, and a refresh that fails saves no cache.
        /// </summary>
        [Fact]
        public void LectureHallsHandleMissingDataAndBrokenCaches()
        {
            MainForm form = Session.OpenWithSeries();
            try
            {
                ShowMyLessons2026(form);
                TreeView tree = Ui.Get<TreeView>(form, "treeView2");
                TreeNode song = Session.Find(tree, "数字儿歌");
                Ui.Run(() => ((CoursewareNodeData)song.Tag).FileName = "http://files.normero.example/normero/missing.mp4");
                RightClick(form, "treeView2", "数字儿歌", "下载该课件");
                Assert.True(Ui.WaitFor(() => Ui.Get<Label>(form, "lblProgress").Text.StartsWith("下载出错：")));

                string cache = Directory.GetFiles("TreeCache", "*-课-2026-数学课.tree").Single();
                File.WriteAllText(cache, "not a tree");
                Ui.Messages.Clear();
                Ui.Run(() => Ui.Call(form, "btnRefreshTreeView_Click", form, EventArgs.Empty));
                Assert.Contains("End of Stream", Ui.Messages.Single());

                // With the network down the refresh fails and saves no cache, so the next one
                // asks the server again.
                File.Delete(cache);
                WithNetworkDown(() => Ui.Call(form, "btnRefreshTreeView_Click", form, EventArgs.Empty));
                Assert.False(File.Exists(cache));
                Ui.Run(() => Ui.Call(form, "btnRefreshTreeView_Click", form, EventArgs.Empty));
                Assert.Equal(new[] { "2026-03", "2026-04" }, Roots(tree));
            }
            finally
            {
                Session.Close(form);
            }

            MainForm.COSNUM = "COS9999";
            form = Ui.Run(() => { var f = new MainForm(); f.Show(); return f; });
            try
            {
                Select(form, "tabPage2");
                Assert.Empty(Items(Ui.Get<ComboBox>(form, "comboBox1")));
                Assert.False(Ui.Run(() => Ui.Get<Button>(form, "btnRefreshTreeView").Visible));
            }
            finally
            {
                Session.Close(form);
            }
        }
    }
}
