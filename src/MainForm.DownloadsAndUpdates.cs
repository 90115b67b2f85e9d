/*
 * Downloads courseware from the course file server into a Courses folder beside the executable,
 * and checks the server for newer curriculum and platform versions. The menu handlers turn the
 * selected tree node into remote URLs and local paths, delete stale decrypted temp copies, gray
 * the nodes and start one WebClient per file. DownloadProgressCallback and
 * DownloadCompletedCallback report into lblProgress and turn finished nodes black, and that
 * label's text is the busy flag the handlers check. Platform updates pass the URL to Worker_DoWork
 * through _serverFileToDownload and keep the running client in _webClient so button1_Click can
 * cancel it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WMPLib;
using System.Net;
using PdfiumViewer;
using System.Management;
using System.Threading;
using LorritixExchangeTool.tools;
using ZXing.QrCode;
using ZXing;
using System.Xml.Linq;
using System.Reflection;

namespace CoursePlayer
{
    public partial class MainForm : Form
    {
        #region Courseware download and update
        /// <summary>
        /// Downloads every courseware file under the selected node. If the node is not light gray
        /// it counts as already downloaded, so the user must confirm before it is fetched again.
        /// The course id comes from the node itself when it is a root, otherwise from its parent.
        /// </summary>
        private void miDownloadFolder_Click(object sender, EventArgs e)
        {
            TreeNode this_tn = treeView1.SelectedNode;

            string cosNum = "";
            if (this_tn.Parent == null)
            {
                cosNum = (this_tn.Tag as CourseNodeData).CourseId;
            }
            else
            {
                cosNum = (this_tn.Parent.Tag as CourseNodeData).CourseId;
            }

            // 检查是否有文件正在下载
            if (this.lblProgress.Text.IndexOf(GlobalResource.GetString("下载进度")) != -1 || this.lblProgress.Text.IndexOf(GlobalResource.GetString("正在下载...")) != -1)
            {
                // lblProgress text is the busy flag: DownloadProgressCallback writes the progress
                // prefix while a client reports, and the completion callback overwrites it, so a
                // new download starts only once the label has left those two states.
                MessageBox.Show(GlobalResource.GetString("请等待文件下载完成后再操作！"), GlobalResource.GetString("提示"));
                return;
            }

            // 检查是否已经下载过
            if (this_tn.ForeColor != System.Drawing.Color.LightGray)
            {
                // 提示是否重新下载
                if (MessageBox.Show(GlobalResource.GetString("确定要执行该操作吗？"), GlobalResource.GetString("提示"), MessageBoxButtons.OKCancel) != System.Windows.Forms.DialogResult.OK)
                    return;
            }

            // GetDirectoryName drops the trailing separator of BaseDirectory, so a base of C:\App\
            // and course id 12 gives C:\App\Courses\12\. A failure to create the folder is only
            // shown, and the handler carries on.
            string courseDownDir = System.IO.Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "\\Courses\\" + cosNum + "\\";
            if (!System.IO.Directory.Exists(courseDownDir))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(courseDownDir);
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                }
            }

            // lstUrl and lstTreeNode are parallel: entry i of each is one remote file and the node
            // it belongs to, and the download loop below indexes both with the same i. A piclist
            // node is added once per picture.
            List<string> lstUrl = new List<string>();
            List<TreeNode> lstTreeNode = new List<TreeNode>();
            foreach (TreeNode tn in this_tn.Nodes)
            {
                // A child whose Tag turns into the string category is a group whose children are
                // the courseware nodes; any other child is taken to be courseware itself, so its
                // Tag must be a CoursewareNodeData.
                if (tn.Tag.ToString() == "category")
                {
                    foreach (TreeNode cwNode in tn.Nodes)
                    {
                        CoursewareNodeData cw = cwNode.Tag as CoursewareNodeData;

                        if (cw.Type != "piclist")
                        {
                            // The remote path mirrors the local one: a FileName of c01/intro.pdf
                            // maps to Courses/c01/intro.pdf both on the server and under the
                            // application folder.
                            string url = "http://course-files.example/Courses/" + cw.FileName;
                            lstUrl.Add(url);
                            lstTreeNode.Add(cwNode);

                            string cwFileName = System.IO.Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "/Courses/" + cw.FileName;
                            // GetTempFileFullPath hashes the local path, so this names the
                            // decrypted copy that viewing this file would use; deleting it means a
                            // fresh copy is made from the new download. A failed delete is shown
                            // and the loop continues.
                            string decryptFilePath = GetTempFileFullPath(cwFileName);

                            // 下载之前先把可能存在的临时文件删除
                            if (File.Exists(decryptFilePath))
                            {
                                try
                                {
                                    File.Delete(decryptFilePath);
                                }
                                catch (Exception ex)
                                {
                                    MessageBox.Show(ex.Message);
                                }
                            }
                        }
                        else
                        {
                            // For a piclist, FileName is a folder and PicListFiles holds picture
                            // names separated by '|': a.jpg|b.jpg under c01/pics yields
                            // c01/pics/a.jpg and c01/pics/b.jpg, each paired with the same node.
                            string[] arrPicFile = cw.PicListFiles.Split(new char[] { '|' });
                            foreach (string file in arrPicFile)
                            {
                                string url = "http://course-files.example/Courses/" + cw.FileName;
                                lstUrl.Add(url + "/" + file);
                                lstTreeNode.Add(cwNode);

                                string cwFileName = System.IO.Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "/Courses/" + cw.FileName + "/" + file;
                                string decryptFilePath = GetTempFileFullPath(cwFileName);

                                // 下载之前先把可能存在的临时文件删除
                                if (File.Exists(decryptFilePath))
                                {
                                    try
                                    {
                                        File.Delete(decryptFilePath);
                                    }
                                    catch (Exception ex)
                                    {
                                        MessageBox.Show(ex.Message);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Courseware placed directly under the selected node, handled the same way as
                    // courseware inside a category.
                    CoursewareNodeData cw = tn.Tag as CoursewareNodeData;
                    
                    string url = "http://course-files.example/Courses/" + cw.FileName;
                    if (cw.Type != "piclist")
                    {
                        lstUrl.Add(url);
                        lstTreeNode.Add(tn);

                        string cwFileName = System.IO.Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "/Courses/" + cw.FileName;
                        string decryptFilePath = GetTempFileFullPath(cwFileName);

                        // 下载之前先把可能存在的临时文件删除
                        if (File.Exists(decryptFilePath))
                        {
                            try
                            {
                                File.Delete(decryptFilePath);
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show(ex.Message);
                            }
                        }
                    }
                    else
                    {
                        string[] arrPicFile = cw.PicListFiles.Split(new char[] { '|' });
                        foreach (string file in arrPicFile)
                        {
                            lstUrl.Add(url + "/" + file);
                            lstTreeNode.Add(tn);

                            string cwFileName = System.IO.Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "/Courses/" + cw.FileName + "/" + file;
                            string decryptFilePath = GetTempFileFullPath(cwFileName);

                            // 下载之前先把可能存在的临时文件删除
                            if (File.Exists(decryptFilePath))
                            {
                                try
                                {
                                    File.Delete(decryptFilePath);
                                }
                                catch (Exception ex)
                                {
                                    MessageBox.Show(ex.Message);
                                }
                            }
                        }
                    }
                }
            }

            // 灰掉这些树节点
            foreach (TreeNode node in lstTreeNode)
            {
                // Light gray marks a node as not yet downloaded, and DownloadCompletedCallback
                // sets it back to black. Nodes whose type is url in any letter case are left as
                // they are.
                if ((node.Tag as CoursewareNodeData).Type.ToLower() != "url")
                {
                    node.ForeColor = System.Drawing.Color.LightGray;
                }
            }

            // 开始下载这些文档
            if (lstUrl.Count > 0)
            {
                // Refresh repaints the label at once, because this handler keeps the UI thread
                // busy until all downloads have been started.
                this.lblProgress.Text = GlobalResource.GetString("准备下载...");
                this.lblProgress.Visible = true;
                this.lblProgress.Refresh();

                for (int i = 0; i < lstUrl.Count; i++)
                {
                    string url = lstUrl[i];
                    TreeNode downloadTn = lstTreeNode[i];
                    CoursewareNodeData cw = downloadTn.Tag as CoursewareNodeData;

                    // 逐一下载文件
                    // 1、此处为指定此课件要下载到本地课程文件夹的课件目录；
                    // 本地文档对应的目录
                    string localFilePath = "";
                    // For a single file the target is FileName under Courses; an entry whose path
                    // resolves outside the Courses folder, for example one starting with ../, is
                    // skipped without a message.
                    if (cw.Type != "piclist")
                    {
                        localFilePath = System.IO.Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "/Courses/" + cw.FileName;
                        if (!IsPathUnderCoursesFolder(localFilePath))
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // The picture name is the last segment of the URL built above, so the file
                        // lands in a folder named after FileName, which is created here if
                        // missing.
                        string fileName = Path.GetFileName(url);

                        localFilePath = System.IO.Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "/Courses/" + cw.FileName + "/" + fileName;
                        string pathName = System.IO.Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "/Courses/" + cw.FileName;
                        if (!IsPathUnderCoursesFolder(localFilePath) || !IsPathUnderCoursesFolder(pathName))
                        {
                            continue;
                        }
                        if (!System.IO.Directory.Exists(pathName))
                        {
                            // 父文件夹不存在，创建之
                            try
                            {
                                System.IO.Directory.CreateDirectory(pathName);
                            }
                            catch (Exception ex)
                            {
                                System.Windows.Forms.MessageBox.Show(ex.Message);
                            }
                        }
                    }

                    // One WebClient per file, so all files download at the same time and each
                    // reports into the same label; DownloadCompletedCallback disposes each client
                    // when it ends.
                    WebClient webClient = new WebClient();

                    // 忽略缓存
                    webClient.Headers.Add("Cache-Control", "no-cache");
                    webClient.Headers.Add("Pragma", "no-cache");

                    // 订阅下载进度事件
                    webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(DownloadProgressCallback);

                    // 订阅下载完成事件
                    webClient.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(DownloadCompletedCallback);

                    // 异步开始下载文件
                    try
                    {
                        // Started from a pool thread, the client does not raise its events on the
                        // UI thread, which is why both callbacks marshal through Invoke. The bare
                        // node is passed as user state, so the completion callback knows which
                        // node to recolor and runs no encryption step for these files.
                        Task.Run(() =>
                        {
                            Thread.Yield();
                            webClient.DownloadFileAsync(new Uri(url), localFilePath, downloadTn);
                        });
                    }
                    catch (Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show(GlobalResource.GetString("下载文件时出错：") + ex.Message);
                    }
                }
            }
            else
            {
                // Nothing to download: the label goes back to its idle text.
                lblProgress.Text = GlobalResource.GetString("蜂堡课程平台");
                System.Windows.Forms.MessageBox.Show(GlobalResource.GetString("没有需要下载的文件！"), GlobalResource.GetString("提示"));
            }
        }

        /// <summary>
        /// Downloads the single courseware file, or every picture of a piclist, of the selected
        /// node, with the same busy check and re-download confirmation as miDownloadFolder_Click.
        /// The target folder is computed once for all files, and each download carries a
        /// DownloadUserState whose ShouldEncrypt is false.
        /// </summary>
        private void miDownloadFile_Click(object sender, EventArgs e)
        {
            TreeNode tn = treeView1.SelectedNode;                       

            CoursewareNodeData cw = tn.Tag as CoursewareNodeData;
            string cwFileName = cw.FileName;

            // 检查是否有文件正在下载
            if (this.lblProgress.Text.IndexOf(GlobalResource.GetString("下载进度")) != -1 || this.lblProgress.Text.IndexOf(GlobalResource.GetString("正在下载...")) != -1)
            {
                MessageBox.Show(GlobalResource.GetString("请等待文件下载完成后再操作！"), GlobalResource.GetString("提示"));
                return;
            }

            // 检查是否已经下载过
            if (tn.ForeColor != System.Drawing.Color.LightGray)
            {
                // 提示是否重新下载
                if (MessageBox.Show(GlobalResource.GetString("确定要执行该操作吗？"), GlobalResource.GetString("提示"), MessageBoxButtons.OKCancel) != System.Windows.Forms.DialogResult.OK)
                    return;
            }
                        
            List<string> lstUrl = new List<string>();
            if (cw.Type != "piclist")
            {
                string url = "http://course-files.example/Courses/" + cwFileName;

                lstUrl.Add(url);

                string courseFilePath = System.IO.Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "/Courses/" + cw.FileName;
                string decryptFilePath = GetTempFileFullPath(courseFilePath);

                // 下载之前先把可能存在的临时文件删除
                if (File.Exists(decryptFilePath))
                {
                    try
                    {
                        // A displayed picture or PDF may still hold the decrypted temp file open,
                        // so the viewer for that extension is emptied before File.Delete. The PDF
                        // viewer is given emptypdf.pdf from the application folder instead of
                        // being left without a document.
                        string ext = Path.GetExtension(courseFilePath).ToLower();
                        if (ext.Equals(".jpg") || ext.Equals(".png") || ext.Equals(".gif") || ext.Equals(".bmp"))
                        {
                            if (pictureBox1.Image != null)
                            {
                                pictureBox1.Image.Dispose();
                                pictureBox1.Image = null;
                            }
                        }

                        if (ext.Equals(".pdf"))
                        {
                            if (pdfViewer1.Document != null)
                            {
                                pdfViewer1.Document.Dispose();
                                pdfViewer1.Document = null;

                                string filePath = Path.Combine(Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory), "emptypdf.pdf");
                                pdfViewer1.Document = PdfDocument.Load(this, filePath);
                            }
                        }

                        File.Delete(decryptFilePath);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
            }
            else
            {
                // Each picture gets its own URL, and its stale temp copy is removed as in the
                // folder download.
                string[] arrPicFile = cw.PicListFiles.Split(new char[] { '|' });
                string url = "http://course-files.example/Courses/" + cwFileName;
                foreach (string file in arrPicFile)
                {
                    lstUrl.Add(url + "/" + file);

                    string courseFilePath = System.IO.Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "/Courses/" + cw.FileName + "/" + file;
                    string decryptFilePath = GetTempFileFullPath(courseFilePath);

                    // 下载之前先把可能存在的临时文件删除
                    if (File.Exists(decryptFilePath))
                    {
                        try
                        {
                            File.Delete(decryptFilePath);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(ex.Message);
                        }
                    }
                }
            }

            string courseDownDir = "";
            if (cw.Type != "piclist")
            {
                // For a file the target folder is the one containing it, so FileName c01/intro.pdf
                // gives ...\Courses\c01; for a piclist it is the folder FileName itself. A folder
                // outside Courses ends the handler without a message, after the temp copies were
                // already deleted.
                courseDownDir = Path.GetDirectoryName(System.IO.Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "\\Courses\\" + cwFileName);
            }
            else
            {
                courseDownDir = System.IO.Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "\\Courses\\" + cwFileName;
            }
            if (!IsPathUnderCoursesFolder(courseDownDir))
            {
                return;
            }
            if (!System.IO.Directory.Exists(courseDownDir))
            {
                // 父文件夹不存在，创建之 
                System.IO.Directory.CreateDirectory(courseDownDir);      
            }

            // 开始下载这些文档
            foreach (string url in lstUrl)
            {
                // The label is reset once per file, before any file has reported progress.
                this.lblProgress.Text = GlobalResource.GetString("准备下载...");
                this.lblProgress.Visible = true;
                this.lblProgress.Refresh();

                WebClient webClient = new WebClient();

                // 忽略缓存
                webClient.Headers.Add("Cache-Control", "no-cache");
                webClient.Headers.Add("Pragma", "no-cache");

                // 订阅下载进度事件
                webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(DownloadProgressCallback);

                // 订阅下载完成事件
                webClient.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(DownloadCompletedCallback);

                // 逐一下载文件
                // 1、此处为指定此课件要下载到本地课程文件夹的课件目录；            
                // 本地文档对应的目录
                string fileName = courseDownDir + @"/" + Path.GetFileName(url);

                // 异步开始下载文件
                try
                {
                    // The local name is courseDownDir plus the URL's last segment: folder c01/pics
                    // with picture 1.jpg becomes ...\Courses\c01\pics/1.jpg. The state object
                    // carries the node so the completion callback can recolor it, and
                    // ShouldEncrypt false skips its encryption step.
                    Task.Run(() =>
                    {
                        var state = new DownloadUserState
                        {
                            Node = tn,
                            LocalFilePath = fileName,
                            ShouldEncrypt = false
                        };
                        webClient.DownloadFileAsync(new Uri(url), fileName, state);
                    });
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(GlobalResource.GetString("下载文件时出错：") + ex.Message);
                }
            }
        }

        /// <summary>
        /// Opens the course's official page; the selected node's Tag must be a CourseNodeData.
        /// </summary>
        private void miOfficialPage_Click(object sender, EventArgs e)
        {
            CourseNodeData cn = treeView1.SelectedNode.Tag as CourseNodeData;
            ShowPageInRequiredWebBrowser(cn.OfficialPage);
        }

        /// <summary>
        /// Opens the teacher page of the course; the selected node's Tag must be a CourseNodeData.
        /// </summary>
        private void miTeacherPage_Click(object sender, EventArgs e)
        {
            CourseNodeData cn = treeView1.SelectedNode.Tag as CourseNodeData;
            ShowPageInRequiredWebBrowser(cn.TeacherPage);
        }

        #region DownloadProgressCallback
        /// <summary>
        /// Raised by every active courseware client, so with several files running the label shows
        /// the percentage of whichever file reported last. Invoke runs the update on the UI thread
        /// and waits for it.
        /// </summary>
        private void DownloadProgressCallback(object sender, DownloadProgressChangedEventArgs e)
        {
            string msgProgress = string.Format(GlobalResource.GetString("下载进度：") + "{0}%", e.ProgressPercentage);
            try
            {
                this.Invoke(new System.Action(() =>
                {
                    this.lblProgress.Text = msgProgress;
                    this.lblProgress.Refresh();
                }));
            } catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
            }            
        }
        #endregion DownloadProgressCallback

        #region DownloadCompletedCallback
        /// <summary>
        /// Runs once per file, after success or error. The user state is a DownloadUserState from
        /// miDownloadFile_Click or a bare TreeNode from miDownloadFolder_Click; both yield the node
        /// to recolor, but only a DownloadUserState can ask for the encryption step.
        /// </summary>
        private void DownloadCompletedCallback(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // Each download has a WebClient of its own, released when it ends.
            (sender as WebClient)?.Dispose();
            try
            {
                this.Invoke(new System.Action(() =>
                {
                    // 先检测并获取文件下载的节点参数对象
                    TreeNode tn = null;
                    if (e.UserState is DownloadUserState state)
                    {
                        tn = state.Node;
                    }
                    else if (e.UserState is TreeNode node)
                    {
                        tn = node;
                    }

                    if (e.Error != null)
                    {
                        string msg = GlobalResource.GetString("下载出错：") + e.Error.Message;
                        this.lblProgress.Text = msg;
                        this.lblProgress.Refresh();
                    }
                    else
                    {
                        this.lblProgress.Text = GlobalResource.GetString("下载完成！");
                        this.lblProgress.Refresh();
                        if (e.UserState is DownloadUserState state_)
                        {
                            // 在这里执行下载完成后的后续处理，例如
                            // 如果需要加密，则对下载后的本地文件进行加密处理
                            if (state_.ShouldEncrypt && !string.IsNullOrEmpty(state_.LocalFilePath) && File.Exists(state_.LocalFilePath))
                            {
                                // 如果源文件存在，先将源文件改名
                                string newName = "";
                                // With ShouldEncrypt set, the file goes through
                                // FileEncryption3.XorCurrentFile and is renamed beside itself:
                                // ...\c01\a.pdf becomes ...\c01\a_encrypt.tmp. An older file of
                                // that name is deleted first because File.Move does not overwrite.
                                string newPath = Path.Combine(Path.GetDirectoryName(state_.LocalFilePath), Path.GetFileNameWithoutExtension(state_.LocalFilePath) + "_encrypt.tmp");
                                if (File.Exists(newPath))
                                {
                                    File.Delete(newPath);
                                }

                                FileEncryption3.XorCurrentFile(state_.LocalFilePath, out newName);
                                File.Move(state_.LocalFilePath, newPath);
                            }
                        }
                    }

                    // 更改节点颜色
                    if (tn != null)
                    {
                        // Black marks the node as downloaded, and this runs after an error as
                        // well; UpdateNormeroFolderColors then recolors the folders of both other
                        // trees.
                        tn.ForeColor = System.Drawing.Color.Black;
                        UpdateNormeroFolderColors(this.treeView2.Nodes);
                        UpdateNormeroFolderColors(this.treeView2_P3.Nodes);
                    }
                }));
            } catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
            }            
        }
        #endregion DownloadCompletedCallback

        // 获取应用程序自建临时文件的完整路径
        private string GetTempFileFullPath(string fileName)
        {
            // Slashes become the platform separator before hashing, so C:\App/Courses/a.pdf and
            // C:\App\Courses\a.pdf give the same MD5 and therefore the same temp name, whichever
            // separator a caller used.
            fileName = fileName.Replace('/', Path.DirectorySeparatorChar);

            // 获取文件名的MD5值
            string md5Value = ToolFunctions.CalculateMD5(fileName);
            // Only an exact .mp4 extension is kept, and .MP4 becomes .tmp: lesson.mp4 maps to
            // <md5>_decrypt.mp4 in AppTempFolder, notes.pdf to <md5>_decrypt.tmp.
            string extension = (Path.GetExtension(fileName) == ".mp4") ? ".mp4" : ".tmp";

            return Path.Combine(AppTempFolder, md5Value + "_decrypt" + extension);
        }
        /// <summary>
        /// Same naming as GetTempFileFullPath, but placed in the folder named by the TEMP
        /// environment variable.
        /// </summary>
        private string GetUserTempFileFullPath(string fileName)
        {
            fileName = fileName.Replace('/', Path.DirectorySeparatorChar);

            // 获取文件名的MD5值
            string md5Value = ToolFunctions.CalculateMD5(fileName);
            string extension = (Path.GetExtension(fileName) == ".mp4") ? ".mp4" : ".tmp";

            string strTempFolder = Environment.GetEnvironmentVariable("TEMP");
            return strTempFolder + @"\" + md5Value + "_decrypt" + extension;
        }
        /// <summary>
        /// Same naming again, placed in the Temp folder under the Windows directory.
        /// </summary>
        private string GetWindowsTempFileFullPath(string fileName)
        {
            fileName = fileName.Replace('/', Path.DirectorySeparatorChar);

            // 获取文件名的MD5值
            string md5Value = ToolFunctions.CalculateMD5(fileName);
            string extension = (Path.GetExtension(fileName) == ".mp4") ? ".mp4" : ".tmp";

            string strTempFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
            return strTempFolder + @"\" + md5Value + "_decrypt" + extension;
        }

        /// <summary>
        /// Produces two derived files in order: first the encrypted copy, made from the plain local
        /// file by FileEncryption3.XorCurrentFile and a rename, then the decrypted temp copy, made
        /// from the encrypted one by FileEncryption3.XorFile. Each step runs only when its target
        /// is missing, so a repeated call changes nothing and an existing decrypted copy is kept
        /// until a download handler deletes it. Without either a plain file or an encrypted copy
        /// nothing is produced.
        /// </summary>
        private void EnsureCoursewareReady(string localTempFilePath, string localTempFilePath_encrypted, string appTempFilePath_decrypted)
        {            
            // 如果目标加密文件不存在则创建之（源文件加密并保存到目标加密文件）
            if (!File.Exists(localTempFilePath_encrypted))
            {
                // 如果源文件存在，先将源文件改名
                if (File.Exists(localTempFilePath))
                {
                    string newName = "";
                    FileEncryption3.XorCurrentFile(localTempFilePath, out newName);
                    if (File.Exists(localTempFilePath_encrypted))
                    {
                        File.Delete(localTempFilePath_encrypted);
                    }
                    // The move consumes the plain file, so afterwards only the encrypted copy is
                    // left.
                    File.Move(localTempFilePath, localTempFilePath_encrypted);
                }
            }

            // 如果目标解密文件不存在则创建之（从目标加密文件解密到目标解密文件）
            if (!File.Exists(appTempFilePath_decrypted))
            {
                if (File.Exists(localTempFilePath_encrypted))
                {
                    string newName = "";
                    FileEncryption3.XorFile(localTempFilePath_encrypted, appTempFilePath_decrypted, out newName);

                }
            }
        }

        /// <summary>
        /// Compares the curriculum version in the local definition file with the server's and calls
        /// StartupCurriculumCenter(false) when the server is newer. It returns -1 on every path,
        /// and errors such as a missing file or an empty server list are only written to the
        /// console.
        /// </summary>
        public int CheckCurriculumNewVersion()
        {
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    // The definition file is read relative to the current directory and decrypted
                    // with EncryptStringHelper before it is parsed as JSON.
                    string content = EncryptStringHelper.Decrypt(File.ReadAllText("Courses_Series_Definition/courses_series_definition.json"), "CURRICULUM_PASSWORD_PLACEHOLDER");

                    string version = "";

                    JObject curriculum = JObject.Parse(content);
                    // 当前课程体系名称
                    string curriculumName = "";
                    // Each top-level property is one curriculum section; the loop overwrites
                    // version each time, so the last section's version is the one compared.
                    foreach (var curriculumSection in curriculum)
                    {
                        curriculumName = curriculumSection.Key;

                        // 当前课程体系版本
                        JToken curriculumContent = curriculumSection.Value;
                        version = curriculumContent["version"].Value<string>();                        
                    }

                    Version local_version = new Version(version);

                    string url = "http://course-center.example/CosCenter.aspx?method=getCoursePlatformCurriculumVersion";
                    string newContent = webClient.DownloadString(url);
                    var responseData = JsonConvert.DeserializeObject<ResponseData>(newContent);

                    // Only the first entry of Data is read, and its VersionNum must parse as a
                    // Version or the catch below takes over.
                    string curriculumVersion = responseData.Data[0].VersionNum;


                    // System.Version compares part by part as numbers: a local 1.2 against a
                    // server 1.10 counts as older, since 2 is less than 10.
                    Version server_version = new Version(curriculumVersion);

                    if (server_version > local_version)
                    {
                        // 检查版本号，如果需要更新则更新
                        StartupCurriculumCenter(false);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }

            return -1;
        }

        /// <summary>
        /// Compares the running assembly's version with the server's platform version and decides
        /// how strongly to push an update. HasNewVersion is true for any newer server version, even
        /// one differing only in the revision part, but a prompt appears only in the cases below;
        /// on an exception it keeps whatever value it had.
        /// </summary>
        public void CheckPlatformNewVersion(out bool HasNewVersion, bool bCheckVersion3rdBit)
        {
            HasNewVersion = false;
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    Version version = Assembly.GetExecutingAssembly().GetName().Version; // 当前版本
                    string url = "http://course-center.example/CosCenter.aspx?method=getCoursePlatformVersion";
                    string content = webClient.DownloadString(url);
                    var responseData = JsonConvert.DeserializeObject<ResponseData>(content);

                    string versionNum = responseData.Data[0].VersionNum;
                    // ForceUpdate is a comma-separated list of ids with empty entries dropped, so
                    // 12,,15, gives 12 and 15; a match with COSNUM makes the update mandatory.
                    string forceUpdateSchoolNums = responseData.Data[0].ForceUpdate;
                    
                    string[] forceUpdateSchoolNumArr = null;
                    if (!string.IsNullOrEmpty(forceUpdateSchoolNums))
                    {
                        forceUpdateSchoolNumArr = forceUpdateSchoolNums.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    }


                    Version newestVersion = new Version(versionNum);

                    HasNewVersion = newestVersion > version;

                    if (HasNewVersion)
                    {
                        // 定义下载链接对应的文件
                        string downloadUrl = "";
                        // The installer follows the interface language; any language other than
                        // these three leaves downloadUrl empty.
                        if (GlobalResource.GetLanguage() == "Chinese")
                        {
                            downloadUrl = "http://course-files.example/course_platform_installer_zh.zip";
                        }
                        else if (GlobalResource.GetLanguage() == "English")
                        {
                            downloadUrl = "http://course-files.example/course_platform_installer_en.zip";
                        }
                        else if (GlobalResource.GetLanguage() == "Japanese")
                        {
                            downloadUrl = "http://course-files.example/course_platform_installer_jp.zip";
                        }


                        // 为当前学校进行强制性安装
                        if ((forceUpdateSchoolNumArr != null) && forceUpdateSchoolNumArr.Contains(COSNUM))
                        {
                            // Mandatory update: declining here, or cancelling the save dialog in
                            // DownloadAndInstallUpdate, exits the application.
                            if (MessageBox.Show(GlobalResource.GetString("发现新版本！请下载并安装，否则系统无法使用。现在立即开始下载吗？"), GlobalResource.GetString("更新提示"), MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
                            {
                                DownloadAndInstallUpdate(downloadUrl, true);
                            }
                            else
                            {
                                System.Windows.Forms.Application.Exit();
                            }
                        }
                        else  // 未指定强制性安装则是软件自检
                        {
                            // 软件自检强制要求安装
                            // 检查主版本号
                            int major_diff = newestVersion.Major - version.Major;
                            // Severity by part: local 2.3.1 against server 3.0.0 is mandatory;
                            // against 2.4.0 it is an optional prompt, since major_diff is 0 and
                            // minor_diff is 1 while build_diff -1 is ignored; against 2.3.5 it
                            // prompts only when bCheckVersion3rdBit is set.
                            int minor_diff = newestVersion.Minor - version.Minor;
                            int build_diff = newestVersion.Build - version.Build;

                            if (major_diff > 0)
                            {
                                if (MessageBox.Show(GlobalResource.GetString("发现新版本！请下载并安装，否则系统无法使用。现在立即开始下载吗？"), GlobalResource.GetString("更新提示"), MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
                                {
                                    DownloadAndInstallUpdate(downloadUrl, true);
                                }
                                else
                                {
                                    System.Windows.Forms.Application.Exit();
                                }
                            }
                            else if (major_diff == 0 && minor_diff > 0)
                            {
                                if (MessageBox.Show(GlobalResource.GetString("发现新版本！是否立即下载并安装？"), GlobalResource.GetString("更新提示"), MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
                                {
                                    DownloadAndInstallUpdate(downloadUrl, false);

                                }
                            }
                            else if (major_diff == 0 && minor_diff == 0 && build_diff > 0)
                            {
                                if (bCheckVersion3rdBit)
                                {
                                    if (MessageBox.Show(GlobalResource.GetString("发现新版本！是否立即下载并安装？"), GlobalResource.GetString("更新提示"), MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
                                    {
                                        DownloadAndInstallUpdate(downloadUrl, false);

                                    }
                                }                                
                            }
                        }                        
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Asks where to save the installer and, after confirmation, downloads it on a
        /// BackgroundWorker while the course tree is hidden and the progress group with its cancel
        /// button is shown. _serverFileToDownload must be set before the worker starts, since
        /// Worker_DoWork and its completion handler read it.
        /// </summary>
        private void DownloadAndInstallUpdate(string downloadUrl, bool forceDownload)
        {
            // 替换成服务器上的文件路径
            _serverFileToDownload = downloadUrl;
            // Only the URL's path goes into the suggested name; the filter is set just for .zip
            // and .rar names.
            string fileName = GetFileNameFromUrl(_serverFileToDownload);

            SaveFileDialog sfd = new SaveFileDialog();
            sfd.FileName = fileName;  //要保存的文件名
            sfd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);  //桌面路径

            var ext = Path.GetExtension(fileName).ToLower();
            if (ext.Equals(".zip"))
            {
                sfd.Filter = GlobalResource.GetString("ZIP 压缩文件 (*.zip)|*.zip|所有文件 (*.*)|*.*");
            }
            else if (ext.Equals(".rar"))
            {
                sfd.Filter = GlobalResource.GetString("RAR 压缩文件 (*.rar)|*.rar|所有文件 (*.*)|*.*");
            }
            if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                this.treeView1.Visible = false;

                _worker = new BackgroundWorker();
                _worker.DoWork += Worker_DoWork;
                _worker.RunWorkerAsync(sfd.FileName); // 启动下载任务

                this.groupBoxDownload.Text = GlobalResource.GetString("正在下载蜂堡课程平台");
                this.groupBoxDownload.Visible = true;
                this.progressBar1.Visible = true;
                this.button1.Visible = true;
            }
            else
            {
                // With forceDownload set, leaving the dialog without a path ends the application.
                if (forceDownload)
                {
                    MessageBox.Show(GlobalResource.GetString("在安装新版本之前，系统无法使用！"), GlobalResource.GetString("更新提示"));
                    System.Windows.Forms.Application.Exit();
                }
            }
        }


        /// <summary>
        /// Runs on the worker thread but only starts the asynchronous download and returns, so the
        /// worker finishes long before the file does and the handlers below do the rest. _webClient
        /// is kept in a field so button1_Click can cancel it.
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            string localFilePath = e.Argument as string;
            _webClient = new WebClient();
            _webClient.DownloadProgressChanged += (s, args) =>
            {
                progressBar1.Invoke(new System.Action(() => { progressBar1.Value = args.ProgressPercentage; }));
            };            
            // Two completion handlers split the cases: this one acts only when the download was
            // not cancelled, the next only when it was. Both hide the download panel and show the
            // tree again.
            _webClient.DownloadFileCompleted += (s, args) =>
            {
                if (!args.Cancelled)
                {
                    try
                    {
                        this.Invoke(new System.Action(() =>
                        {
                            this.groupBoxDownload.Visible = false;
                            progressBar1.Visible = false;
                            button1.Visible = false;
                            this.treeView1.Visible = true;
                        }));

                        // After success the message depends on which URL was fetched; for the
                        // three platform installers the application exits once the message is
                        // closed.
                        if (args.Error != null)
                        {
                            System.Windows.Forms.MessageBox.Show(GlobalResource.GetString("下载出错：") + args.Error.Message);
                        }
                        else if (_serverFileToDownload.Equals("http://game-downloads.example/gameDownload/thinking_game.zip"))
                        {
                            System.Windows.Forms.MessageBox.Show(GlobalResource.GetString("文件下载成功！解压缩之后无需安装，直接双击目录下的'蜂堡未来思维.exe'文件，即可运行。"), GlobalResource.GetString("下载完成"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        else if (_serverFileToDownload.Equals("http://course-files.example/course_platform_installer_zh.zip") || _serverFileToDownload.Equals("http://course-files.example/course_platform_installer_en.zip") || _serverFileToDownload.Equals("http://course-files.example/course_platform_installer_jp.zip"))
                        {
                            System.Windows.Forms.MessageBox.Show(GlobalResource.GetString("文件下载成功！解压缩后双击目录下的‘蜂堡课程平台安装程序.exe’文件即可完成安装！注意安装时请选择既有安装目录，否则已下载的课件将需要重新下载。"), GlobalResource.GetString("下载完成"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                            System.Windows.Forms.Application.Exit();
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
            };
            // Cancellation only restores the UI, with no message.
            _webClient.DownloadFileCompleted += (s, args) =>
            {
                if (args.Cancelled)
                {
                    try
                    {
                        this.Invoke(new System.Action(() =>
                        {
                            this.groupBoxDownload.Visible = false;
                            progressBar1.Visible = false;
                            button1.Visible = false;
                            this.treeView1.Visible = true;
                        }));
                    } catch (Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show(ex.Message);
                    }                    
                }                
            };            
            _webClient.DownloadFileAsync(new Uri(_serverFileToDownload), localFilePath); // 下载服务器上的文件到指定本地路径
        }

        /// <summary>
        /// Cancels the update download after confirmation; _webClient is the client created by
        /// Worker_DoWork, and the button is shown when that worker is started.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            // 提示用户确认取消下载
            DialogResult result = MessageBox.Show(GlobalResource.GetString("是否要取消下载？"), GlobalResource.GetString("取消下载"), MessageBoxButtons.YesNo);
            if (result == DialogResult.Yes)
            {
                // CancelAsync makes the client raise DownloadFileCompleted with Cancelled true,
                // which the second handler in Worker_DoWork uses to restore the UI.
                _webClient.CancelAsync(); // 取消下载任务
            }
        }

        /// <summary>
        /// Takes the last segment of the URL's path, so a URL whose path is /pkg/setup.zip and
        /// which carries a query returns setup.zip. An empty or relative URL makes new Uri throw.
        /// </summary>
        private static string GetFileNameFromUrl(string url)
        {
            Uri uri = new Uri(url);
            string localPath = uri.LocalPath;
            return Path.GetFileName(localPath);
        }

        /// <summary>
        /// Both paths are made absolute and given exactly one trailing separator before the prefix
        /// test. With base folder C:\App, C:\App/Courses/../x resolves to C:\App\x and fails,
        /// C:\App\CoursesOld\a fails because the root ends in a separator, and the Courses folder
        /// itself passes. Case is ignored, and any exception from GetFullPath, such as invalid
        /// characters, counts as outside.
        /// </summary>
        private static bool IsPathUnderCoursesFolder(string path)
        {
            try
            {
                char sep = Path.DirectorySeparatorChar;
                string root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory), "Courses")).TrimEnd(sep) + sep;
                string full = Path.GetFullPath(path).TrimEnd(sep) + sep;
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Downloads one file synchronously, blocking the calling thread, then converts it: a.pdf
        /// becomes a_encrypt.tmp in the same folder after FileEncryption3.XorCurrentFile.
        /// Beforehand it makes sure the folder named from NORMERO and COSNUM exists under Courses,
        /// and afterwards it marks the selected node of whichever of treeView2 and treeView2_P3 is
        /// visible as downloaded.
        /// </summary>
        private void webClientDownloadFile(string remoteFilePath, string localTempFilePath)
        {
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    MyNormeroCourseFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Courses", "NORMERO" + (MainForm.COSNUM).ToString());
                    if (!Directory.Exists(MyNormeroCourseFolder))
                    {
                        Directory.CreateDirectory(MyNormeroCourseFolder);
                    }

                    // The label holds the downloading text only while the blocking call runs and
                    // returns to its idle text right after it.
                    lblProgress.Text = string.Format(GlobalResource.GetString("正在下载..."));
                    webClient.DownloadFile(remoteFilePath, localTempFilePath);
                    lblProgress.Text = GlobalResource.GetString("蜂堡课程平台");

                    if (File.Exists(localTempFilePath))
                    {
                        string newName = "";
                        string newPath = Path.Combine(Path.GetDirectoryName(localTempFilePath), Path.GetFileNameWithoutExtension(localTempFilePath) + "_encrypt.tmp");
                        // File.Move does not overwrite, so an older encrypted copy is deleted
                        // first.
                        if (File.Exists(newPath))
                        {
                            File.Delete(newPath);
                        }

                        FileEncryption3.XorCurrentFile(localTempFilePath, out newName);
                        File.Move(localTempFilePath, newPath);
                    }

                    TreeNode tn = null;
                    if (treeView2.Visible == true)
                    {
                        tn = treeView2.SelectedNode;
                    }
                    else
                    {
                        tn = treeView2_P3.SelectedNode;
                    }

                    // 更改节点颜色
                    if (tn != null)
                    {
                        tn.ForeColor = System.Drawing.Color.Black;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Error: " + ex.Message);
                // The caller shows the error and stops at the first file that fails.
                lblProgress.Text = GlobalResource.GetString("下载出错：") + ex.Message;
                throw;
            }            
        }

        /// <summary>
        /// Picks the selected node of the visible tree, treeView2 or else treeView2_P3, and passes
        /// it to the three-argument overload, which gets null when nothing is selected.
        /// </summary>
        private void webClientDownloadFileAsync(string remoteFilePath, string localTempFilePath)
        {            
            TreeNode tn = null;
            if (treeView2.Visible == true)
            {
                tn = treeView2.SelectedNode;
            }
            else
            {
                tn = treeView2_P3.SelectedNode;
            }

            webClientDownloadFileAsync(remoteFilePath, localTempFilePath, tn);
        }

        #endregion Courseware download and update
    }
}
