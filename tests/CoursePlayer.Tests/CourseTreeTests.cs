/*
 * Drives MainForm's course tree end to end: choosing a series in the course centre, downloading
 * materials from the right-click menu, opening each kind in its viewer, and the refusals and error
 * paths. Each test opens a form through Session.OpenWithSeries and closes it in finally, so a
 * failed assert still closes the form before the next test starts. Download state is read from a
 * node's ForeColor throughout: LightGray before download, Black after, and Red after failed
 * playback. Handlers are named by string, so renaming one in MainForm is not caught by the
 * compiler.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using AxWMPLib;
using iTextSharp.text.pdf;
using Newtonsoft.Json.Linq;
using PdfiumViewer;
using Xunit;

namespace CoursePlayer.Tests
{
    public class CourseTreeTests
    {
        /// <summary>
        /// Colour is the only download signal read here; grey or red both count as not downloaded.
        /// </summary>
        private static bool Downloaded(MainForm form, TreeNode node) => node.ForeColor == Color.Black;

        /// <summary>
        /// First start: the course centre opens, the chosen series is saved, and the tree shows
        /// the licensed course with grey materials, once however often it is licensed; a lecture
        /// hall chosen later shows tab 平台讲堂;
        /// Cancel changes nothing.
        /// </summary>
        [Fact]
        public void CurriculumCenterChoosesSeriesAndLectureHall()
        {
            MainForm form = Session.OpenWithSeries();
            try
            {
                TreeView tree = Ui.Get<TreeView>(form, "treeView1");
                Assert.Equal(new[] { "教师备课课程" }, Ui.Run(() => tree.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray()));
                // 教案 is still grey because nothing has been downloaded yet. 学习卡管理, a web-page
                // entry that MaterialsOpenInTheirViewers opens by URL, is already Black.
                Assert.Equal(Color.LightGray, Session.Find(tree, "教案").ForeColor);
                Assert.Equal(Color.Black, Session.Find(tree, "学习卡管理").ForeColor);
                Assert.Equal("蜂堡未来思维课程", MainForm.CurriculumName);
                // OpenSubKey gives null when the key is missing, so an unsaved series fails here
                // with a NullReferenceException rather than an assert message.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Session.RegistryKey))
                    Assert.Equal("蜂堡未来思维课程", key.GetValue("CurriculumName"));
                // Both files are stored encrypted and are parsed only after
                // EncryptStringHelper.Decrypt, each with its own password.
                JObject catalogue = JObject.Parse(EncryptStringHelper.Decrypt(File.ReadAllText("Courses/courses_backup_cn.json"), "<course-file-password>"));
                Assert.NotNull(catalogue["MATH_101"]);
                JObject definition = JObject.Parse(EncryptStringHelper.Decrypt(File.ReadAllText("Courses_Series_Definition/courses_series_definition.json"), "CURRICULUM_PASSWORD_PLACEHOLDER"));
                Assert.Equal("1.0", definition["蜂堡未来思维课程"]["version"].ToString());

                // A licensed course number listed twice (a trial catalogue read again) shows once.
                MainForm.CourseNumList.Add("TEACHER_ENTRY");
                // The number is now in CourseNumList twice, and after the rebuild the root count
                // must still be 1.
                Ui.Run(() => Ui.Call(form, "refreshTreeview"));
                Assert.Equal(1, Ui.Run(() => tree.Nodes.Count));

                // With -1 no series is picked, and the name and the single root must come through
                // unchanged.
                Session.ChooseInCurriculumCenter(-1);
                Ui.Run(() => Ui.Call(form, "toolStripBtnCurriculumCenter_Click", form, EventArgs.Empty));
                Assert.Equal("蜂堡未来思维课程", MainForm.CurriculumName);
                Assert.Equal(1, Ui.Run(() => tree.Nodes.Count));

                // Index 2 is a lecture hall. Tab 3 becomes the selected page, tab 1 leaves the
                // TabPages collection, and the hall list holds two halls with the first one shown.
                Session.ChooseInCurriculumCenter(2);
                Ui.Run(() => Ui.Call(form, "toolStripBtnCurriculumCenter_Click", form, EventArgs.Empty));
                TabControl tabs = Ui.Get<TabControl>(form, "tabControl1");
                Assert.Equal("tabPage3", Ui.Run(() => tabs.SelectedTab.Name));
                Assert.DoesNotContain(Ui.Get<TabPage>(form, "tabPage1"), tabs.TabPages.Cast());
                Assert.Equal(2, Ui.Run(() => Ui.Get<ComboBox>(form, "comboBox1_P3").Items.Count));
                Assert.Equal("平台美术讲堂", Ui.Run(() => Ui.Get<ComboBox>(form, "comboBox1_P3").Text));
            }
            finally
            {
                Session.Close(form);
            }
        }

        /// <summary>
        /// A material is downloaded from its right-click menu, turns black, and opens in the text
        /// viewer; downloading it again asks first.
        /// </summary>
        [Fact]
        public void DownloadAndOpenOneMaterial()
        {
            MainForm form = Session.OpenWithSeries();
            try
            {
                TreeView tree = Ui.Get<TreeView>(form, "treeView1");
                TreeNode notes = Session.Find(tree, "备课说明");
                // Before download, a left click only sets the hint in lblProgress; it opens no
                // viewer.
                Session.Click(form, "treeView1", "treeView1_MouseDown", notes);
                Assert.Equal("点击鼠标右键可下载", Ui.Run(() => Ui.Get<Label>(form, "lblProgress").Text));

                // The grey node offers 下载该课件. The download finishes later, so the test waits for
                // Black instead of asserting at once.
                Session.Menu(form, "treeView1", "treeView1_MouseDown", notes, "下载该课件");
                Assert.True(Ui.WaitFor(() => Downloaded(form, notes)));
                // The file lands under Courses, in the folder named by the course number
                // TEACHER_ENTRY.
                Assert.True(File.Exists("Courses/TEACHER_ENTRY/notes.txt"));

                Session.Click(form, "treeView1", "treeView1_MouseDown", notes);
                TextBox text = Ui.Get<TextBox>(form, "textBox1");
                Assert.True(Ui.Run(() => text.Visible));
                Assert.Contains("备课说明", Ui.Run(() => text.Text));
                // Sizes are truncated to whole points. A 9.75 pt font reads 9; one zoom in gives
                // 10.75 and reads 10, and zooming out must bring it back to 9.
                int size = Ui.Run(() => (int)text.Font.SizeInPoints);
                Ui.Run(() => Ui.Call(form, "toolStripBtnZoomin_Click", form, EventArgs.Empty));
                Assert.Equal(size + 1, Ui.Run(() => (int)text.Font.SizeInPoints));
                Ui.Run(() => Ui.Call(form, "toolStripBtnZoomout_Click", form, EventArgs.Empty));
                Assert.Equal(size, Ui.Run(() => (int)text.Font.SizeInPoints));

                // Cancel answers the confirmation, so the prompt is the only message expected.
                Ui.MessageAnswer = DialogResult.Cancel;
                Session.Menu(form, "treeView1", "treeView1_MouseDown", notes, "重新下载该课件");
                Assert.Equal(new[] { "确定要执行该操作吗？" }, Ui.Messages);
            }
            finally
            {
                Session.Close(form);
            }
        }
    
        /// <summary>
        /// Downloads a category from its right-click menu and waits until every material in it
        /// is black; a click on the category then clears the status, as a user's next click does.
        /// </summary>
        private static void DownloadCategory(MainForm form, string category)
        {
            TreeView tree = Ui.Get<TreeView>(form, "treeView1");
            TreeNode node = Session.Find(tree, category);
            // The menu entry depends on the colour, so the helper works whether or not the
            // category was downloaded before.
            Session.Menu(form, "treeView1", "treeView1_MouseDown", node, node.ForeColor == Color.LightGray ? "下载该目录" : "重新下载该目录");
            // Only direct children are checked, which fits a category whose materials sit one
            // level below it.
            Assert.True(Ui.WaitFor(() => node.Nodes.Cast<TreeNode>().All(n => n.ForeColor == Color.Black)));
            System.Threading.Thread.Sleep(300);
            Session.Click(form, "treeView1", "treeView1_MouseDown", node);
        }

        /// <summary>
        /// Every kind of material opens in its viewer after its category is downloaded: the
        /// watermarked PDF as page pictures or in the PDF viewer by the option, the video, the
        /// picture list, the picture, an Office file in the browser pane, a web page in the
        /// embedded browser or, by the option, the system browser.
        /// </summary>
        [Fact]
        public void MaterialsOpenInTheirViewers()
        {
            MainForm form = Session.OpenWithSeries();
            try
            {
                // The font is installed before the PDF opens, because the later assert looks for a
                // font resource on the watermarked page 1.
                Session.InstallWatermarkFont();
                TreeView tree = Ui.Get<TreeView>(form, "treeView1");
                DownloadCategory(form, "课件");
                DownloadCategory(form, "资料");
                void Open(string title) => Session.Click(form, "treeView1", "treeView1_MouseDown", Session.Find(tree, title));

                Open("教师指导手册");
                FlowLayoutPanel pages = Ui.Get<FlowLayoutPanel>(form, "flowLayoutPanel1");
                Assert.True(Ui.Run(() => pages.Visible));
                Assert.Equal(1, Ui.Run(() => pages.Controls.Count));
                // Single fails on zero or several matches, so exactly one decrypted temp file may
                // start with %PDF at this point.
                string decryptedPdf = Directory.GetFiles(MainForm.AppTempFolder, "*_decrypt.tmp").Single(f => File.ReadAllText(f).StartsWith("%PDF"));
                var reader = new PdfReader(decryptedPdf);
                // The null-conditional chain turns a page without Resources into null, so a
                // missing font dictionary fails NotNull instead of throwing.
                Assert.NotNull(reader.GetPageN(1).GetAsDict(PdfName.Resources)?.GetAsDict(PdfName.Font));
                reader.Close();

                // With PdfOpenMethod 1 the same material opens in pdfViewer1 instead of as page
                // pictures.
                Session.SetOption("PdfOpenMethod", "1");
                Open("教师指导手册");
                PdfViewer viewer = Ui.Get<PdfViewer>(form, "pdfViewer1");
                Assert.True(Ui.Run(() => viewer.Visible && viewer.Document != null && viewer.Document.PageCount == 1));

                Open("导入视频");
                AxWindowsMediaPlayer player = Ui.Get<AxWindowsMediaPlayer>(form, "axWindowsMediaPlayer1");
                // The player used here reports Playing only for a URL that exists as a file or
                // contains ://. The next line pins that URL to a local file.
                Assert.Equal(WMPLib.WMPPlayState.wmppsPlaying, Ui.Run(() => player.playState));
                Assert.True(File.Exists(Ui.Run(() => player.URL)));

                Open("图卡");
                // The picture list replaces the PDF page, so the panel holds two pictures, not
                // three. On failure the messages are shown.
                Assert.True(2 == Ui.Run(() => pages.Controls.Count), string.Join(";", Ui.Messages));
                Open("海报");
                PictureBox picture = Ui.Get<PictureBox>(form, "pictureBox1");
                Assert.True(Ui.Run(() => picture.Visible && picture.Image.Width == 64));

                Open("教案");
                WebBrowser browser = Ui.Get<WebBrowser>(form, "webBrowser1");
                // The Office file shows in webBrowser1 with textBox1 hidden, and exactly one
                // decrypted .docx copy must sit in the temp folder.
                Assert.True(Ui.Run(() => browser.Visible && !Ui.Get<TextBox>(form, "textBox1").Visible));
                Assert.Single(Directory.GetFiles(MainForm.AppTempFolder, "*_decrypt.docx"));

                Open("学习卡管理");
                // The embedded browser is the first child control of webBrowser1; the cast throws
                // if it is anything else.
                var chromium = Ui.Run(() => (CefSharp.WinForms.ChromiumWebBrowser)browser.Controls[0]);
                Assert.Equal("https://www.coursehub.example/#/office/wlswCardPage?skipPassword=true", Ui.Run(() => chromium.Address));

                // With the system browser option, the test expects the failure message as the last
                // one shown.
                Session.SetOption("UrlOpenMethod", "System Default Browser");
                Open("学习卡管理");
                Assert.Equal("无法在系统默认浏览器打开网页！", Ui.Messages.Last());
            }
            finally
            {
                Session.Close(form);
            }
        }

        /// <summary>
        /// A video that cannot be played: the player's error shows the message, removes the temp
        /// copy and marks the node red.
        /// </summary>
        [Fact]
        public void BrokenVideoIsMarkedRed()
        {
            MainForm form = Session.OpenWithSeries();
            try
            {
                TreeView tree = Ui.Get<TreeView>(form, "treeView1");
                DownloadCategory(form, "课件");
                TreeNode video = Session.Find(tree, "导入视频");
                Session.Click(form, "treeView1", "treeView1_MouseDown", video);
                AxWindowsMediaPlayer player = Ui.Get<AxWindowsMediaPlayer>(form, "axWindowsMediaPlayer1");
                // The player's URL is the temp copy. Deleting it makes play() raise MediaError,
                // and the form then shows the message, marks the node red and removes the copy.
                string copy = Ui.Run(() => player.URL);
                File.Delete(copy);
                Ui.Run(() => player.Ctlcontrols.play());
                Assert.Equal(new[] { "无法播放媒体文件！文件可能已损坏，请点击鼠标右键重新下载。" }, Ui.Messages);
                Assert.Equal(Color.Red, Ui.Run(() => video.ForeColor));
                Assert.False(File.Exists(copy));
            }
            finally
            {
                Session.Close(form);
            }
        }
    
        /// <summary>
        /// The course's right-click menu: the whole course downloads and turns black, and its
        /// official and teacher pages open in the embedded browser.
        /// </summary>
        [Fact]
        public void DownloadCourseAndOpenItsPages()
        {
            MainForm form = Session.OpenWithSeries();
            try
            {
                TreeView tree = Ui.Get<TreeView>(form, "treeView1");
                TreeNode course = Session.Find(tree, "教师备课课程");
                // Here the course node offers 重新下载该课程. The wait covers the grandchildren, which
                // are the materials under each category.
                Session.Menu(form, "treeView1", "treeView1_MouseDown", course, "重新下载该课程");
                Assert.True(Ui.WaitFor(() => course.Nodes.Cast<TreeNode>().SelectMany(c => c.Nodes.Cast<TreeNode>()).All(n => n.ForeColor == Color.Black)));
                Assert.True(File.Exists("Courses/TEACHER_ENTRY/cards/card2.png"));

                // One embedded browser serves both pages. The address is set inside Load before
                // any load event, so it can be read right after the menu click.
                var chromium = Ui.Run(() => (CefSharp.WinForms.ChromiumWebBrowser)Ui.Get<WebBrowser>(form, "webBrowser1").Controls[0]);
                Session.Menu(form, "treeView1", "treeView1_MouseDown", course, "进入课程官网");
                Assert.Equal("https://www.coursehub.example/#/official?skipPassword=true", Ui.Run(() => chromium.Address));
                Session.Menu(form, "treeView1", "treeView1_MouseDown", course, "进入教师学习中心");
                Assert.Equal("https://www.coursehub.example/#/teacher?skipPassword=true", Ui.Run(() => chromium.Address));
            }
            finally
            {
                Session.Close(form);
            }
        }

        /// <summary>
        /// What opening a material rests on: a material whose file is gone, a busy download, and
        /// a catalogue path that leaves the Courses folder.
        /// </summary>
        [Fact]
        public void OpeningAndDownloadingRefuseWhatTheyCannotDo()
        {
            MainForm form = Session.OpenWithSeries();
            try
            {
                TreeView tree = Ui.Get<TreeView>(form, "treeView1");
                TreeNode notes = Session.Find(tree, "备课说明");
                Session.Menu(form, "treeView1", "treeView1_MouseDown", notes, "下载该课件");
                Assert.True(Ui.WaitFor(() => Downloaded(form, notes)));

                // With the file gone, opening fails at decryption, and that is the only message.
                File.Delete("Courses/TEACHER_ENTRY/notes.txt");
                Session.Click(form, "treeView1", "treeView1_MouseDown", notes);
                Assert.True(Ui.Messages.Count == 1 && Ui.Messages[0].StartsWith("FileEncryption3.XorFile()调用失败！"), string.Join(";", Ui.Messages));

                // Progress text in lblProgress is enough for miDownloadFile_Click to refuse, with
                // no download running.
                Ui.Run(() => Ui.Get<Label>(form, "lblProgress").Text = "下载进度：50%");
                Ui.Run(() => { tree.SelectedNode = Session.Find(tree, "教案"); Ui.Call(form, "miDownloadFile_Click", form, EventArgs.Empty); });
                Assert.Equal("请等待文件下载完成后再操作！", Ui.Messages.Last());

                Ui.Messages.Clear();
                // This path climbs out of Courses. The file is written so it exists, and the node
                // is made Black, so only the path itself can stop the open.
                Ui.Run(() => ((CoursewareNodeData)notes.Tag).FileName = "../../outside.txt");
                File.WriteAllText("../../outside.txt", "not a course file");
                notes.ForeColor = Color.Black;
                Session.Click(form, "treeView1", "treeView1_MouseDown", notes);
                // The refusal is silent: no message appears, and the text viewer stays hidden.
                Assert.Empty(Ui.Messages);
                Assert.False(Ui.Run(() => Ui.Get<TextBox>(form, "textBox1").Visible));
            }
            finally
            {
                Session.Close(form);
            }
        }

        /// <summary>
        /// A catalogue entry without its required attr stops the tree at that entry with the
        /// code's message; the courses before it stay.
        /// </summary>
        [Fact]
        public void CatalogueEntryWithoutAttrStopsTheTree()
        {
            MainForm form = Session.OpenWithSeries();
            try
            {
                JObject catalogue = JObject.Parse(EncryptStringHelper.Decrypt(File.ReadAllText("Courses/courses_backup_cn.json"), "<course-file-password>"));
                // The copy of the working entry lacks attr and is appended after it, so
                // TEACHER_ENTRY is built before parsing stops.
                JObject broken = (JObject)catalogue["TEACHER_ENTRY"].DeepClone();
                broken.Remove("attr");
                catalogue.Add("BROKEN", broken);
                File.WriteAllText("Courses/courses_backup_cn.json", EncryptStringHelper.Encrypt(catalogue.ToString(), "<course-file-password>"));
                // Licensing BROKEN makes the refresh reach it.
                MainForm.CourseNumList.Add("BROKEN");

                Ui.Run(() => Ui.Call(form, "refreshTreeview"));
                Assert.Equal("Json文件解析错误，请在程序启动后从课程管理中心重新选择课程！", Ui.Messages.Last());
                Assert.Equal(new[] { "教师备课课程" }, Ui.Run(() => Ui.Get<TreeView>(form, "treeView1").Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray()));
            }
            finally
            {
                Session.Close(form);
            }
        }
    }
}
