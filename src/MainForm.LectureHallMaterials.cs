/*
 * Handles clicks on the lecture-hall course trees. A left click opens the chosen courseware in a
 * viewer picked by the node's ImageIndex. A right click builds a menu whose item downloads, or
 * downloads again, that courseware or a whole folder. Each file is cached in MyNormeroCourseFolder
 * under the MD5 of its source name, in three forms: a plain "<md5>.tmp" download, an XOR-encrypted
 * "<md5>_encrypt.tmp", and a decrypted working copy whose path comes from GetTempFileFullPath.
 * Opening turns a fresh download into the encrypted form and then decrypts the working copy. The
 * download handler depends on the right-click handler having selected the node, and lblProgress
 * text is both a status line and the marker of a running download.
 */
using System;
using System.Windows.Forms;
using AxWMPLib;
using Microsoft.Win32;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;
using System.Management;
using System.Media;
using System.Text;
using System.Text.RegularExpressions;
using System.Drawing;
using ZXing;
using PdfiumViewer;
using CefSharp.WinForms;
using CefSharp;
using ZXing.QrCode;
using System.Runtime.InteropServices.ComTypes;
using System.Net.Http;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.CodeDom.Compiler;
namespace CoursePlayer
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Shared mouse-down handler for both course trees. The left button, or button value 0,
        /// opens a leaf courseware node, and the right button prepares that tree's context menu.
        /// Root and "category" nodes are never opened. Each file-type branch rebuilds the same
        /// three cache paths from the node's data and repeats the same encrypt and decrypt sequence
        /// before filling its viewer.
        /// </summary>
        private void treeView2_P3_MouseDown(object sender, MouseEventArgs e)
        {
            TreeView treeView = (TreeView)sender; // treeView2 (我的讲堂) comes here too, through treeView2_MouseDown
            // As in treeView1_MouseDown, a button value of 0 (the control service) opens the selection.
            if (e.Button == MouseButtons.Left || (int)e.Button == 0)
            {
                // Every left click first puts the status line back to its idle text, so an earlier
                // hint or progress text does not linger.
                lblProgress.Text = GlobalResource.GetString("蜂堡课程平台");
                // Button value 0 has no pointer position to test, so the tree's current selection
                // is used; a real mouse click uses the node under the pointer.
                TreeNode myNode = (int)e.Button == 0 ? treeView.SelectedNode : treeView.GetNodeAt(e.X, e.Y);
                if (myNode != null)
                {
                    // Setting the selected icon to the normal icon keeps a node's file-type icon
                    // unchanged while it is selected.
                    myNode.SelectedImageIndex = myNode.ImageIndex;
                }

                //判断树是否为空，存储在树中的ID是否为空，
                if (myNode == null)
                {
                    return;
                }
                // Top-level nodes have no parent and are only containers here, so clicking one
                // opens nothing.
                if (myNode.Parent == null)
                {
                    return;
                }
                // 如果节点是分类节点，直接返回，不执行任何操作
                if (myNode.Tag != null && myNode.Tag.ToString() == "category")
                {
                    return;
                }

                // The ADT observation-record node opens nothing in the form and instead shows a QR
                // code for a rating page. If its Tag is not a NodeData, the handler ends without
                // doing anything.
                if(myNode.Text== GlobalResource.GetString("ADT观察记录"))
                {
                    if(myNode.Tag is NodeData)
                    {
                        NodeData  data = (NodeData)myNode.Tag;
                        // STAFFID is sent as staffID and STAFFNAME escaped as staffName.
                        // CourseId, CalendarId and COSNUM are appended unescaped.
                        string url = "https://www.course-platform.example/#/activityManagementRateH5?courseId=" + data.CourseId + "&calendarId=" + data.CalendarId + "&cosNum=" + COSNUM + "&staffID=" + STAFFID + "&staffName=" + Uri.EscapeDataString(STAFFNAME) + "&courseName=" + Uri.EscapeDataString(data.CourseName);
                        // The QR code is the whole action for this node, so the handler returns
                        // here.
                        ShowQRCode(url);
                        return;
                    }
                }
                else
                {
                    //每次点击节点时，只显示当前选中的节点，不显示上次选中的节点
                    treeView.SelectedNode = myNode;
                    //首先获取当前选定的节点，存储在树中的ID和名称  
                    CoursewareNodeData data = myNode.Tag as CoursewareNodeData;
                    // Icon indices set the file type: 3 video, 4 PDF, 5 picture set, 6 picture, 7
                    // Word, 8 PowerPoint, 9 Excel, 10 text, 11 online courseware. Any other index
                    // shows an "unsupported" message.
                    if (myNode.ImageIndex == CommonConst.ICON_VIDEO)//视频文件
                    {
                        // The six InitializeDesktop flags, as this method uses them, pair in order
                        // with the video player, PDF viewer, thumbnail panel, single picture box,
                        // text box and web browser. Each branch switches on its own viewer before
                        // loading.
                        InitializeDesktop(true, false, false, false, false, false);
                        {
                            // The cache key is the MD5 of the node's FileName. If that hash is
                            // "X", the files are "X.tmp" for the plain download and
                            // "X_encrypt.tmp" for the encrypted copy, and the working copy path is
                            // derived from the encrypted one.
                            string md5 = ToolFunctions.CalculateMD5(data.FileName);
                            string localFilePath = Path.Combine(MyNormeroCourseFolder, md5 + ".tmp");
                            string localEncryptFilePath = Path.Combine(MyNormeroCourseFolder, md5 + "_encrypt.tmp");
                            string tempFilePath = GetTempFileFullPath(localEncryptFilePath);
                            // For video, the decrypted working copy gets an .mp4 extension before
                            // its path is handed to axWindowsMediaPlayer1.
                            tempFilePath = Path.ChangeExtension(tempFilePath, ".mp4");

                            //灰显或文件未缓存过
                            if ((myNode.ForeColor == Color.LightGray) || ((!File.Exists(localFilePath)) && (!File.Exists(localEncryptFilePath))))
                            {
                                if (!IsOffline)
                                {
                                    lblProgress.Text = GlobalResource.GetString("点击鼠标右键可下载");
                                }
                                return;
                            }
                            // Called with all three paths before the existence checks below, so
                            // those checks see whatever state it leaves the cache in.
                            EnsureCoursewareReady(localFilePath, localEncryptFilePath, tempFilePath);

                            // A first open after download has only the plain file. It is
                            // XOR-processed, moved to the encrypted name, and then the encrypted
                            // file is decrypted into the working copy. The move runs only when the
                            // encrypted name is free, so File.Move never meets an existing
                            // destination.
                            if (!File.Exists(localEncryptFilePath))
                            {
                                string encryptPath = "";
                                //加密文件
                                FileEncryption3.XorCurrentFile(localFilePath, out encryptPath);
                                // After this move the plain "<md5>.tmp" no longer exists, so later
                                // opens always take the else branch below.
                                File.Move(localFilePath, localEncryptFilePath);
                                if (!File.Exists(tempFilePath))
                                {
                                    string decryptFilePath = "";
                                    FileEncryption3.XorFile(localEncryptFilePath, tempFilePath, out decryptFilePath);
                                    axWindowsMediaPlayer1.URL = tempFilePath;
                                }
                            }
                            else
                            {
                                // With the encrypted copy present, the working copy is decrypted
                                // only when missing. A working copy left from an earlier open is
                                // played as it is, without decrypting again.
                                if (!File.Exists(tempFilePath))
                                {
                                    string decryptFilePath = "";
                                    FileEncryption3.XorFile(localEncryptFilePath, tempFilePath, out decryptFilePath);
                                    axWindowsMediaPlayer1.URL = tempFilePath;
                                }
                                else
                                {
                                    //已经播放过一次了
                                    axWindowsMediaPlayer1.URL = tempFilePath;
                                }
                            }

                        }
                    }
                    else if (myNode.ImageIndex == CommonConst.ICON_PDF)// pdf文件内置显示
                    {
                        // Starts in PDF-viewer mode; the image-conversion path below switches the
                        // viewers again.
                        InitializeDesktop(false, true, false, false, false, false);

                        //从注册表中读取pdf文件的打开方式配置。
                        bool convertPdfToImages = false;
                        // The PdfOpenMethod value is read from the global or China registry key,
                        // chosen by build version. A missing, empty or "2" value selects
                        // page-to-image conversion, and any other value uses the embedded viewer.
                        // If the key itself is absent, convertPdfToImages stays false and the
                        // embedded viewer is used.
                        RegistryKey rKeyOn = (GlobalResource.IsGlobalVersion()) ? Registry.CurrentUser.OpenSubKey(CommonConst.REGISTRY_KEY_GLOBAL) : Registry.CurrentUser.OpenSubKey(CommonConst.REGISTRY_KEY_CHINA);
                        if (rKeyOn != null)
                        {
                            //结果转成字符串
                            string pdfOpenMethod = (string)rKeyOn.GetValue("PdfOpenMethod");
                            // The key is closed as soon as its one value has been read.
                            rKeyOn.Close();
                            if ((pdfOpenMethod == null) || (pdfOpenMethod.Equals("")) || (pdfOpenMethod.Equals("2")))
                            {
                                convertPdfToImages = true;
                            }
                        }

                        //判断没有指定文件名，
                        string md5 = ToolFunctions.CalculateMD5(data.FileName);
                        string localFilePath = Path.Combine(MyNormeroCourseFolder, md5 + ".tmp");
                        string localEncryptFilePath = Path.Combine(MyNormeroCourseFolder, md5 + "_encrypt.tmp");
                        string tempFilePath = GetTempFileFullPath(localEncryptFilePath);

                        //灰显或文件未缓存过
                        if ((myNode.ForeColor == Color.LightGray) || ((!File.Exists(localFilePath)) && (!File.Exists(localEncryptFilePath))))
                        {
                            if (!IsOffline)
                            {
                                lblProgress.Text = GlobalResource.GetString("点击鼠标右键可下载");
                            }
                            return;
                        }

                        // Same cache preparation as for video; no extension change is made, so the
                        // PDF viewer and the converter both read the working copy at its own path.
                        EnsureCoursewareReady(localFilePath, localEncryptFilePath, tempFilePath);

                        //将下载到本地的文件进行加密
                        if (!File.Exists(localEncryptFilePath))
                        {
                            string encryptPath = "";
                            //加密文件
                            FileEncryption3.XorCurrentFile(localFilePath, out encryptPath);
                            File.Move(localFilePath, localEncryptFilePath);

                            //生成临时解密文件
                            if (!File.Exists(tempFilePath))
                            {
                                string decryptFilePath = "";
                                FileEncryption3.XorFile(localEncryptFilePath, tempFilePath, out decryptFilePath);
                            }

                        }
                        else//判断指定加密文件只有已经有解密文件
                        {
                            //如果没有解密文件则生成临时解密文件
                            if (!File.Exists(tempFilePath))
                            {
                                string decryptFilePath = "";
                                FileEncryption3.XorFile(localEncryptFilePath, tempFilePath, out decryptFilePath);
                            }
                            else
                            {
                                //已经播放过一次了
                            }
                        }
                        // 如果配置为转图片方式，则读取pdf文件转成图片
                        if (convertPdfToImages)
                        {
                            //显示正在读取提示
                            lblProgress.Text = GlobalResource.GetString("正在加载，请稍候...");
                            // Refresh paints the loading text at once, because the conversion
                            // below runs on the UI thread and no repaint would happen until it
                            // ends.
                            lblProgress.Refresh();
                            //PDF文件兼容转图片
                            InitializeDesktop(false, false, false, false, false, false);
                            ClearFlowLayoutPanelResources();
                            try
                            {
                                // 准备PDF转换参数
                                int pageCount = -1;
                                SizeF? originalSize = null;
                                float dpiX = 192; // 设置分辨率，可以根据需要调整
                                float dpiY = 192;
                                // 释放之前的PDF文档
                                if (pdfViewer1.Document != null)
                                {
                                    // The document currently shown is disposed and detached, so
                                    // the viewer no longer holds an earlier file open while pages
                                    // are rendered.
                                    pdfViewer1.Document.Dispose();
                                    pdfViewer1.Document = null;
                                }
                                // 获取PDF页数和第一页尺寸
                                using (var doc = PdfDocument.Load(tempFilePath))
                                {
                                    pageCount = doc.PageCount;
                                    // Only the first page's size is used, and it is applied to
                                    // every page. A PDF with no pages fails on this index and ends
                                    // in the catch below, which shows the error.
                                    originalSize = doc.PageSizes[0];
                                    //设置页码
                                    pdfViewer1.RefreshButtonStatus(false,false);
                                }
                                // 计算转换后的图片尺寸
                                int pageWidth = (int)(originalSize.Value.Width * (dpiX / 72));
                                int pageHeight = (int)(originalSize.Value.Height * (dpiY / 72));
                                // 限制最大尺寸防止内存溢出
                                pageWidth = Math.Min(pageWidth, 4000);
                                pageHeight = Math.Min(pageHeight, 4000);
                                // 批量转换和保存页面（缓解依次转换问题）
                                string picDirName = Path.GetDirectoryName(tempFilePath);
                                string baseName = Path.GetFileNameWithoutExtension(tempFilePath);
                                // 先于测试当前页是否已经存在
                                data.PicListFiles = "";
                                string firstExistingPageFileName = $"{baseName}_page1.png";
                                // If "<base>_page1.png" already exists beside the working copy,
                                // every page image is treated as already rendered, and no page is
                                // rendered again.
                                if (!File.Exists(Path.Combine(picDirName, firstExistingPageFileName)))
                                {
                                    int batchSize = 10; // 每批处理10页
                                    using (var doc = PdfDocument.Load(tempFilePath))
                                    {
                                        // Pages are rendered in groups of 10 from one open
                                        // document. With 23 pages, the groups are pages 0–9, 10–19
                                        // and 20–22, and each page is rendered and saved exactly
                                        // once as "<base>_page<n>.png" with n counting from 1.
                                        for (int page = 0; page < pageCount; page += batchSize)
                                        {
                                            int endPage = Math.Min(page + batchSize, pageCount);

                                            // 批量处理当前批次的页面
                                            for (int i = page; i < endPage; i++)
                                            {
                                                string outputFileName = $"{baseName}_page{i + 1}.png";
                                                string outputPath = Path.Combine(picDirName, outputFileName);

                                                // Each rendered image is disposed right after
                                                // saving, so only one page bitmap is held in memory
                                                // at a time.
                                                using (Image pageImage = doc.Render(i, pageWidth, pageHeight, dpiX, dpiY, false))
                                                {
                                                    // 保存图片到文件
                                                    pageImage.Save(outputPath);
                                                }

                                            }
                                        }
                                    }
                                }

                                // 预览文件生成结束
                                for (int i = 0; i < pageCount; i++)
                                {
                                    string outputFileName = baseName + "_page" + (i + 1).ToString() + ".png";
                                    string outputPath = Path.Combine(picDirName, outputFileName);
                                    if (i == 0)
                                    {
                                        data.PicListFiles += outputPath;
                                    }
                                    else
                                    {
                                        data.PicListFiles += "|";
                                        data.PicListFiles += outputPath;
                                    }
                                }

                                // 显示转换后的图片
                                List<string> pageImagePaths = new List<string>(data.PicListFiles.Split('|'));

                                // The loader fills flowLayoutPanel1 with the page images and wires
                                // each one to PictureBox_Click, the same click handler the
                                // picture-set thumbnails use.
                                SyncImageBatchLoader loader = new SyncImageBatchLoader(flowLayoutPanel1, PictureBox_Click, maxConcurrency: 8, pageSize: 100);
                                loader.LoadImagesBatch(pageImagePaths, true, false);
                                // The thumbnail panel is switched on only after loading, replacing
                                // the all-hidden state set before conversion.
                                InitializeDesktop(false, false, true, false, false, false);
                            }
                            catch (Exception ex)
                            {
                                // Any failure while loading, rendering or saving is shown as its
                                // message. The finally block still puts the status line back to
                                // idle.
                                MessageBox.Show(ex.Message);
                            }
                            finally
                            {
                                //显示加载完成
                                lblProgress.Text = GlobalResource.GetString("蜂堡课程平台");
                                lblProgress.Refresh();
                            }
                        }
                        else
                        {
                            // In viewer mode the decrypted working copy is opened in pdfViewer1,
                            // and PDF mode is switched on again after loading.
                            OpenPdfDocument(tempFilePath);
                            //设置PDF预览属性
                            pdfViewer1.RefreshButtonStatus(false, false);
                            InitializeDesktop(false,true,false,false,false,false);
                        }

                    }
                    else if (myNode.ImageIndex == CommonConst.ICON_PICLIST)//图片集文件
                    {

                        try
                        {
                            InitializeDesktop(false, false, true, false, false, false);
                            // The previous thumbnails are released with their boxes.
                            ClearFlowLayoutPanelResources();
                            // PicListFiles holds the set's picture sources separated by '|'. Each
                            // source is cached separately under the MD5 of its own name, with the
                            // same three-file scheme as single files.
                            string[] picfilenames = data.PicListFiles.Split('|');
                            Item[] items = new Item[picfilenames.Length];
                            for (int i = 0; i < picfilenames.Length; i++)
                            {
                                items[i] = new Item() { FilePath = picfilenames[i] };
                            }

                            // 使用项目列表创建多个显示图像
                            foreach (var item in items)
                            {
                                string md5 = ToolFunctions.CalculateMD5(item.FilePath);
                                string localFilePath = Path.Combine(MyNormeroCourseFolder, md5 + ".tmp");
                                string localEncryptFilePath = Path.Combine(MyNormeroCourseFolder, md5 + "_encrypt.tmp");
                                string tempFilePath = GetTempFileFullPath(localEncryptFilePath);

                                //灰显或文件未缓存过
                                if ((myNode.ForeColor == Color.LightGray) || ((!File.Exists(localFilePath)) && (!File.Exists(localEncryptFilePath))))
                                {
                                    if (!IsOffline)
                                    {
                                        lblProgress.Text = GlobalResource.GetString("点击鼠标右键可下载");
                                    }
                                    return;
                                }
                                EnsureCoursewareReady(localFilePath, localEncryptFilePath, tempFilePath);

                                //确保加密文件已经生成
                                if (!File.Exists(localEncryptFilePath))
                                {
                                    string encryptPath = "";
                                    //加密文件
                                    FileEncryption3.XorCurrentFile(localFilePath, out encryptPath);
                                    File.Move(localFilePath, localEncryptFilePath);
                                    if (!File.Exists(tempFilePath))
                                    {
                                        string decryptFilePath = "";
                                        FileEncryption3.XorFile(localEncryptFilePath, tempFilePath, out decryptFilePath);
                                    }
                                }
                                else//判断指定加密文件只有已经有解密文件
                                {
                                    //如果没有解密文件则生成临时解密文件
                                    if (!File.Exists(tempFilePath))
                                    {
                                        string decryptFilePath = "";
                                        FileEncryption3.XorFile(localEncryptFilePath, tempFilePath, out decryptFilePath);
                                    }
                                    else
                                    {
                                        //已经播放过一次了
                                    }
                                }

                                // 加载图片
                                PictureBoxExtraData pictureBoxExtraDataTmp = new PictureBoxExtraData();
                                pictureBoxExtraDataTmp.ImageFilePath = tempFilePath;
                                pictureBoxExtraDataTmp.EnablePrint = true;
                                pictureBoxExtraDataTmp.EnableSave = false;

                                // 原图片宽度和高度
                                Image  img = Image.FromFile(tempFilePath);
                                int imageWidth = img.Width;
                                int imageHeight = img.Height;


                                // The thumbnail's longer side is set to the image's shorter side,
                                // keeping the aspect ratio. A 1600×900 image gives 900 × (int)(900
                                // × 900/1600) = 900×506. An 800×600 portrait image gives 600 ×
                                // 450. A square image keeps its size.
                                int nSize = Math.Min(imageWidth, imageHeight);

                                int nimageBoxWidth;
                                int nimageBoxHeight;

                                //按照最小边缩放
                                if (imageWidth > imageHeight)
                                {
                                    nimageBoxWidth = nSize;
                                    nimageBoxHeight = (int)(imageHeight * (nSize * 1.0 / imageWidth));
                                }
                                else
                                {
                                    nimageBoxHeight = nSize;
                                    nimageBoxWidth = (int)(imageWidth * (nSize * 1.0 / imageHeight));
                                }

                                //按照比例计算缩略图的宽高
                                Image thumbnail = img.GetThumbnailImage(nimageBoxWidth, nimageBoxHeight, null, IntPtr.Zero);
                                img.Dispose();

                                // 创建PictureBox控件并将图像赋值给PictureBox的Image属性
                                PictureBox pictureBox = new PictureBox();
                                pictureBox.BorderStyle = BorderStyle.FixedSingle;
                                pictureBox.Image = thumbnail;
                                pictureBox.SizeMode = PictureBoxSizeMode.Zoom;
                                //设置缩略图控件尺寸
                                pictureBox.Width = 200;
                                pictureBox.Height = 200;
                                //定义PictureBox的Tag属性，存储图片文件名
                                pictureBox.Tag = pictureBoxExtraDataTmp;
                                pictureBox.Click += PictureBox_Click;

                                // 将PictureBox添加到FlowLayoutPanel中
                                flowLayoutPanel1.Controls.Add(pictureBox);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure leaves a partly filled panel and says why.
                            Console.WriteLine("Error: " + ex.Message);
                            MessageBox.Show(ex.Message);
                        }

                    }
                    else if (myNode.ImageIndex == CommonConst.ICON_PIC)//图片文件
                    {
                        InitializeDesktop(false, false, false, true, false, false);
                        // The picture node's FileName may hold more than a URL. The regex takes
                        // the first http or https run up to whitespace or a double quote, and that
                        // text, not the whole FileName, becomes the cache key. If no URL is found,
                        // nothing is loaded.
                        string regexString = @"(http[s]?://[^\s\""]+)"; // 匹配URL的正则表达式 
                        Match match = Regex.Match(data.FileName, regexString);
                        if (match.Success)
                        {
                            // The MD5 of the extracted URL must match the key the download handler
                            // uses for picture nodes, which extracts the URL the same way.
                            string md5 = ToolFunctions.CalculateMD5(match.Value);
                            string localFilePath = Path.Combine(MyNormeroCourseFolder, md5 + ".tmp");
                            string localEncryptFilePath = Path.Combine(MyNormeroCourseFolder, md5 + "_encrypt.tmp");
                            string tempFilePath = GetTempFileFullPath(localEncryptFilePath);

                            //灰显或文件未缓存过
                            if ((myNode.ForeColor == Color.LightGray) || ((!File.Exists(localFilePath)) && (!File.Exists(localEncryptFilePath))))
                            {
                                if (!IsOffline)
                                {
                                    lblProgress.Text = GlobalResource.GetString("点击鼠标右键可下载");
                                }
                                return;
                            }
                            EnsureCoursewareReady(localFilePath, localEncryptFilePath, tempFilePath);

                            //确保加密文件已经生成
                            if (!File.Exists(localEncryptFilePath))
                            {
                                string encryptPath = "";
                                //加密文件
                                FileEncryption3.XorCurrentFile(localFilePath, out encryptPath);
                                File.Move(localFilePath, localEncryptFilePath);
                                if (!File.Exists(tempFilePath))
                                {
                                    string decryptFilePath = "";
                                    FileEncryption3.XorFile(localEncryptFilePath, tempFilePath, out decryptFilePath);
                                }
                            }
                            else//判断指定加密文件只有已经有解密文件
                            {
                                //如果没有解密文件则生成临时解密文件
                                if (!File.Exists(tempFilePath))
                                {
                                    string decryptFilePath = "";
                                    FileEncryption3.XorFile(localEncryptFilePath, tempFilePath, out decryptFilePath);
                                }
                                else
                                {
                                    //已经播放过一次了
                                }
                            }

                            // 加载图片
                            PictureBoxExtraData pictureBoxExtraDataTmp = new PictureBoxExtraData();
                            pictureBoxExtraDataTmp.ImageFilePath = tempFilePath;
                            pictureBoxExtraDataTmp.EnablePrint = true;
                            pictureBoxExtraDataTmp.EnableSave = false;

                            // Images larger than pictureBox1 in either dimension are zoomed to
                            // fit. Smaller ones are centred at their natural size without scaling.
                            Image img = Image.FromFile(tempFilePath);
                            if ((img.Width > pictureBox1.Width) || (img.Height > pictureBox1.Height))
                            {
                                pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
                            }
                            else
                            {
                                pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
                            }
                            // InitializeDesktop above released the previous image. The download
                            // handler disposes pictureBox1.Image before deleting its file, to
                            // release the lock.
                            pictureBox1.Image = img;
                            //定义PictureBox的Tag属性，存储图片文件名
                            pictureBox1.Tag = pictureBoxExtraDataTmp;

                        }

                    }
                    else if (myNode.ImageIndex == CommonConst.ICON_WORD)//word文件
                    {
                        // Word, PowerPoint and Excel all open in webBrowser1, through the sixth
                        // InitializeDesktop flag.
                        InitializeDesktop(false, false, false, false, false, true);
                        string fileOrURLName = data.FileName;
                        string md5 = ToolFunctions.CalculateMD5(fileOrURLName);
                        // The extension is taken from the original name, for example ".docx".
                        string fileExtension = Path.GetExtension(fileOrURLName);
                        string localFilePath = Path.Combine(MyNormeroCourseFolder, md5 + ".tmp");
                        string localEncryptFilePath = Path.Combine(MyNormeroCourseFolder, md5 + "_encrypt.tmp");
                        string tempFilePath = GetTempFileFullPath(localEncryptFilePath);
                        // showFilePath is the working copy's folder and base name with that
                        // original extension, so webBrowser1 navigates to a file that keeps its
                        // document type.
                        string showFilePath = Path.Combine(Path.GetDirectoryName(tempFilePath), Path.GetFileNameWithoutExtension(tempFilePath) + fileExtension);

                        //灰显或文件未缓存过
                        if ((myNode.ForeColor == Color.LightGray) || ((!File.Exists(localFilePath)) && (!File.Exists(localEncryptFilePath))))
                        {
                            if (!IsOffline)
                            {
                                lblProgress.Text = GlobalResource.GetString("点击鼠标右键可下载");
                            }
                            return;
                        }
                        EnsureCoursewareReady(localFilePath, localEncryptFilePath, tempFilePath);

                        //确保加密文件已经生成
                        if (!File.Exists(localEncryptFilePath))
                        {
                            string encryptPath = "";
                            //加密文件
                            FileEncryption3.XorCurrentFile(localFilePath, out encryptPath);
                            // As for the other types, the plain download becomes the encrypted
                            // copy, and a decrypted working copy is made from it.
                            File.Move(localFilePath, localEncryptFilePath);
                            if (!File.Exists(tempFilePath))
                            {
                                string decryptFilePath = "";
                                FileEncryption3.XorFile(localEncryptFilePath, tempFilePath, out decryptFilePath);
                                // The working copy is copied over showFilePath with overwrite
                                // allowed, so the copy is refreshed from the cache on every open.
                                File.Copy(tempFilePath, showFilePath, true);
                                webBrowser1.Navigate(showFilePath);
                            }
                        }
                        else//判断指定加密文件只有已经有解密文件
                        {
                            //如果没有解密文件则生成临时解密文件
                            if (!File.Exists(tempFilePath))
                            {
                                string decryptFilePath = "";
                                FileEncryption3.XorFile(localEncryptFilePath, tempFilePath, out decryptFilePath);
                                File.Copy(tempFilePath, showFilePath, true);
                                webBrowser1.Navigate(showFilePath);
                            }
                            else
                            {
                                //已经播放过一次了
                                File.Copy(tempFilePath, showFilePath, true);
                                webBrowser1.Navigate(showFilePath);
                            }
                        }
                    }
                    else if (myNode.ImageIndex == CommonConst.ICON_PPT)//ppt文件
                    {
                        // Same flow as Word: the display copy keeps the original extension and is
                        // refreshed from the working copy each time before webBrowser1 navigates
                        // to it.
                        InitializeDesktop(false, false, false, false, false, true);
                        string fileOrURLName = data.FileName;
                        string md5 = ToolFunctions.CalculateMD5(fileOrURLName);
                        string fileExtension = Path.GetExtension(fileOrURLName);
                        string localFilePath = Path.Combine(MyNormeroCourseFolder, md5 + ".tmp");
                        string localEncryptFilePath = Path.Combine(MyNormeroCourseFolder, md5 + "_encrypt.tmp");
                        string tempFilePath = GetTempFileFullPath(localEncryptFilePath);
                        string showFilePath = Path.Combine(Path.GetDirectoryName(tempFilePath), Path.GetFileNameWithoutExtension(tempFilePath) + fileExtension);

                        //灰显或文件未缓存过
                        if ((myNode.ForeColor == Color.LightGray) || ((!File.Exists(localFilePath)) && (!File.Exists(localEncryptFilePath))))
                        {
                            if (!IsOffline)
                            {
                                lblProgress.Text = GlobalResource.GetString("点击鼠标右键可下载");
                            }
                            return;
                        }
                        EnsureCoursewareReady(localFilePath, localEncryptFilePath, tempFilePath);

                        //确保加密文件已经生成
                        if (!File.Exists(localEncryptFilePath))
                        {
                            string encryptPath = "";
                            //加密文件
                            FileEncryption3.XorCurrentFile(localFilePath, out encryptPath);
                            File.Move(localFilePath, localEncryptFilePath);
                            if (!File.Exists(tempFilePath))
                            {
                                string decryptFilePath = "";
                                FileEncryption3.XorFile(localEncryptFilePath, tempFilePath, out decryptFilePath);
                                // Overwrite is allowed, so an existing display copy from an
                                // earlier open does not make the copy fail.
                                File.Copy(tempFilePath, showFilePath, true);
                                webBrowser1.Navigate(showFilePath);
                            }
                        }
                        else//判断指定加密文件只有已经有解密文件
                        {
                            //如果没有解密文件则生成临时解密文件
                            if (!File.Exists(tempFilePath))
                            {
                                string decryptFilePath = "";
                                FileEncryption3.XorFile(localEncryptFilePath, tempFilePath, out decryptFilePath);
                                File.Copy(tempFilePath, showFilePath, true);
                                webBrowser1.Navigate(showFilePath);
                            }
                            else
                            {
                                //已经播放过一次了
                                File.Copy(tempFilePath, showFilePath, true);
                                webBrowser1.Navigate(showFilePath);
                            }
                        }
                    }
                    else if (myNode.ImageIndex == CommonConst.ICON_EXCEL)//EXCEL
                    {
                        // Same flow as Word and PowerPoint, with the spreadsheet's own extension
                        // on the display copy.
                        InitializeDesktop(false, false, false, false, false, true);
                        string fileOrURLName = data.FileName;
                        string md5 = ToolFunctions.CalculateMD5(fileOrURLName);
                        string fileExtension = Path.GetExtension(fileOrURLName);
                        string localFilePath = Path.Combine(MyNormeroCourseFolder, md5 + ".tmp");
                        string localEncryptFilePath = Path.Combine(MyNormeroCourseFolder, md5 + "_encrypt.tmp");
                        string tempFilePath = GetTempFileFullPath(localEncryptFilePath);
                        string showFilePath = Path.Combine(Path.GetDirectoryName(tempFilePath), Path.GetFileNameWithoutExtension(tempFilePath) + fileExtension);
                        //灰显或文件未缓存过
                        if ((myNode.ForeColor == Color.LightGray) || ((!File.Exists(localFilePath)) && (!File.Exists(localEncryptFilePath))))
                        {
                            if (!IsOffline)
                            {
                                lblProgress.Text = GlobalResource.GetString("点击鼠标右键可下载");
                            }
                            return;
                        }
                        EnsureCoursewareReady(localFilePath, localEncryptFilePath, tempFilePath);
                        //确保加密文件已经生成
                        if (!File.Exists(localEncryptFilePath))
                        {
                            string encryptPath = "";
                            //加密文件
                            FileEncryption3.XorCurrentFile(localFilePath, out encryptPath);
                            File.Move(localFilePath, localEncryptFilePath);
                            if (!File.Exists(tempFilePath))
                            {
                                string decryptFilePath = "";
                                FileEncryption3.XorFile(localEncryptFilePath, tempFilePath, out decryptFilePath);
                                // The display copy is refreshed from the working copy before each
                                // navigation.
                                File.Copy(tempFilePath, showFilePath, true);
                                webBrowser1.Navigate(showFilePath);
                            }
                        }
                        else//判断指定加密文件只有已经有解密文件
                        {
                            //如果没有解密文件则生成临时解密文件
                            if (!File.Exists(tempFilePath))
                            {
                                string decryptFilePath = "";
                                FileEncryption3.XorFile(localEncryptFilePath, tempFilePath, out decryptFilePath);
                                File.Copy(tempFilePath, showFilePath, true);
                                webBrowser1.Navigate(showFilePath);
                            }
                            else
                            {
                                //已经播放过一次了
                                File.Copy(tempFilePath, showFilePath, true);
                                webBrowser1.Navigate(showFilePath);
                            }
                        }
                    }
                    else if (myNode.ImageIndex == CommonConst.ICON_TXT)//文本文件
                    {
                        // The fifth InitializeDesktop flag shows textBox1 for plain text.
                        InitializeDesktop(false, false, false, false, true, false);
                        string fileOrURLName = data.FileName;
                        using (WebClient client = new WebClient())
                        {
                            // Text files are read directly from the URL on every click. They are
                            // not cached or encrypted; a network failure is shown.
                            try
                            {
                                // The whole response text replaces the text box contents. On
                                // failure the box keeps whatever InitializeDesktop left in it.
                                textBox1.Text = client.DownloadString(fileOrURLName);
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show(ex.Message);
                            }
                        }
                    }
                    else if (myNode.ImageIndex == CommonConst.ICON_URL)//在线课件
                    {
                        // Online courseware is not cached; FileName is passed straight on as the
                        // page to show.
                        ShowPageInRequiredWebBrowser(data.FileName);
                    }
                    else
                    {
                        // Any ImageIndex not matched above shows the unsupported-type message, and
                        // nothing is opened.
                        MessageBox.Show(GlobalResource.GetString("该文件类型尚不支持显示！"), GlobalResource.GetString("提示"));
                        return;
                    }
                }
            }
            else if (e.Button == MouseButtons.Right)
            {
                // A right click selects the node under the pointer.
                TreeNode treeNode = treeView.GetNodeAt(e.X, e.Y);
                if (treeNode != null)
                {
                    treeView.SelectedNode = treeNode;
                }
                // The menu is cleared first, so nodes that get no menu (empty space, roots, ADT
                // and text nodes) do not show the previous node's menu.
                treeView.ContextMenu = null;
                if (treeNode == null)
                {
                    return;
                }
                // 如果节点是分类节点，显示下载目录的菜单
                if ((treeNode.Tag != null && treeNode.Tag.ToString() == "category")||(treeNode.Nodes.Count>0))
                {
                    treeView.SelectedNode = treeNode;
                    ContextMenu cmenu = new ContextMenu();
                    MenuItem miDownloadFolder = new MenuItem();
                    //如果目录下的所有文件都已经下载过了，则显示重新下载该目录
                    if (IsNormeroFolderDownloaded(treeNode))
                    {
                        miDownloadFolder.Text = GlobalResource.GetString("重新下载该目录");
                    }
                    else
                    {
                        miDownloadFolder.Text = GlobalResource.GetString("下载该目录");
                    }
                    // The handler depends on which tree was clicked: treeView2 uses its own folder
                    // handler, and the other tree uses the _P3 handler.
                    miDownloadFolder.Click += treeView == this.treeView2 ? new System.EventHandler(this.miDownloadFolderTreeView2_Click) : new System.EventHandler(this.miDownloadFolderTreeView2_P3_Click);
                    cmenu.MenuItems.Add(miDownloadFolder);
                    // The menu is assigned during MouseDown, so it is already in place when the
                    // tree opens its context menu for this same click.
                    treeView.ContextMenu = cmenu;
                    return;
                }
                // 确保myNode不为null并且它没有应该处理的空图标  
                if (treeNode.Parent == null)
                {
                    return;
                }
                // Makes the selected icon match the normal icon; the checks below then read the
                // file type from SelectedImageIndex.
                treeNode.SelectedImageIndex = treeNode.ImageIndex;

                // 检查SelectedImageIndex是否为特定值，如果不是，则继续执行  
                if (treeNode.SelectedImageIndex == CommonConst.ICON_ADTQRCODE)
                {
                    return;
                }
                if (treeNode.SelectedImageIndex == CommonConst.ICON_TXT)
                {
                    return;
                }

                //每次点击节点时，只显示当前选中的节点，不显示上次选中的节点（所点的那棵树）
                treeView.SelectedNode = treeNode;
                //首先获取当前选定的节点，存储在树中的ID和名称  
                CoursewareNodeData data = treeNode.Tag as CoursewareNodeData;
                //创建右菜单
                ContextMenu cm = new ContextMenu();


                System.Windows.Forms.MenuItem miDownload = new System.Windows.Forms.MenuItem();

                //为判断文件是否下载过，还是重新下载，判断用的值
                bool isFileDownload = false;

                // A picture set counts as downloaded as soon as any one of its pictures has a
                // plain or an encrypted cache file. The loop stops at the first match.
                if (treeNode.SelectedImageIndex == CommonConst.ICON_PICLIST)//如果是图片集文件我们根据第一张图片是否存在判断
                {
                    //判断是否下载过图片集
                    string[] picfilenames = data.PicListFiles.Split('|');
                    Item[] items = new Item[picfilenames.Length];
                    for (int i = 0; i < picfilenames.Length; i++)
                    {
                        items[i] = new Item() { FilePath = picfilenames[i] };
                        string md5tmp = ToolFunctions.CalculateMD5(items[i].FilePath);

                        //文件没下载并存在
                        string localFilePath = Path.Combine(MyNormeroCourseFolder, md5tmp + ".tmp");
                        string localEncryptFilePath = Path.Combine(MyNormeroCourseFolder, md5tmp + "_encrypt.tmp");

                        if (File.Exists(localFilePath) || File.Exists(localEncryptFilePath))
                        {
                            isFileDownload = true;
                            break;
                        }
                    }
                }
                else if (treeNode.SelectedImageIndex == CommonConst.ICON_PIC)//如果是图片，我们根据文件名称是否存在
                {
                    string regexString = @"(http[s]?://[^\s\""]+)"; // 匹配URL的正则表达式 

                    // 在字符串中搜索匹配项
                    System.Text.RegularExpressions.Match matchTmp = System.Text.RegularExpressions.Regex.Match(data.FileName, regexString);
                    // The URL is extracted the same way as when the picture is opened, so the key
                    // matches. Without a match, the whole FileName is hashed.
                    string md5tmp = ToolFunctions.CalculateMD5(matchTmp.Success ? matchTmp.Value : data.FileName);


                    string tempFileExtentionName = (treeNode.ImageIndex == CommonConst.ICON_VIDEO) ? ".mp4" : ".tmp";

                    //文件没下载并存在
                    string localFilePath = Path.Combine(MyNormeroCourseFolder, md5tmp + tempFileExtentionName);
                    string localEncryptFilePath = Path.Combine(MyNormeroCourseFolder, md5tmp + "_encrypt.tmp");

                    if (File.Exists(localFilePath) || File.Exists(localEncryptFilePath))
                    {
                        isFileDownload = true;
                    }

                }
                else //如果视频类型，和PDF文件缓存的临时文件可以通过文件名进行判断
                {
                    //根据文件名，临时存放的文件为MD5值名称
                    string md5tmp = ToolFunctions.CalculateMD5(data.FileName);
                    // The plain-file name checked is "<md5>.mp4" for video nodes and "<md5>.tmp"
                    // for the others. Either that file or "<md5>_encrypt.tmp" marks the courseware
                    // as downloaded.
                    string tempFileExtentionName = (treeNode.ImageIndex == CommonConst.ICON_VIDEO) ? ".mp4" : ".tmp";

                    //文件没下载并存在
                    string localFilePath = Path.Combine(MyNormeroCourseFolder, md5tmp + tempFileExtentionName);
                    string localEncryptFilePath = Path.Combine(MyNormeroCourseFolder, md5tmp + "_encrypt.tmp");

                    if (File.Exists(localFilePath) || File.Exists(localEncryptFilePath))
                    {
                        isFileDownload = true;
                    }
                }

                //设置变量后判断  
                if (!isFileDownload)
                {
                    // The item text is the only record of the choice: the download handler reads
                    // it back from the sender to decide whether to ask for confirmation.
                    miDownload.Text = GlobalResource.GetString("下载该课件");
                }
                else
                {
                    miDownload.Text = GlobalResource.GetString("重新下载该课件");

                }
                miDownload.Click += new System.EventHandler(this.miDownloadFileTreeView2_P3_Click);
                //如果课件为网页访问形式，那么不显示下载菜单
                if ((treeNode.Tag as CoursewareNodeData).Type != "url")
                {
                    cm.MenuItems.Add(miDownload);
                }

                //菜单显示在鼠标点击的客户区位置（默认为控件左上角为参考）
                if (!IsOffline)
                {
                    // Offline, no menu is assigned, so a right click offers no download.
                    treeView.ContextMenu = cm;
                }

            }
        }
        /// <summary>
        /// Runs from the single-file download item. The node is the selection of whichever course
        /// tree is visible, and the right-click handler set that selection before the menu opened.
        /// </summary>
        private void miDownloadFileTreeView2_P3_Click(object sender, EventArgs e)
        {
            //获取当前节点（我的讲堂或平台讲堂中可见的那棵树）
            TreeNode myNode = (treeView2.Visible ? treeView2 : treeView2_P3).SelectedNode;
            //获取当前节点中的扩展属性
            CoursewareNodeData data = myNode.Tag as CoursewareNodeData;
            //判断当前是否正在下载
            if ((lblProgress.Text.IndexOf(GlobalResource.GetString("下载进度")) != -1) || (lblProgress.Text.IndexOf(GlobalResource.GetString("正在下载...")) != -1))
            {
                MessageBox.Show(GlobalResource.GetString("请等待文件下载完成后再操作！"), GlobalResource.GetString("提示"));
                return;
            }
            //如果文件已经下载过了，需要确认后重新下载
            if (sender.ToString().IndexOf(GlobalResource.GetString("重新下载该课件")) != -1)
            {
                if (MessageBox.Show(GlobalResource.GetString("确定要执行该操作吗？"), GlobalResource.GetString("提示"), MessageBoxButtons.OKCancel) != DialogResult.OK)
                {
                    return;
                }
            }

            //界面初始化，清空当前加载的文件,以便进行文件删除操作
            InitializeDesktop();

            //开始下载
            //判断类型是图片集还是普通录播
            if (data.Type != "piclist")
            {
                // For picture nodes, the source is cut down to the first URL in FileName, matching
                // the cache key used when the picture is opened. For other types, FileName is used
                // as it is.
                string sourceUrl =data.FileName;
                if (myNode.SelectedImageIndex == CommonConst.ICON_PIC)
                {
                    string regexString = @"(http[s]?://[^\s\""]+)"; // 匹配URL的正则表达式 
                    // 在字符串中搜索匹配项
                    System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(data.FileName, regexString);

                    if (match.Success)
                    {
                        sourceUrl = match.Value;
                    }
                }
                //设置MD5
                string md5 = ToolFunctions.CalculateMD5(sourceUrl);
                //获取设置的文件名以便进行删除操作
                string  file = Path.Combine(MyNormeroCourseFolder, md5 + ".tmp");
                //判断本地文件是否存在，如果存在则删除
                if (File.Exists(file))
                {
                    try
                    {
                        //如果是图片文件，那么需要先置空后再重新赋值，否则文件无权限。
                        if (myNode.SelectedImageIndex == CommonConst.ICON_PIC)
                        {
                            // The displayed image can hold its file open, so it is disposed and
                            // cleared before the delete.
                            if (pictureBox1.Image != null)
                            {
                                pictureBox1.Image.Dispose();
                                pictureBox1.Image = null;                                
                            }
                        }
                        //如果是PDF文件，也需要先置空后再重新赋值，否则文件无权限。
                        if (myNode.SelectedImageIndex == CommonConst.ICON_PDF)
                        {
                            // The PDF viewer's document is disposed and replaced with the
                            // "emptypdf.pdf" found in the application folder. The viewer keeps a
                            // document, but it is no longer the one being deleted.
                            if (pdfViewer1.Document != null)
                            {
                                pdfViewer1.Document.Dispose();
                                pdfViewer1.Document = null;
                                string filePath = Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory);
                                string pdfPath = Path.Combine(filePath, "emptypdf.pdf");
                                pdfViewer1.Document = PdfiumViewer.PdfDocument.Load(this, pdfPath);
                            }
                        }
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        // A failed delete only shows the message. The download below still starts
                        // with the same target path.
                        MessageBox.Show(ex.Message);
                    }
                }
                //执行下载
                try
                {
                    // The download writes to the plain "<md5>.tmp" name, which the open handlers
                    // later turn into the encrypted copy. This catch only sees exceptions thrown
                    // by the call itself.
                    webClientDownloadFileAsync(sourceUrl, file);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            else//图片文件
            {
                //获取图片名称
                string[] picfilenames = data.PicListFiles.Split('|');
                // Picture sets are downloaded picture by picture, each into the "<md5>.tmp" named
                // after its own source. The status line shows the downloading text for the whole
                // loop and goes back to idle only after the last picture.
                Item[] items = new Item[picfilenames.Length];
                //实例化图片对象
                try
                {
                    //下载提示
                    lblProgress.Text = string.Format(GlobalResource.GetString("正在下载..."));
                    //删除以便进行文件操作
                    for (int i = 0; i < flowLayoutPanel1.Controls.Count; i++)
                    {
                        // Each thumbnail's image is disposed before the panel is cleared, so the
                        // panel no longer holds the pictures in memory.
                        PictureBox pb = (PictureBox)this.flowLayoutPanel1.Controls[i];
                        // 清理PictureBox资源
                        if (pb.Image != null)
                        {
                            pb.Image.Dispose();
                            pb.Image = null;
                        }
                    }
                    flowLayoutPanel1.Controls.Clear();
                    // A forced collection, followed by waiting for finalizers, lets anything
                    // already released finish cleanup before the cached files are deleted and
                    // downloaded again.
                    GC.Collect();  // 强制垃圾回收
                    GC.WaitForPendingFinalizers();

                    //循环下载
                    for (int i = 0; i < picfilenames.Length; i++)
                    {
                        items[i] = new Item() { FilePath = picfilenames[i] };

                        string fileUrl = items[i].FilePath;
                        //取路径的MD5
                        string md5 = ToolFunctions.CalculateMD5(fileUrl);
                        //设定文件名
                        string file = Path.Combine(MyNormeroCourseFolder, md5 + ".tmp");
                        //判断是否存在
                        if (File.Exists(file))
                        {
                            //删除
                            File.Delete(file);
                        }
                        // The files are fetched one after another. An exception from any picture
                        // stops the loop, and the catch below shows it.
                        webClientDownloadFile(fileUrl, file);
                    }
                    // Restores the idle status text once every picture has been fetched.
                    lblProgress.Text = GlobalResource.GetString("蜂堡课程平台");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }
    }
}
