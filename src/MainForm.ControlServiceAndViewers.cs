/*
 * Downloads course files for the two course trees, runs a local HTTP control service, and switches
 * between the media, PDF, picture, text and embedded-browser viewers. A folder download collects
 * every downloadable URL under the selected node and maps each URL to a file named after its MD5
 * hash in the per-COSNUM course folder. It then starts one WebClient download per file; the
 * progress label's text also serves as the busy flag that blocks a second folder download. The
 * HTTP listener loop hands each request to a handler that brings the window forward, dispatches by
 * path to methods that marshal onto the UI thread with Invoke, and replies with plain text. Page
 * turning finds another top-level window by title and clicks a child control through Win32
 * enumeration, with _foundBtn and _targetBtnText shared between the search and its callback.
 */
namespace CoursePlayer
{
    using AxWMPLib;
    using CefSharp;
    using CefSharp.WinForms;
    using Microsoft.Win32;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using PdfiumViewer;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using ZXing;
    using ZXing.Common;
    using ZXing.QrCode;

    public partial class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Starts one background download and returns without waiting for it. Progress and
        /// completion reach the two registered callbacks, whose user state is a DownloadUserState
        /// holding the tree node, the local path and ShouldEncrypt = true. Each call creates its
        /// own WebClient, so a folder of N files runs N downloads at the same time.
        /// </summary>
        private void webClientDownloadFileAsync(string remoteFilePath, string localTempFilePath, TreeNode nd)
        {
            this.lblProgress.Text = GlobalResource.GetString("准备下载...");
            this.lblProgress.Visible = true;
            // Refresh repaints the label right away, because the caller stays on the UI thread
            // while it queues the remaining downloads.
            this.lblProgress.Refresh();

            // Create a new WebClient instance.
            WebClient myWebClient = new WebClient();
            // The no-cache headers ask caches along the way for a fresh server copy, so a
            // re-download does not get stale content.
            myWebClient.Headers.Add("Cache-Control", "no-cache");
            myWebClient.Headers.Add("Pragma", "no-cache");

            // Event to track the progress
            myWebClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(DownloadProgressCallback);
            // Both handlers are attached before the download starts, so no progress or completion
            // event is missed.
            myWebClient.DownloadFileCompleted += new AsyncCompletedEventHandler(DownloadCompletedCallback);

            try
            {
                // Builds Courses\NORMERO{COSNUM} under the application base directory, so COSNUM
                // 123 gives ...\Courses\NORMERO123. The result is stored in MyNormeroCourseFolder,
                // which IsNormeroFolderDownloaded and the folder-download handlers also read when
                // they build local file names.
                MyNormeroCourseFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Courses", "NORMERO" + COSNUM.ToString());
                if (!Directory.Exists(MyNormeroCourseFolder))
                {
                    // CreateDirectory also creates any missing intermediate folder, such as
                    // Courses itself.
                    Directory.CreateDirectory(MyNormeroCourseFolder);
                }
                // DownloadFileAsync is called from a thread-pool thread, which has no WinForms
                // synchronization context. The WebClient events therefore arrive on pool threads,
                // and the callbacks must marshal before they touch controls. The catch below only
                // covers folder creation and task scheduling; an error raised inside the task,
                // such as an invalid URI, stays with the task.
                Task.Run(() =>
                {
                    Thread.Yield();
                    var userState = new DownloadUserState
                    {
                        Node = nd,
                        LocalFilePath = localTempFilePath,
                        ShouldEncrypt = true
                    };
                    myWebClient.DownloadFileAsync(new Uri(remoteFilePath), localTempFilePath, userState);
                });
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(GlobalResource.GetString("下载文件时出错：") + ex.Message);
            }
        }

        /// <summary>
        /// 递归更新目录节点的显示颜色
        /// 如果目录节点及包含的所有课件节点均已下载，则将目录节点颜色设置为浅灰色（Color.LightGray），
        /// 否则设置为默认（黑色）。
        /// </summary>
        /// <param name="nodes">当前目录节点集合</param>
        private void UpdateNormeroFolderColors(TreeNodeCollection nodes)
        {
            // Runs post-order: subfolders are recoloured first, so a subfolder's grey colour is
            // already set when its parent examines it.
            foreach (TreeNode node in nodes)
            {
                if (node.Nodes.Count > 0)
                {
                    //先对子目录进行递归更新
                    UpdateNormeroFolderColors(node.Nodes);

                    // 标记是否该目录下至少有一个课件节点
                    bool allDownloaded = true;
                    bool hasCourseFile = false;
                    // 遍历当前目录的直接子节点，判断是否课件节点以及它们是否已经下载
                    foreach (TreeNode child in node.Nodes)
                    {
                        // Only children whose Tag is CoursewareNodeData of type url or txt
                        // (case-insensitive, with a null Type treated as empty) are skipped. Every
                        // other child, including a subfolder node, sets hasCourseFile and is
                        // judged by its own ForeColor.
                        if (child.Tag is CoursewareNodeData data)
                        {
                            // 跳过"URL"或"TXT"类型的课件节点（这些类型本身不需要下载）
                            string type = data.Type != null ? data.Type.ToLower() : "";
                            if (type == "url" || type == "txt")
                            {
                                continue;
                            }
                        }
                        //说明该子节点是课件节点，检查下载状态
                        hasCourseFile = true;
                        //如果该子节点课件状态不是已下载，则不符合目录下载完成状态
                        if (child.ForeColor != Color.LightGray)
                        {
                            allDownloaded = false;
                            // One child that is not grey is enough to decide the result, so the
                            // rest are not examined.
                            break;
                        }
                    }

                    // 如果当前目录下至少有一个需要下载的课件节点，并且所有这些节点都已下载，
                    // 则将该目录节点设置为已下载状态（显示为浅灰色，表示已下载）。
                    if (hasCourseFile && allDownloaded)
                    {
                        // For example, a folder holding a grey video and a url turns grey, while a
                        // folder holding only url or txt items leaves hasCourseFile false and
                        // keeps its current colour.
                        node.ForeColor = Color.LightGray;
                    }
                    else if (hasCourseFile)
                    {
                        // 否则设置为默认色
                        node.ForeColor = Color.Black;
                    }
                }
            }
        }

        /// <summary>
        /// 遍历传入的目录节点，收集所有有效课件节点中实际下载所需的文件URL及对应的TreeNode。
        /// 遇到典藏类型(PicList)时，会遍历所有图片，而不仅仅是课件封面图片。
        /// </summary>
        /// <param name="parentNode">递归的起始目录节点</param>
        /// <param name="urls">输出：实际需要下载的URL集合</param>
        /// <param name="treeNodes">输出：与URL对应的TreeNode集合</param>
        private void CollectNormeroCoursewareUrls(TreeNode parentNode, List<string> urls, List<TreeNode> treeNodes)
        {
            // Appends to both lists in parallel, so urls[i] always belongs to treeNodes[i].
            // Duplicates are not removed, and a piclist node appears once for each of its
            // pictures.
            foreach (TreeNode node in parentNode.Nodes)
            {
                // 如果是目录节点，则递归进入
                if (node.Tag != null && node.Tag.ToString() == "category")
                {
                    // Folder nodes are recognised by a Tag whose ToString is "category". Recursing
                    // here keeps the output in depth-first tree order.
                    CollectNormeroCoursewareUrls(node, urls, treeNodes);
                }
                else
                {
                    // Nodes with any other Tag, or with no Tag, contribute nothing.
                    CoursewareNodeData data = node.Tag as CoursewareNodeData;
                    if (data != null)
                    {
                        // Only url entries are skipped (case-insensitive), so txt items are still
                        // collected and downloaded.
                        if (data.Type.ToLower() == "url")
                            continue;

                        // This comparison is case-sensitive, so a Type such as "PicList" goes to
                        // the FileName branch instead.
                        if (data.Type == "piclist")
                        {
                            // 对于典藏类型（PIC_LIST），采用存储在 PicListFiles 中的所有图片，这些图片包含小图（缩略图）和大图（放大图）；
                            string picListStr = data.PicListFiles;
                            if (!string.IsNullOrEmpty(picListStr))
                            {
                                // 可能有多个图片文件名，以“|”分隔
                                string[] picArray = picListStr.Split('|');
                                foreach (string pic in picArray)
                                {
                                    urls.Add(pic);
                                    treeNodes.Add(node);
                                }
                            }
                        }
                        else
                        {
                            // 对于其它类型课件，使用 FileName（可能为典藏封面图片或其它课件文件）
                            string fileOrUrl = data.FileName;
                            // For nodes with the picture icon, FileName may contain extra text
                            // around the address. The first run that starts with http or https and
                            // ends before whitespace or a double quote is used. If nothing
                            // matches, the whole FileName is used.
                            if (node.ImageIndex == CommonConst.ICON_PIC)
                            {
                                string urlPattern = @"(http[s]?://[^\s""]+)";
                                Match match = Regex.Match(data.FileName, urlPattern);
                                if (match.Success)
                                {
                                    fileOrUrl = match.Value;
                                }
                            }
                            urls.Add(fileOrUrl);
                            treeNodes.Add(node);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 判断给定目录（及其所有下级课件）中是否已有文件下载到本地目录（无论是加密还是非加密均有文件存在）
        /// </summary>
        /// <param name="parentNode">目录节点</param>
        /// <returns>如果有任一文件已下载返回 true，否则返回 false</returns>
        private bool IsNormeroFolderDownloaded(TreeNode parentNode)
        {
            // Returns true at the first URL with a local copy, and false for a folder with nothing
            // to collect. The local name must be the same MD5-of-URL name the download handlers
            // write; both the plain .tmp file and the _encrypt.tmp variant count.
            List<string> urls = new List<string>();
            List<TreeNode> treeNodes = new List<TreeNode>();
            CollectNormeroCoursewareUrls(parentNode, urls, treeNodes);

            foreach (string url in urls)
            {
                string md5File = ToolFunctions.CalculateMD5(url);
                string plainFile = Path.Combine(MyNormeroCourseFolder, md5File + ".tmp");
                string encryptFile = Path.Combine(MyNormeroCourseFolder, md5File + "_encrypt.tmp");
                // 判断文件在任一格式下存在即可认为已下载
                if (File.Exists(plainFile) || File.Exists(encryptFile))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 【目录下载菜单】点击事件：
        /// - 如果目录下载未完成，则自动开始下载目录下所有课件；
        /// - 如果目录下载已完成，并且菜单项文本包含“重新下载该目录”，则弹出确认对话框，用户确认后再重新下载。
        /// </summary>
        private void miDownloadFolderTreeView2_Click(object? sender, EventArgs e)
        {
            TreeNode selectedNode = this.treeView2.SelectedNode;
            // The busy test is text-based: if the label currently shows the localized "download
            // progress" or "downloading" text, a download is treated as running and the request is
            // refused.
            if (this.lblProgress.Text.IndexOf(GlobalResource.GetString("下载进度")) != -1 || this.lblProgress.Text.IndexOf(GlobalResource.GetString("正在下载...")) != -1)
            {
                MessageBox.Show(GlobalResource.GetString("请等待文件下载完成后再操作！"), GlobalResource.GetString("提示"));
                return;
            }
            // 如果目录已下载，并且用户是点击了“重新下载该目录”菜单则弹出确认
            if (IsNormeroFolderDownloaded(selectedNode) && sender.ToString().IndexOf(GlobalResource.GetString("重新下载该目录")) != -1)
            {
                if (MessageBox.Show(GlobalResource.GetString("确定要执行该操作吗？"), GlobalResource.GetString("提示"), MessageBoxButtons.OKCancel) != DialogResult.OK)
                {
                    return;
                }
            }

            List<string> urlList = new List<string>();
            List<TreeNode> nodeList = new List<TreeNode>();
            CollectNormeroCoursewareUrls(selectedNode, urlList, nodeList);

            // A folder with nothing to collect returns silently and leaves the progress label
            // unchanged.
            if (urlList.Count == 0)
            {
                return;
            }

            // 对于每个下载的课件节点，根据课件类型判断是否需要设置为“灰色（已下载）”
            foreach (TreeNode node in nodeList)
            {
                // Nodes turn grey when their download is queued, before any file has finished. A
                // piclist node appears several times in the list, which only sets the same colour
                // again.
                if ((node.Tag as CoursewareNodeData).Type.ToLower() != "url")
                    node.ForeColor = Color.LightGray;
            }

            this.lblProgress.Text = GlobalResource.GetString("准备下载...");
            this.lblProgress.Visible = true;
            this.lblProgress.Refresh();

            // 循环下载收集到的所有文件
            for (int i = 0; i < urlList.Count; i++)
            {
                string url = urlList[i];
                TreeNode sourceNode = nodeList[i];
                string md5File = ToolFunctions.CalculateMD5(url);
                string localTempFilePath = Path.Combine(MyNormeroCourseFolder, md5File + ".tmp");
                webClientDownloadFileAsync(url, localTempFilePath, sourceNode);
            }
        }

        /// <summary>
        /// Runs the same flow as miDownloadFolderTreeView2_Click against the node selected in
        /// treeView2_P3, including the busy check, the confirmation and the MD5-based .tmp naming.
        /// </summary>
        private void miDownloadFolderTreeView2_P3_Click(object? sender, EventArgs e)
        {
            TreeNode selectedNode = this.treeView2_P3.SelectedNode;
            if (this.lblProgress.Text.IndexOf(GlobalResource.GetString("下载进度")) != -1 || this.lblProgress.Text.IndexOf(GlobalResource.GetString("正在下载...")) != -1)
            {
                MessageBox.Show(GlobalResource.GetString("请等待文件下载完成后再操作！"), GlobalResource.GetString("提示"));
                return;
            }
            if (IsNormeroFolderDownloaded(selectedNode) && sender.ToString().IndexOf(GlobalResource.GetString("重新下载该目录")) != -1)
            {
                if (MessageBox.Show(GlobalResource.GetString("确定要执行该操作吗？"), GlobalResource.GetString("提示"), MessageBoxButtons.OKCancel) != DialogResult.OK)
                {
                    return;
                }
            }

            List<string> urlList = new List<string>();
            List<TreeNode> nodeList = new List<TreeNode>();
            CollectNormeroCoursewareUrls(selectedNode, urlList, nodeList);

            if (urlList.Count == 0)
            {
                return;
            }

            foreach (TreeNode node in nodeList)
            {
                if ((node.Tag as CoursewareNodeData).Type.ToLower() != "url")
                    node.ForeColor = Color.LightGray;
            }

            this.lblProgress.Text = GlobalResource.GetString("准备下载...");
            this.lblProgress.Visible = true;
            this.lblProgress.Refresh();

            for (int i = 0; i < urlList.Count; i++)
            {
                string url = urlList[i];
                TreeNode sourceNode = nodeList[i];
                string md5File = ToolFunctions.CalculateMD5(url);
                string localTempFilePath = Path.Combine(MyNormeroCourseFolder, md5File + ".tmp");
                webClientDownloadFileAsync(url, localTempFilePath, sourceNode);
            }
        }

        private void StartLocalHttpServer()
        {
            _httpListener = new HttpListener();
            _httpListener.Prefixes.Add(_listenUrl);

            try
            {
                _httpListener.Start();
                // ListenRequestAsync is not awaited, so this method returns as soon as the
                // listener is running and the accept loop continues in the background. If Start
                // fails, for example because the prefix is already in use, a message is shown and
                // the service stays off.
                ListenRequestAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("本地控制服务启动失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Each context is handed to HandleRequestAsync without awaiting it, so a slow request does
        /// not delay accepting the next one. Any exception from GetContextAsync, including the one
        /// raised when the listener is stopped or closed, ends the loop permanently.
        /// </summary>
        private async Task ListenRequestAsync()
        {
            while (_httpListener.IsListening)
            {
                try
                {
                    HttpListenerContext context = await _httpListener.GetContextAsync();
                    _ = HandleRequestAsync(context);
                }
                catch
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Every request, including one with an unknown path, brings the window forward and is
        /// answered in plain text. The reply is "ok", or "error:" plus the message when a handler
        /// throws, and the status stays the default 200. The code runs on whatever thread resumed
        /// after GetContextAsync, which is why the callees use Invoke.
        /// </summary>
        private async Task HandleRequestAsync(HttpListenerContext context)
        {
            var req = context.Request;
            var resp = context.Response;
            string result = "ok";

            try
            {
                ShowAndRestore();

                // The open route matches by prefix, while every other route needs an exact path.
                // QueryString values arrive already decoded, and a missing parameter becomes "".
                if (req.Url.AbsolutePath.StartsWith("/api/course/open"))
                {
                    string courseId = req.QueryString["courseId"] ?? "";
                    string lessonName = req.QueryString["lessonName"] ?? "";
                    OpenCourseLesson(courseId, lessonName); // 调用内部方法
                }

                else if(req.Url.AbsolutePath == "/api/course/play")
                {
                    CoursePlay();
                }

                else if (req.Url.AbsolutePath == "/api/course/pause")
                {
                    CoursePause();
                }

                else if (req.Url.AbsolutePath == "/api/course/next")
                {
                    NextPage();
                }

                else if (req.Url.AbsolutePath == "/api/course/prev")
                {
                    PrevPage();
                }

                else if (
                    req.Url.AbsolutePath == "/api/course/play_zhuanzhuanquan" ||
                    req.Url.AbsolutePath == "/api/course/play_yiqixuedati" ||
                    req.Url.AbsolutePath == "/api/course/play_shuangshiketang" ||
                    req.Url.AbsolutePath == "/api/course/play_textbook" ||
                    req.Url.AbsolutePath == "/api/course/play_number" ||
                    req.Url.AbsolutePath == "/api/course/play_shape" ||
                    req.Url.AbsolutePath == "/api/course/play_thinking_ability" ||
                    req.Url.AbsolutePath == "/api/course/play_challenge" ||
                    req.Url.AbsolutePath == "/api/course/play_plane" ||
                    req.Url.AbsolutePath == "/api/course/play_solid" ||
                    req.Url.AbsolutePath == "/api/course/play_quantity"
                )
                {
                    // All eleven play_ routes call the same method; only the coursewareName
                    // parameter, parsed from RawUrl by GetQueryParam, decides what plays.
                    string rawUrl = req.RawUrl;
                    string coursewareName = GetQueryParam(rawUrl, "coursewareName");
                    PlayCoursewareDaqiu(coursewareName);
                }
            }
            catch (Exception ex)
            {
                result = "error:" + ex.Message;
            }

            // ContentLength64 must be set before any body bytes are written. Disposing the output
            // stream and then calling Close sends the response.
            byte[] buffer = Encoding.UTF8.GetBytes(result);
            resp.ContentLength64 = buffer.Length;
            using (var stream = resp.OutputStream)
                await stream.WriteAsync(buffer, 0, buffer.Length);

            resp.Close();
        }

        private string GetQueryParam(string rawUrl, string key)
        {
            try
            {
                // Takes the text after the last '?', splits it on '&', and keeps only pieces with
                // exactly one '='. For example, "?coursewareName=A%20B&x=1" gives "A B". A value
                // containing '=' drops its pair, '+' is not turned into a space, and a duplicate
                // key makes ToDictionary throw, which returns "" for every key.
                return rawUrl.Split('?').LastOrDefault().Split('&')
                    .Select(p => p.Split('='))
                    .Where(p => p.Length == 2)
                    .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1]))
                    .TryGetValue(key, out var val) ? val : "";
            }
            catch { return ""; }
        }

        // === 自动切换 & 激活窗口 ===
        public void ShowAndRestore()
        {
            // Only a minimized window needs ShowWindow; for any other state, BringToFront and
            // Activate are enough.
            if (this.WindowState == FormWindowState.Minimized)
            {
                ShowWindow(this.Handle, 9); // SW_RESTORE
            }
            this.BringToFront();
            this.Activate();
        }

        // 打开蜂豆章节/课程课本
        private void OpenCourseLesson(string courseId, string lessonName)
        {
            // Invoke runs the lambda synchronously on the UI thread, so the HTTP handler waits for
            // it. The visible tree decides the node text: courseId "A1" and lessonName "3" give
            // "A1 第3节" in treeView1 and "A1-3" in treeView2_P3. If neither tree is visible,
            // nothing happens.
            this.Invoke(new Action(() =>
            {
                if (this.treeView1.Visible)
                {
                    String rootnodeName = string.Format("{0} 第{1}节", courseId, lessonName);
                    ExpandOnlyOneNode(treeView1, rootnodeName);
                }
                else if (this.treeView2_P3.Visible)
                {
                    String rootnodeName = string.Format("{0}-{1}", courseId, lessonName);
                    ExpandOnlyOneNode(treeView2_P3, rootnodeName);
                }
            }));
        }

        // 播放
        private void CoursePlay()
        {
            this.Invoke(new Action(() =>
            {
                // The ActiveX player is driven through Invoke, because COM controls must be used
                // on the thread that created them.
                this.axWindowsMediaPlayer1.Ctlcontrols.play();
            }));
        }

        // 暂停播放
        private void CoursePause()
        {
            this.Invoke(new Action(() =>
            {
                this.axWindowsMediaPlayer1.Ctlcontrols.pause();
            }));
        }

        // 下一页
        private void NextPage()
        {
            this.Invoke(new Action(() =>
            {
                ClickNextInImageListWindow();
            }));
        }

        // 上一页
        private void PrevPage()
        {
            this.Invoke(new Action(() =>
            {
                ClickPrevInImageListWindow();
            }));
        }

        public void ClickNextInImageListWindow()
        {
            // Acts on a separate top-level window found by its exact title, not on a control of
            // this form.
            ClickButtonInWindow("图片列表", "下一页");
        }

        public void ClickPrevInImageListWindow()
        {
            ClickButtonInWindow("图片列表", "上一页");
        }

        private void ClickButtonInWindow(string windowTitle, string buttonText)
        {
            // With a null class name, FindWindow matches by title only and returns one window even
            // if several share the title.
            IntPtr hWnd = FindWindow(null, windowTitle);
            if (hWnd == IntPtr.Zero)
            {
                Console.WriteLine("❌ 未找到窗口：" + windowTitle);
                return;
            }

            // Resetting _foundBtn ensures that a handle left over from an earlier search is never
            // clicked. _targetBtnText is the value the enumeration callback compares against.
            _foundBtn = IntPtr.Zero;
            _targetBtnText = buttonText;
            // EnumChildWindows visits every descendant, not just direct children, so a button
            // nested in inner panels is still found.
            EnumChildWindows(hWnd, EnumAllChildControls, IntPtr.Zero);

            if (_foundBtn != IntPtr.Zero)
            {
                // SendMessage with BM_CLICK is synchronous; it returns only after the other window
                // has processed the click.
                SendMessage(_foundBtn, BM_CLICK, IntPtr.Zero, IntPtr.Zero);
                Console.WriteLine("✅ 已点击：" + buttonText);
            }
            else
            {
                Console.WriteLine("❌ 未找到按钮：" + buttonText + "，下面是所有按钮文字：");
                PrintAllButtonTexts(hWnd);
            }
        }

        /// <summary>
        /// Compares the trimmed caption case-insensitively, and any control type whose text matches
        /// counts, not only buttons. Captions longer than 255 characters are cut by the
        /// 256-character buffer. Returning false stops the enumeration at the first match.
        /// </summary>
        private bool EnumAllChildControls(IntPtr hWnd, IntPtr lParam)
        {
            var sb = new StringBuilder(256);
            GetWindowText(hWnd, sb, sb.Capacity);
            string text = sb.ToString().Trim();

            if (!string.IsNullOrEmpty(text) && text.Equals(_targetBtnText, StringComparison.OrdinalIgnoreCase))
            {
                _foundBtn = hWnd;
                return false; // 找到就停止遍历
            }
            return true;
        }

        private void PrintAllButtonTexts(IntPtr parent)
        {
            // Used only for diagnostics: it writes every non-empty descendant caption to the
            // console so a mismatched button text can be seen.
            EnumChildWindows(parent, (hWnd, lParam) =>
            {
                var sb = new StringBuilder(256);
                GetWindowText(hWnd, sb, sb.Capacity);
                string text = sb.ToString().Trim();
                if (!string.IsNullOrEmpty(text))
                {
                    Console.WriteLine("→ 控件文字：[" + text + "]");
                }
                return true;
            }, IntPtr.Zero);
        }

        // 播放指定课件DAQIU
        private void PlayCoursewareDaqiu(string coursewareName)
        {
            this.Invoke(new Action(() =>
            {
                TreeView treeView = null;
                if (treeView1.Visible)
                {
                    treeView = treeView1;
                }
                else if (treeView2_P3.Visible)
                {
                    treeView = treeView2_P3;
                }

                TreeNode node = treeView.SelectedNode;

                // 如果点击在课件上，则向上查找到课节节点
                if (node != null)
                {
                    // A leaf with a parent is treated as a courseware item, so the search starts
                    // from its lesson. For example, a selected video under lesson 3 leads to a
                    // search of lesson 3's subtree. A selected node that has children is used as
                    // it is.
                    if (node.Nodes.Count == 0 && node.Parent != null)
                    {
                        node = node.Parent;
                    }
                }

                TreeNode childNode = null;

                if (node != null)
                {
                    // Returns the first depth-first node whose text contains coursewareName. An
                    // empty name matches the first child, because Contains("") is always true.
                    childNode = FindNodeInAllChildren(node, coursewareName);
                }

                if (childNode != null)
                {
                    treeView.SelectedNode = childNode;
                    if (treeView == treeView1)
                    {
                        // After selecting the node, the tree's own MouseDown handler is called
                        // with MouseButtons.None at 0,0, so the found item is handled by that
                        // handler's existing logic.
                        treeView1_MouseDown(treeView, new MouseEventArgs(MouseButtons.None, 0, 0, 0, 0));
                    }
                    else
                    {
                        treeView2_P3_MouseDown(treeView, new MouseEventArgs(MouseButtons.None, 0, 0, 0, 0));
                    }
                }
            }));
        }

        /// <summary>
        /// Pre-order, depth-first search with a case-sensitive Contains; parentNode's own text is
        /// never checked.
        /// </summary>
        private TreeNode FindNodeInAllChildren(TreeNode parentNode, string keyword)
        {
            if (parentNode == null)
            {
                return null;
            }

            foreach (TreeNode childNode in parentNode.Nodes)
            {
                if (childNode.Text.Contains(keyword))
                {
                    return childNode;
                }
                TreeNode foundNode = FindNodeInAllChildren(childNode, keyword);
                if (foundNode != null)
                {
                    return foundNode;
                }
            }
            return null;
        }

        private void axWindowsMediaPlayer1_DoubleClickEvent(object sender, _WMPOCXEvents_DoubleClickEvent e)
        {
        }

        private void axWindowsMediaPlayer1_MouseDownEvent(object sender, _WMPOCXEvents_MouseDownEvent e)
        {
            // A left-button press toggles between playing and paused. Other states, such as
            // stopped or buffering, are ignored.
            if (e.nButton == 1)
            {
                if (axWindowsMediaPlayer1.playState == WMPLib.WMPPlayState.wmppsPlaying)
                {
                    axWindowsMediaPlayer1.Ctlcontrols.pause();
                }
                else if (axWindowsMediaPlayer1.playState == WMPLib.WMPPlayState.wmppsPaused)
                {
                    axWindowsMediaPlayer1.Ctlcontrols.play();
                }
            }
        }

        private void axWindowsMediaPlayer1_MediaError(object sender, _WMPOCXEvents_MediaErrorEvent e)
        {
            MessageBox.Show(GlobalResource.GetString("无法播放媒体文件！文件可能已损坏，请点击鼠标右键重新下载。"), GlobalResource.GetString("提示"));
            // Only a material of the course tree has its copy deleted and is marked here.
            TreeNode node = treeView1.Visible ? treeView1.SelectedNode : null;
            CoursewareNodeData nodeData = node?.Tag as CoursewareNodeData;
            if (nodeData == null) return;
            // Path.GetDirectoryName removes the trailing separator of BaseDirectory, and the
            // Courses path plus FileName is then mapped to the cached copy by GetTempFileFullPath.
            string fileNameTemplatepath = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory) + "/Courses/" + nodeData.FileName;
            string tempFileName = GetTempFileFullPath(fileNameTemplatepath);

            if (File.Exists(tempFileName))
            {
                try
                {
                    File.Delete(tempFileName);
                }
                catch (Exception ex)
                {
                    // If deletion fails, the error is shown but the node is still marked red
                    // below.
                    MessageBox.Show(ex.Message);
                }
            }

            lblProgress.Text = GlobalResource.GetString("蜂堡课程平台");
            // Marks the failed item in red, alongside light grey for downloaded items and black as
            // the default. The error message is restored to the platform title in the label.
            node.ForeColor = Color.Red;   //记录加载失败的Node
        }

        /// <summary>
        /// 图像双击事件，放大图像
        /// </summary>
        private void pictureBox1_DoubleClick(object? sender, EventArgs e)
        {
            // The sender's Tag must be a PictureBoxExtraData, otherwise the cast throws. The
            // viewer opens modally with this form's single-picture box, while PictureBox_Click
            // passes flowLayoutPanel1 for pictures in the list view.
            PictureBox pb = (PictureBox)sender;
            PictureBoxExtraData extraData = (PictureBoxExtraData)pb.Tag;
            var showPicForm = new ShowPicForm(extraData.ImageFilePath, extraData.EnablePrint, extraData.EnableSave, this.pictureBox1);
            showPicForm.ShowDialog();
        }

        private void PictureBox_Click(object? sender, EventArgs e)
        {
            PictureBox pb = (PictureBox)sender;
            PictureBoxExtraData extraData = (PictureBoxExtraData)pb.Tag;
            var showPicForm = new ShowPicForm(extraData.ImageFilePath, extraData.EnablePrint, extraData.EnableSave, this.flowLayoutPanel1);
            showPicForm.ShowDialog();
        }

        /// <summary>
        /// Disposes the current document and resets every viewer with the parameterless
        /// InitializeDesktop, then loads the file. Because the second call passes showPdf as true,
        /// the new document is kept instead of being replaced by the empty PDF, and only the PDF
        /// viewer shows. If loading fails, the message appears and the reset layout remains, with
        /// the media player visible.
        /// </summary>
        private void OpenPdfDocument(string fileName)
        {
            try
            {
                //Load Document
                if (pdfViewer1.Document != null)
                {
                    pdfViewer1.Document.Dispose();
                }

                InitializeDesktop();
                this.pdfViewer1.Document = PdfDocument.Load(this, fileName);

                InitializeDesktop(false, true, false, false, false, false);
            }
            catch (Exception ex)
            {
                MessageBox.Show(GlobalResource.GetString("文件无法正常打开，请重新下载！") + ex.Message, GlobalResource.GetString("提示"));
            }
        }

        //浏览器后退
        private void toolStripBtnBack_Click(object? sender, EventArgs e)
        {
            // The embedded browser is expected to be the first child control of webBrowser1, so
            // the cast depends on that control order.
            ChromiumWebBrowser browser = (ChromiumWebBrowser)this.webBrowser1.Controls[0];
            browser.Back();
        }

        //浏览器前进
        private void toolStripBtnForward_Click(object? sender, EventArgs e)
        {
            ChromiumWebBrowser browser = (ChromiumWebBrowser)this.webBrowser1.Controls[0];
            browser.Forward();
        }

        //浏览器新窗口打开
        private void toolStripBtnNewWindow_Click(object? sender, EventArgs e)
        {
            ChromiumWebBrowser browser = (ChromiumWebBrowser)this.webBrowser1.Controls[0];
            try
            {
                // Opens the address last reported by Browser_AddressChanged, not the one that was
                // originally requested.
                Process.Start(this.currentUrl);
            }
            catch (System.Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                MessageBox.Show(GlobalResource.GetString("无法在系统默认浏览器打开网页！"), GlobalResource.GetString("提示"));
            }
        }

        //文字区域放大
        private void toolStripBtnZoomin_Click(object? sender, EventArgs e)
        {
            // The size is rounded to whole points before the step: 10.5 pt rounds half-to-even to
            // 10 and becomes 11.
            int currFontSize = Convert.ToInt32(textBox1.Font.SizeInPoints);
            textBox1.Font = new Font(textBox1.Font.FontFamily, currFontSize + 1, textBox1.Font.Style);
        }

        //文字区域缩小
        private void toolStripBtnZoomout_Click(object? sender, EventArgs e)
        {
            int currFontSize = Convert.ToInt32(textBox1.Font.SizeInPoints);
            // Stopping at 1 pt keeps the new size above zero, since a Font cannot be created with
            // a size of 0.
            if (currFontSize <= 1)
            {
                return;
            }
            textBox1.Font = new Font(textBox1.Font.FontFamily, currFontSize - 1, textBox1.Font.Style);
        }

        private void Browser_LoadingStateChanged(object? sender, LoadingStateChangedEventArgs e)
        {
        }

        private void Browser_AddressChanged(object? sender, AddressChangedEventArgs e)
        {
            // Raised for each address change of the main page; this stored value is what the
            // new-window button opens.
            currentUrl = e.Address;
        }

        private void UpdateProgress(int progress)
        {
            this.Invoke(new Action(() =>
            {
                // 0 leaves the label unchanged, 1 to 99 show a percentage (42 gives "… 42%"), and
                // 100 or above, or a negative value, restores the platform title. Invoke blocks
                // the caller until the label is updated.
                if (progress == 0) { return; }
                if (progress > 0 && progress < 100)
                {
                    this.lblProgress.Text = string.Format(GlobalResource.GetString("网站文件下载进度") + " {0}%", progress.ToString());
                }
                else
                {
                    this.lblProgress.Text = GlobalResource.GetString("蜂堡课程平台");
                }
            }));
        }

        private void ShowPageInRequiredWebBrowser(string url)
        {
            // The suffix is added before any matching, and the matching below uses IndexOf on
            // localized menu names. The browser panel is shown first, even for branches that open
            // an external browser.
            url += "?skipPassword=true";
            this.InitializeDesktop(false, false, false, false, false, true);
            string sCosNum = EncryptStringHelper.Encrypt(MainForm.COSNUM, "ENCRYPTION_KEY_PLACEHOLDER");
            // Only '+' and space are escaped so they survive in the query string, where '+' would
            // otherwise decode as a space; characters such as '/' or '=' are left unchanged.
            sCosNum = sCosNum.Replace("+", "%2B");
            sCosNum = sCosNum.Replace(" ", "%20");
            if (url.IndexOf(GlobalResource.GetString("学习卡管理")) != -1)
            {
                try
                {
                    Process.Start("https://www.portal.example/#/office/wlswCardPage" + "?cosNum=" + sCosNum);
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show(GlobalResource.GetString("无法在系统默认浏览器打开网页！") + ex.Message, GlobalResource.GetString("提示"));
                }
            }
            else if (url.IndexOf(GlobalResource.GetString("幼儿评测管理")) != -1)
            {
                try
                {
                    // The l parameter is "G" for the global version and "C" otherwise.
                    String v = GlobalResource.IsGlobalVersion() ? "G" : "C";
                    Process.Start("https://www.portal.example/#/wlswpcxt" + "?cosNum=" + sCosNum + "&l=" + v);
                }
                catch (System.Exception ex)
                {
                    Console.WriteLine("Error: " + ex.Message);
                    MessageBox.Show(GlobalResource.GetString("无法在系统默认浏览器打开网页！"), GlobalResource.GetString("提示"));
                }
            }
            else if (url.IndexOf(GlobalResource.GetString("个性化学习系统")) != -1)
            {
                try
                {
                    String urlPn = "", webUrl = "";
                    if (GlobalResource.IsGlobalVersion())
                    {
                        //是国际版本
                        urlPn = "http://203.0.113.10:9097/#/login";
                        // The global version passes the account, the MD5 of the password and
                        // COSNUM as query parameters; the domestic version opens the bare login
                        // page.
                        webUrl = urlPn + "?email=" + MainForm.ACCOUNT + "&password=" + ToolFunctions.CalculateMD5(MainForm.PASSWORD) + "&cosNum=" + MainForm.COSNUM;

                    }
                    else
                    {
                        //国内版本
                        urlPn = "http://203.0.113.10:97/#/login";
                        webUrl = urlPn;
                    }
                    Process.Start(webUrl);
                }
                catch (System.Exception ex)
                {
                    Console.WriteLine("Error: " + ex.Message);
                    MessageBox.Show(GlobalResource.GetString("无法在系统默认浏览器打开网页！"), GlobalResource.GetString("提示"));
                }
            }
            else
            {
                //Read from registry.
                String subKey = GlobalResource.IsGlobalVersion() ? CommonConst.REGISTRY_KEY_GLOBAL : CommonConst.REGISTRY_KEY_CHINA;
                using (RegistryKey? rk = Registry.CurrentUser.OpenSubKey(subKey))
                {
                    if (rk != null)
                    {
                        // The value UrlOpenMethod chooses the viewer: null, empty or "Courseware
                        // Player Window" use the embedded browser, and any other value uses the
                        // system browser. A missing key shows a message and opens nothing.
                        String sOpenMethod = (String?)rk.GetValue("UrlOpenMethod");
                        rk.Close();
                        if (sOpenMethod == null || sOpenMethod.Equals("") || sOpenMethod.Equals("Courseware Player Window"))
                        {
                            ChromiumWebBrowser browser = (ChromiumWebBrowser)this.webBrowser1.Controls[0];
                            browser.Load(url);

                            var loadingForm = new LoadingProgress();
                            loadingForm.StartPosition = FormStartPosition.Manual;
                            // Centres the form over the browser panel: a panel 800 wide at Left
                            // 100 and a form 200 wide give x = 100 + (800 - 200) / 2 = 400.
                            loadingForm.Location = new Point(
                                this.webBrowser1.Left + (this.webBrowser1.Width - loadingForm.Width) / 2,
                                this.webBrowser1.Top + (this.webBrowser1.Height - loadingForm.Height) / 2
                            );
                            loadingForm.TopMost = true;
                            loadingForm.ShowInTaskbar = false;

                            loadingForm.Show();

                            try
                            {
                                // The handler removes itself and closes its loading form once the page is in.
                                EventHandler<FrameLoadEndEventArgs> onLoaded = null;
                                onLoaded = (s, args) =>
                                {
                                    // Subframes such as iframes are ignored; only the main frame's
                                    // load end closes the form. FrameLoadEnd is raised on a CEF
                                    // thread, so Invoke is needed to close a WinForms form.
                                    // Unsubscribing stops later navigations from trying to close
                                    // the form again.
                                    if (args.Frame.IsMain)
                                    {
                                        browser.FrameLoadEnd -= onLoaded;
                                        this.Invoke(new Action(() => loadingForm.Close()));
                                    }
                                };
                                browser.FrameLoadEnd += onLoaded;
                            }
                            catch (System.Exception ex)
                            {
                                loadingForm.Hide();
                                Console.WriteLine("Error: " + ex.Message);
                                MessageBox.Show(GlobalResource.GetString("无法在课件播放窗口打开网页，请从'工具-选项'菜单选择从系统默认浏览器打开网页！"), GlobalResource.GetString("提示"));
                            }
                        }
                        else
                        {
                            ShowPageInSystemWebBrowser(url);
                        }
                    }
                    else
                    {
                        MessageBox.Show(GlobalResource.GetString("未找到注册表信息！"), GlobalResource.GetString("提示"));
                    }
                }
            }
        }

        private void ShowPageInSystemWebBrowser(string url)
        {
            url += "?skipPassword=true";
            try
            {
                string sCosNum = EncryptStringHelper.Encrypt(MainForm.COSNUM, "ENCRYPTION_KEY_PLACEHOLDER");
                sCosNum = sCosNum.Replace("+", "%2B");
                sCosNum = sCosNum.Replace(" ", "%20");
                // The suffixed url is compared for exact equality with the localized names, and
                // every other value goes to Process.Start.
                if (url == GlobalResource.GetString("学习卡管理"))
                {
                    Process.Start("https://www.portal.example/#/office/wlswCardPage" + "?cosNum=" + sCosNum);
                }
                else if (url == GlobalResource.GetString("幼儿评测管理"))
                {
                    try
                    {
                        String v = GlobalResource.IsGlobalVersion() ? "G" : "C";
                        Process.Start("https://www.portal.example/#/wlswpcxt" + "?cosNum=" + sCosNum + "&l=" + v);
                    }
                    catch (System.Exception ex)
                    {
                        Console.WriteLine("Error: " + ex.Message);
                        MessageBox.Show(GlobalResource.GetString("无法在系统默认浏览器打开网页！"), GlobalResource.GetString("提示"));
                    }
                }
                else
                {
                    Process.Start(url);
                }
            }
            catch (System.Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                MessageBox.Show(GlobalResource.GetString("无法在系统默认浏览器打开网页！"), GlobalResource.GetString("提示"));
            }
        }

        /// <summary>
        /// 统一动作，初始化画面
        /// </summary>
        private void InitializeDesktop()
        {
            // Clearing URL stops whatever media was loaded and leaves the player visible as the
            // default view. Every other viewer is hidden, and the toolbar is not changed.
            this.axWindowsMediaPlayer1.URL = "";
            this.axWindowsMediaPlayer1.Visible = true;

            this.pdfViewer1.Visible = false;
            this.flowLayoutPanel1.Visible = false;
            this.pictureBox1.Visible = false;
            this.textBox1.Visible = false;
            this.webBrowser1.Visible = false;
        }

        private void InitializeDesktop(bool showVideo, bool showPdf = false, bool showPicList = false, bool showPic = false, bool showTextBox = false, bool showHtml = false)
        {
            // The previous picture is disposed on every call, so its image resources are released
            // before another view is shown.
            if (this.pictureBox1.Image != null)
            {
                this.pictureBox1.Image.Dispose();
                this.pictureBox1.Image = null;
            }

            //防止中途离开存在问题
            if (this.pdfViewer1.Document != null && !showPdf)
            {
                this.pdfViewer1.Document.Dispose();
                this.pdfViewer1.Document = null;

                // emptypdf.pdf must exist in the application folder; a failed load throws to the
                // caller, which OpenPdfDocument reports as a message.
                String emptyFilePath = Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory), "emptypdf.pdf");
                this.pdfViewer1.Document = PdfDocument.Load(this, emptyFilePath);
            }

            this.axWindowsMediaPlayer1.Visible = showVideo;
            // Only a playing file is stopped; paused media is just hidden and keeps its position.
            if (this.axWindowsMediaPlayer1.playState == WMPLib.WMPPlayState.wmppsPlaying)
            {
                this.axWindowsMediaPlayer1.Ctlcontrols.stop();
            }

            this.pdfViewer1.Visible = showPdf;
            this.flowLayoutPanel1.Visible = showPicList;
            this.pictureBox1.Visible = showPic;
            this.textBox1.Visible = showTextBox;
            this.webBrowser1.Visible = showHtml;

            // If both flags are set, the browser toolbar wins over the zoom buttons. The toolbar
            // is hidden for video, PDF and picture views, so OpenPdfDocument's call (false, true,
            // false, false, false, false) shows only the PDF viewer without a toolbar.
            if (this.webBrowser1.Visible)
            {
                this.toolStrip1.Visible = true;
                this.toolStripBtnBack.Visible = true;
                this.toolStripBtnForward.Visible = true;
                this.toolStripBtnNewWindow.Visible = true;
                this.toolStripBtnZoomin.Visible = false;
                this.toolStripBtnZoomout.Visible = false;
            }
            else if (this.textBox1.Visible)
            {
                this.toolStrip1.Visible = true;
                this.toolStripBtnBack.Visible = false;
                this.toolStripBtnForward.Visible = false;
                this.toolStripBtnNewWindow.Visible = false;
                this.toolStripBtnZoomin.Visible = true;
                this.toolStripBtnZoomout.Visible = true;
            }
            else
            {
                this.toolStrip1.Visible = false;
            }
        }
    }
}
