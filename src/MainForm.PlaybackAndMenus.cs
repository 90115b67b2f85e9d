using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using System.ComponentModel;
using PdfiumViewer;
using System.IO;
using iTextSharp.text.pdf;
using System.Net.Cache;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using System.Net.Http;
using System.Xml.Linq;
using AxWMPLib;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Diagnostics;

namespace CoursePlayer
{
	public partial class MainForm : Form
	{
		/// <summary>
		/// 播放课件
		/// </summary>
		/// <param name="tn"></param>
		private void PlayCourseware(TreeNode tn)
		{
			// The node's Tag is expected to hold a CoursewareNodeData; its FileName is the path
			// relative to the Courses folder and is reused below for the original extension and
			// the URL case.
			CoursewareNodeData cd = tn.Tag as CoursewareNodeData;

			string myfolderPath = cd.FileName;

			// BaseDirectory normally ends with a separator, so GetDirectoryName returns the base
			// folder itself: "C:\App\" gives "C:\App", and the result is "C:\App/Courses/" plus
			// the relative name.
			string folderPath = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory) + "/Courses/" + myfolderPath;
			// Every file-based viewer below opens this mapped path rather than folderPath itself.
			string courseFullPath = GetTempFileFullPath(folderPath);

			// The branch is chosen by ImageIndex alone; the file extension is only checked in the
			// Office branches.
			if (tn.ImageIndex == CommonConst.ICON_VIDEO)//视频
			{
				// The first InitializeDesktop flag is set here; the PDF branch sets the second,
				// picture lists the third, single pictures the fourth, text the fifth and Office
				// documents the sixth.
				InitializeDesktop(true);
				// URL is assigned before play() so the player starts the newly assigned file.
				axWindowsMediaPlayer1.URL = courseFullPath;
				axWindowsMediaPlayer1.Ctlcontrols.play();

			}
			else if (tn.ImageIndex == CommonConst.ICON_PDF)//PDF
			{
				InitializeDesktop(false, true);
				// Courseware may sit one or two levels below the course node: if a grandparent
				// exists it carries the CourseNodeData, otherwise the direct parent does, so
				// tn.Parent must not be null.
				TreeNode parentNode = tn.Parent.Parent != null ? tn.Parent.Parent : tn.Parent;//课件节点的父节点的父节点就是jnode
				CourseNodeData pCourse = parentNode.Tag as CourseNodeData;

				// Each flag is true only for "true" in any letter case; any other text, such as
				// "yes" or "1", gives false.
				bool pdfEnableSave = pCourse.PdfEnableSave.ToUpper() == "TRUE";
				bool pdfEnablePrint = pCourse.PdfEnablePrint.ToUpper() == "TRUE";
				bool picEnableSave = pCourse.PicEnableSave.ToUpper() == "TRUE";
				bool picEnablePrint = pCourse.PicEnablePrint.ToUpper() == "TRUE";

				//1是pdfium展示pdf,2是转换为图片展示pdf
				bool TransformToPic = false;
				// The registry key read depends on GlobalResource.IsGlobalVersion(); only the
				// PdfOpenMethod value is used.
				using (RegistryKey key = GlobalResource.IsGlobalVersion() ? Registry.CurrentUser.OpenSubKey(CommonConst.REGISTRY_KEY_GLOBAL) : Registry.CurrentUser.OpenSubKey(CommonConst.REGISTRY_KEY_CHINA))
				{
					if (key != null)
					{
						string PdfOpenMethod = (string)key.GetValue("PdfOpenMethod");
						key.Close();
						// A missing, empty or "2" value selects image rendering; any other value
						// keeps the PDF viewer, and so does a missing registry key, since
						// TransformToPic then stays false.
						if (PdfOpenMethod == null || PdfOpenMethod.Equals("") || PdfOpenMethod.Equals("2"))
						{
							TransformToPic = true;
						}
					}
				}

				if (!TransformToPic)
				{
					// This path shows the file directly in pdfViewer1 and returns without touching
					// the image panel.
					OpenPdfDocument(courseFullPath);
					pdfViewer1.RefreshButtonStatus(pdfEnableSave, pdfEnablePrint);
					InitializeDesktop(false, true);
					return;
				}

				// Refresh repaints the label at once, because the rendering below runs
				// synchronously on the UI thread and no paint message would be handled until it
				// ends.
				lblProgress.Text = GlobalResource.GetString("正在加载，请稍候...");
				lblProgress.Refresh();
				InitializeDesktop();

				// Thumbnails from an earlier picture list or PDF are released before new ones are
				// added.
				ClearFlowLayoutPanelResources();
				try
				{
					int pageCount = -1;//PDF页数
					SizeF? pdfPageRealSize;
					pdfPageRealSize = null;

					if (pdfViewer1.Document != null)
					{
						// The viewer's previous document is released so the file and its memory
						// are not held while the pages are rendered to images.
						pdfViewer1.Document.Dispose();//先释放内存资源，防止程序不停导致内存越来越高
						pdfViewer1.Document = null;
					}

					// This first load only reads the page count and the size of the first page;
					// every page is later rendered at that one size.
					using (PdfiumViewer.PdfDocument docO = PdfiumViewer.PdfDocument.Load(courseFullPath))
					{
						pageCount = docO.PageCount;
						pdfPageRealSize = docO.PageSizes[0];
						pdfViewer1.RefreshButtonStatus(pdfEnableSave, pdfEnablePrint);
					}

					// PDF sizes are in points, 72 per inch, so at 192 DPI a 595 × 842 point page
					// becomes 1586 × 2245 pixels after truncation.
					float dpiX = 192; // 水平分辨率
					float dpiY = 192; // 垂直分辨率

					// 计算目标图像的实际像素尺寸
					int imageWidth = (int)(pdfPageRealSize.Value.Width * (dpiX / 72)); // 目标图像宽度
					int imageHeight = (int)(pdfPageRealSize.Value.Height * (dpiY / 72)); // 目标图像高度
					// 确保最大尺寸不超过4000px（防OOM）
					imageWidth = Math.Min(imageWidth, 4000);
					imageHeight = Math.Min(imageHeight, 4000);
					
					// Page images are written beside the mapped PDF file and named after it.
					string currentPdfFileFolderPath = Path.GetDirectoryName(courseFullPath);//获取课件PDF文件所在文件夹的路径
					string pdfFileNameNoExt = Path.GetFileNameWithoutExtension(courseFullPath);
					
					// The page list is rebuilt from scratch on every open.
					cd.PicListFiles = "";
					
					// 快速检查：如果第一张已缓存，则直接使用缓存
					string firstPageFileName = pdfFileNameNoExt + "_page1.png";
					// Only the first page's image is checked: if it exists, every other page image
					// is assumed to exist too and nothing is rendered.
					if (!File.Exists(Path.Combine(currentPdfFileFolderPath, firstPageFileName)))
					{
						// Pages are processed in runs of 10, so 23 pages give runs 0–9, 10–19 and
						// 20–22; the output files are the same as with a single loop.
						int PdfToImgBatchSize = 10;//一次批量转数量
						using (PdfiumViewer.PdfDocument document = PdfiumViewer.PdfDocument.Load(courseFullPath))
						{
							for (int startPage = 0; startPage < pageCount; startPage += PdfToImgBatchSize)
							{
								// 计算当前批次的结束页索引
								int endPage = Math.Min(startPage + PdfToImgBatchSize, pageCount);

								for (int i = startPage; i < endPage; i++)
								{
									// File numbers are 1-based, so page index 0 is saved as
									// name_page1.png.
									string currentPdfToImgFileName = string.Format("{0}_page{1}.png", pdfFileNameNoExt, i + 1);
									string currentPdfToImgFile = Path.Combine(currentPdfFileFolderPath, currentPdfToImgFileName);

									// Each rendered page is disposed right after it is saved, so
									// only one full-size page image is held at a time.
									using (Image image = document.Render(i, imageWidth, imageHeight, dpiX, dpiY, false))
									{
										image.Save(currentPdfToImgFile);
									}
								}
							}
						}
					}

					// 轻量处理，只收集文件信息不加载图片到内存
					for (int i = 0; i < pageCount; i++)
					{
						// The list holds full paths joined by '|', for example
						// "C:\x\a_page1.png|C:\x\a_page2.png", with no separator before the first
						// entry.
						string pageFileName = pdfFileNameNoExt + "_page" + (i + 1).ToString() + ".png";
						string tempCurrentFileFullpath = Path.Combine(currentPdfFileFolderPath, pageFileName);
						if (i == 0)
						{
							cd.PicListFiles += tempCurrentFileFullpath;
						}
						else
						{
							cd.PicListFiles += "|";
							cd.PicListFiles += tempCurrentFileFullpath;
						}
					}
					
					// 创建文件路径列表（已经生成的path）
				List<string> picfilepaths = new List<string>(cd.PicListFiles.Split('|'));
				
				// 使用同步图片批量加载器
				SyncImageBatchLoader imageLoader = new SyncImageBatchLoader(
					flowLayoutPanel1, 
					PictureBox_Click, 
					batchSize: 8,           // 每批加载8张图片
					delayBetweenBatches: 100 // 批次之间延迟100毫秒
				);
				
				// 加载图片，无需异步操作
			imageLoader.LoadImagesBatch(picfilepaths, picEnablePrint, picEnableSave);
					// The loader has filled flowLayoutPanel1 by this point, and this shows the
					// same panel the picture-list branch uses.
					InitializeDesktop(false, false, true);// 必须放到这，否则界面滚动条无法拖动
					lblProgress.Text = GlobalResource.GetString("蜂堡课程平台");
					lblProgress.Refresh();
				}
				catch (Exception ex)
				{
					// Any failure while loading or rendering is shown to the user; the finally
					// block still restores the status text.
					MessageBox.Show(ex.Message);
				}
				finally
				{
					// This runs on success as well, so the label is restored whatever happens
					// above.
					lblProgress.Text = GlobalResource.GetString("蜂堡课程平台");
					lblProgress.Refresh();
				}
			}
			else if (tn.ImageIndex == CommonConst.ICON_PICLIST)//图片集
			{
				InitializeDesktop(false, false, true);
				TreeNode parentNode = tn.Parent.Parent != null ? tn.Parent.Parent : tn.Parent;//课件节点的父节点的父节点就是jnode
				CourseNodeData pCourse = parentNode.Tag as CourseNodeData;

				bool pdfEnableSave = pCourse.PdfEnableSave.ToUpper() == "TRUE";
				bool pdfEnablePrint = pCourse.PdfEnablePrint.ToUpper() == "TRUE";
				bool picEnableSave = pCourse.PicEnableSave.ToUpper() == "TRUE";
				bool picEnablePrint = pCourse.PicEnablePrint.ToUpper() == "TRUE";

				// In a picture-list node, PicListFiles holds '|'-separated names relative to the
				// course folder, each mapped below the same way as the course file.
				string[] pcis = cd.PicListFiles.Split('|');

				//每次要清空之前缓存的图片文件及PictureBox组件
				ClearFlowLayoutPanelResources();

				foreach (string pci in pcis)
				{
					string picturePath = folderPath + "/" + pci;
					string tempFileName = GetTempFileFullPath(picturePath);

					// The extra data travels in the PictureBox's Tag so PictureBox_Click can find
					// the source file and the print and save permissions.
					PictureBoxExtraData pbe = new PictureBoxExtraData();
					pbe.ImageFilePath = tempFileName;
					pbe.EnablePrint = picEnablePrint;
					pbe.EnableSave = picEnableSave;

					// Each picture has its own try, so one unreadable file shows a message and the
					// loop goes on with the rest.
					try
					{
						//Image.FromFile有内存占用进程不释放
						Image image = Image.FromFile(tempFileName);
						int resizedWidth, resizedHeight;
						int originalWidth = image.Width;
						int originalHeight = image.Height;

						// 判断图片是横版还是竖版
						if (originalWidth > originalHeight)
						{
							// 横版
							resizedWidth = 400;
							// The longer side is scaled to 400: a 1200 × 800 landscape image
							// becomes 400 × 266 after truncation of 266.67.
							resizedHeight = (int)(originalHeight * (400.0 / originalWidth));
						}
						else
						{
							// 竖版
							resizedHeight = 400;
							// Portrait and square images take this branch: 600 × 900 becomes 266 ×
							// 400, and a square becomes 400 × 400.
							resizedWidth = (int)(originalWidth * (400.0 / originalHeight));
						}

						// The thumbnail is a separate image, so the full-size original can be
						// disposed below while the box keeps showing it.
						Image resizedImage = image.GetThumbnailImage(resizedWidth, resizedHeight, null, IntPtr.Zero);
						// The box is a fixed 200 × 200 and Zoom fits the thumbnail inside while
						// keeping its proportions.
						PictureBox pictureBox = new PictureBox
						{
							BorderStyle = BorderStyle.FixedSingle,
							Image = resizedImage,
							SizeMode = PictureBoxSizeMode.Zoom,
							Width = 200,
							Height = 200,
							Tag = pbe,
						};

						pictureBox.Click += PictureBox_Click;
						flowLayoutPanel1.Controls.Add(pictureBox);

						//使得Image.FromFile的文件被释放不在进程中，避免占用进程，最终原始图片占用的内存清除
						image.Dispose();
					}
					catch (Exception ex)
					{
						// Only the failing file is reported; thumbnails already added stay in the
						// panel.
						MessageBox.Show(ex.Message);
					}
				}
			}
			else if (tn.ImageIndex == CommonConst.ICON_PIC)//图片
			{
				// A single picture is shown in pictureBox1 through the fourth InitializeDesktop
				// flag.
				InitializeDesktop(false, false, false, true);
				TreeNode parentNode = tn.Parent.Parent != null ? tn.Parent.Parent : tn.Parent;//课件节点的父节点的父节点就是jnode
				CourseNodeData pCourse = parentNode.Tag as CourseNodeData;

				bool pdfEnableSave = pCourse.PdfEnableSave.ToUpper() == "TRUE";
				bool pdfEnablePrint = pCourse.PdfEnablePrint.ToUpper() == "TRUE";
				bool picEnableSave = pCourse.PicEnableSave.ToUpper() == "TRUE";
				bool picEnablePrint = pCourse.PicEnablePrint.ToUpper() == "TRUE";

				PictureBoxExtraData pbe = new PictureBoxExtraData();
				pbe.ImageFilePath = courseFullPath;
				pbe.EnablePrint = picEnablePrint;
				pbe.EnableSave = picEnableSave;

				// The file is opened first only to compare its size with the box, before anything
				// is shown.
				Image image = Image.FromFile(courseFullPath);

				if (image.Width > pictureBox1.Width || image.Height > pictureBox1.Height)
				{
					// Zoom shrinks an image larger than the box in either dimension; smaller
					// images are centred at their own size, never enlarged.
					pictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
				}
				else
				{
					pictureBox1.SizeMode = PictureBoxSizeMode.CenterImage;
				}
				// The image was loaded only for its size: it is released at once.
				image.Dispose();

				// 清除PictureBox中原来的图片
				if (pictureBox1.Image != null)
				{
					// The previous picture is released before it is replaced, so repeated opens do
					// not accumulate images.
					pictureBox1.Image.Dispose();  // 显式释放内存
					pictureBox1.Image = null;    // 置为null，让GC能够回收
				}

				// The variable is reused for a second load; disposing it at the end of using
				// releases the file, while the Bitmap copy stays in the box.
				using (image = Image.FromFile(courseFullPath))
				{
					pictureBox1.Image = new Bitmap(image); // 使用Bitmap构造函数，它从图片创建一个新的独立副本
					pictureBox1.Tag = pbe;
				}
			}
			else if (tn.ImageIndex == CommonConst.ICON_WORD)//doc,docx
			{
				// The extension is taken from the original relative name, since the mapped path
				// need not keep it.
				InitializeDesktop(false, false, false, false, false, true);
				string fileExtension = Path.GetExtension(myfolderPath).ToLower();
				if (!fileExtension.Equals(".docx") && !fileExtension.Equals(".doc"))
				{
					MessageBox.Show(GlobalResource.GetString("该文件类型尚不支持显示！"), GlobalResource.GetString("提示"));
					return;
				}

				// ChangeExtension replaces only the last extension of the mapped path with the
				// original one, giving a copy whose type the browser can recognise.
				string docFileFullPath = Path.ChangeExtension(courseFullPath, fileExtension);
				// Overwrite is set so reopening the same document replaces the earlier copy.
				File.Copy(courseFullPath, docFileFullPath, true);//将原来.doc文件copy过来,并改变后缀为原文件的后缀，保证浏览器能正确打开此文件
				webBrowser1.Navigate(docFileFullPath);
			}
			else if (tn.ImageIndex == CommonConst.ICON_PPT)//ppt
			{
				// Same steps as the Word branch, with PowerPoint extensions.
				InitializeDesktop(false, false, false, false, false, true);
				string fileExtension = Path.GetExtension(myfolderPath).ToLower();
				if (!fileExtension.Equals(".pptx") && !fileExtension.Equals(".ppt"))
				{
					MessageBox.Show(GlobalResource.GetString("该文件类型尚不支持显示！"), GlobalResource.GetString("提示"));
					return;
				}

				// The copy gets the original .ppt or .pptx extension before it is opened in the
				// browser.
				string pptFileFullPath = Path.ChangeExtension(courseFullPath, fileExtension);
				File.Copy(courseFullPath, pptFileFullPath, true);//将原来.ppt文件copy过来,并改变后缀为原文件的后缀，保证浏览器能正确打开此文件
				webBrowser1.Navigate(pptFileFullPath);
			}
			else if (tn.ImageIndex == CommonConst.ICON_EXCEL)//excel
			{
				// Same steps as the Word branch, with Excel extensions.
				InitializeDesktop(false, false, false, false, false, true);
				string fileExtension = Path.GetExtension(myfolderPath).ToLower();
				if (!fileExtension.Equals(".xlsx") && !fileExtension.Equals(".xls"))
				{
					MessageBox.Show(GlobalResource.GetString("该文件类型尚不支持显示！"), GlobalResource.GetString("提示"));
					return;
				}

				// The copy gets the original .xls or .xlsx extension before it is opened in the
				// browser.
				string xlsxFileFullPath = Path.ChangeExtension(courseFullPath, fileExtension);
				File.Copy(courseFullPath, xlsxFileFullPath, true);//将原来.xls文件copy过来,并改变后缀为原文件的后缀，保证浏览器能正确打开此文件
				webBrowser1.Navigate(xlsxFileFullPath);
			}
			else if (tn.ImageIndex == CommonConst.ICON_TXT)//txt
			{
				// Text files go to textBox1 through the fifth InitializeDesktop flag.
				InitializeDesktop(false, false, false, false, true);
				try
				{
					// ReadAllText picks the encoding from a byte order mark and otherwise reads
					// UTF-8.
					string htmlContent = File.ReadAllText(courseFullPath);
					textBox1.Text = htmlContent;
				}
				catch (Exception ex)
				{
					// The error detail goes to the console only; the user sees a fixed message in
					// the text box.
					Console.WriteLine("Error: " + ex.Message);
					textBox1.Text = GlobalResource.GetString("文件读取错误");
				}
			}
			else if (tn.ImageIndex == CommonConst.ICON_URL)//html
			{
				// For URL items the stored FileName itself is passed on, not the mapped file path.
				ShowPageInRequiredWebBrowser(cd.FileName);
			}
			else
			{
				// Any other icon index is reported as an unsupported type.
				MessageBox.Show(GlobalResource.GetString("该文件类型尚不支持显示！"), GlobalResource.GetString("提示"));
			}
		}

		/// <summary>
		/// 清除FlowLayoutPanel1的控件
		/// </summary>
		private void ClearFlowLayoutPanelResources()
		{
			// Every child of the panel is expected to be a PictureBox, as the cast requires; the
			// images are released before the controls are removed.
			foreach (Control control in flowLayoutPanel1.Controls)
			{
				PictureBox pictureBox = (PictureBox)control;
				if (pictureBox.Image != null)
				{
					pictureBox.Image.Dispose();  // 显式释放内存
					pictureBox.Image = null;    // 置为null，让GC能够回收
				}
			}

			// Clear removes the controls without disposing them, so they are disposed after it.
			// Their images were already released above.
			Control[] removed = new Control[flowLayoutPanel1.Controls.Count];
			// The controls are copied out first because Clear empties the collection that the
			// dispose loop would otherwise need.
			flowLayoutPanel1.Controls.CopyTo(removed, 0);
			flowLayoutPanel1.Controls.Clear();
			foreach (Control control in removed) control.Dispose();
		}

		/// <summary>
		/// 切换学习中心
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void toolStripMenuItem2_Click(object sender, EventArgs e)
		{
			// The menu item and the toolbar button both open the same curriculum-center dialog
			// with the cancel button shown.
			StartupCurriculumCenter();
		}

		/// <summary>
		/// 启动课程中心
		/// </summary>
		/// <param name="ShowCancelButton"></param>
		private void StartupCurriculumCenter(bool ShowCancelButton = true)
		{
			// A download is detected only by the status label containing either localized progress
			// text, so every download path must keep writing those texts to the label.
			if (lblProgress.Text.IndexOf(GlobalResource.GetString("下载进度")) != -1 ||
				lblProgress.Text.IndexOf(GlobalResource.GetString("正在下载...")) != -1)
			{
				MessageBox.Show(GlobalResource.GetString("请等待文件下载完成后再操作！"), GlobalResource.GetString("提示"));
				return;
			}

			// The dialog is modal, and its results are read afterwards from static fields of
			// CurriculumCenterForm.
			CurriculumCenterForm curriculumCenterForm = new CurriculumCenterForm(ShowCancelButton);
			curriculumCenterForm.ShowDialog();

			// normeroSelected is checked first, so if both static flags are set, the course-list
			// branch is the one that runs.
			if (CurriculumCenterForm.normeroSelected)
			{
				//画面切换到蜂堡
				InitializeDesktop();
				// The course-list page is put back at index 0 and the other page removed, so
				// selecting index 0 always lands on it.
				if (!tabControl1.TabPages.Contains(_hiddenTabPage3))
				{
					tabControl1.TabPages.Insert(0, _hiddenTabPage3);
				}
				if (tabControl1.TabPages.Contains(_hiddenTabPage1))
				{
					tabControl1.TabPages.Remove(_hiddenTabPage1);
				}
				tabControl1.SelectedIndex = 0;
				// Mono neither shows the page nor raises SelectedIndexChanged when pages are inserted or removed
				tabControl1.SelectedTab.Show();
				// Calling the handler directly applies the tree visibility, CA value and context
				// menus for the page now selected.
				tabControl1_SelectedIndexChanged(tabControl1, EventArgs.Empty);

				//显示课程中心名称
				this.Text = GlobalResource.GetString("蜂堡课程平台") + " - " + CurriculumName;

				// The combo box shows the trimmed name, while the window title keeps it untrimmed.
				comboBox1_P3.Text = CurriculumName.Trim();
			}
			else if (CurriculumCenterForm.downloadSucceeded)
			{
				//画面切换到课程中心
				InitializeDesktop();
				// This mirrors the branch above with the two hidden pages swapped.
				if (!tabControl1.TabPages.Contains(_hiddenTabPage1))
				{
					tabControl1.TabPages.Insert(0, _hiddenTabPage1);
				}
				if (tabControl1.TabPages.Contains(_hiddenTabPage3))
				{
					tabControl1.TabPages.Remove(_hiddenTabPage3);
				}
				tabControl1.SelectedIndex = 0;
				// Mono neither shows the page nor raises SelectedIndexChanged when pages are inserted or removed
				tabControl1.SelectedTab.Show();
				tabControl1_SelectedIndexChanged(tabControl1, EventArgs.Empty);

				//刷新课程列表并显示课程中心名称
				lblProgress.Text = GlobalResource.GetString("正在刷新课程列表...");
				// The tree is rebuilt synchronously; the label is set before the refresh and reset
				// after it.
				refreshTreeview();
				this.Text = GlobalResource.GetString("蜂堡课程平台") + " - " + CurriculumName;
				lblProgress.Text = GlobalResource.GetString("蜂堡课程平台");

				// An empty tree replaces the ready text with a no-permission message.
				if (treeView1.Nodes.Count == 0)
				{
					lblProgress.Text = GlobalResource.GetString("您没有该系列课程权限");
				}
			}
		}

		private void 退出ToolStripMenuItem_Click(object sender, EventArgs e)
		{
			//关闭页面前先释放资源并清除临时文件
			try
			{
				// Viewers are released before the files are deleted, since an open image or PDF
				// may hold a file that the wildcard delete must remove.
				if (pictureBox1.Image != null)
				{
					pictureBox1.Image.Dispose();  // 显式释放内存
					pictureBox1.Image = null;    // 置为null，让GC能够回收
				}

				if (pdfViewer1.Document != null)
				{
					pdfViewer1.Document.Dispose();//先释放内存资源，防止程序不停导致内存越来越高
					pdfViewer1.Document = null;
				}

				// Every file in AppTempFolder whose name contains "_decrypt" is deleted; errors
				// are only written to the console so the exit still goes ahead.
				ToolFunctions.DeleteFilesWithWildCards(AppTempFolder, "*_decrypt*");
			}
			catch (Exception ex)
			{
				Console.WriteLine("Error: " + ex.Message);
			}

			// Confirmation is asked only while a download is shown as running; Cancel returns and
			// leaves the application open.
			if (lblProgress.Text.IndexOf(GlobalResource.GetString("下载进度")) != -1 ||
				lblProgress.Text.IndexOf(GlobalResource.GetString("正在下载...")) != -1)
			{
				if (MessageBox.Show(GlobalResource.GetString("有文件在下载中，继续退出将停止下载。您确定要继续吗？"),
					GlobalResource.GetString("提示"),
					MessageBoxButtons.OKCancel) == System.Windows.Forms.DialogResult.OK)
				{
					// ExitThread ends the message loop of the calling UI thread.
					Application.ExitThread();
				}
				else
				{
					return;
				}
			}
			else
			{
				Application.ExitThread();
			}
		}

		/// <summary>
		/// telvonia-关于
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void 关于蜂堡课程平台ToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// The About dialog is shown modally.
			About about = new About();
			about.ShowDialog();
		}

		/// <summary>
		/// telvonia-关于本电脑
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void 关于本电脑ToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// The bitness shown is that of the operating system, not of this process.
			string strWindowVersion = ToolFunctions.GetWindowsVersion();
			if (Environment.Is64BitOperatingSystem)
			{
				MessageBox.Show(GlobalResource.GetString("当前电脑为64位系统") + "，Windows " + strWindowVersion, GlobalResource.GetString("关于本电脑"));
			}
			else
			{
				MessageBox.Show(GlobalResource.GetString("当前电脑为32位系统") + "，Windows " + strWindowVersion, GlobalResource.GetString("关于本电脑"));
			}
		}

		/// <summary>
		/// telvonia-选项
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void 选项ToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// The options dialog opens modally at the screen centre; the toolbar button opens the
			// same dialog.
			OptionForm option = new OptionForm();
			option.StartPosition = FormStartPosition.CenterScreen;
			option.ShowDialog();
		}

		/// <summary>
		/// telvonia-下载新课程
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void 下载蜂堡未来思维互动平台ToolStripMenuItem1_Click(object sender, EventArgs e)
		{

		}

		/// <summary>
		/// telvonia-下载蜂堡未来思维互动平台
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void 下载蜂堡未来思维互动平台ToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// The download source is stored in a shared field before the worker starts; the chosen
			// save path is passed as the worker's argument.
			_serverFileToDownload = "http://downloads.example/gameDownload/weilaistudy.zip";//未来思维产品

			//保存到本地文件
			string fileName = GetFileNameFromUrl(_serverFileToDownload);
			SaveFileDialog saveFileDialog = new SaveFileDialog();
			saveFileDialog.FileName = fileName;
			saveFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

			// Only .zip and .rar names get a filter; any other extension leaves the dialog with
			// its default filter.
			string fileExtension = Path.GetExtension(fileName).ToLower();
			if (fileExtension.Equals(".zip"))
			{
				// The localized filter text must keep its description|pattern pairs, or
				// SaveFileDialog rejects it.
				saveFileDialog.Filter = GlobalResource.GetString("ZIP 压缩文件 (*.zip)|*.zip|所有文件 (*.*)|*.*");
			}
			else if (fileExtension.Equals(".rar"))
			{
				saveFileDialog.Filter = GlobalResource.GetString("RAR 压缩文件 (*.rar)|*.rar|所有文件 (*.*)|*.*");
			}

			// Nothing changes if the dialog is cancelled; on OK the tree is hidden and the
			// download group shown while the worker runs.
			if (saveFileDialog.ShowDialog() == DialogResult.OK)
			{
				treeView1.Visible = false;
				// A new BackgroundWorker is created for each download with only DoWork attached
				// here.
				_worker = new BackgroundWorker();
				_worker.DoWork += Worker_DoWork;
				_worker.RunWorkerAsync(saveFileDialog.FileName);
				groupBoxDownload.Text = GlobalResource.GetString("正在下载蜂堡未来思维互动平台");
				groupBoxDownload.Visible = true;
				progressBar1.Visible = true;
				button1.Visible = true;
			}
		}

		/// <summary>
		/// telvonia-学习卡管理
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void 学习卡管理ToolStripMenuItem_Click(object sender, EventArgs e)
		{

		}

		/// <summary>
		/// telvonia-未来思维学习卡管理
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void 未来思维学习卡管理ToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// The page is picked by a localized name passed to ShowPageInRequiredWebBrowser.
			ShowPageInRequiredWebBrowser(GlobalResource.GetString("学习卡管理"));
		}

		/// <summary>
		/// telvonia-评测管理
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void 评测管理ToolStripMenuItem_Click(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// telvonia-未来思维能力测评系统CES
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void 未来思维能力测评系统CESToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// The menu item and its toolbar button open the same localized page.
			ShowPageInRequiredWebBrowser(GlobalResource.GetString("幼儿评测管理"));
		}

		/// <summary>
		/// telvonia-大秋助教
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void 大秋助教ToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// The menu item and the toolbar button share the same launcher.
			startShibaAssistant();
		}

		private void startShibaAssistant()
		{
			// The path stays empty and the flag false unless the registry lookup and the file
			// check below both succeed.
			string strAssistantFilePath = "";
			bool isRegeditSucceed = false;
			
			try
			{
				// The install folder comes from the current user's registry; a missing key,
				// missing value or empty value all lead to the download offer below.
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(CommonConst.REGISTRY_KEY_SHIBA_ASSISTANT))
				{
					if (key != null)
					{
						String InstallDirectory = (string)key.GetValue("InstallDirectory");
						key.Close();
						if (InstallDirectory != null && !InstallDirectory.Equals(""))
						{
							strAssistantFilePath = Path.Combine(InstallDirectory, CommonConst.APP_NAME_KEY_SHIBA_ASSISTANT);

							// The flag is set only when the executable really exists in the
							// registered folder.
							if (File.Exists(strAssistantFilePath))
							{
								isRegeditSucceed = true;
							}
						}
					}
				}

				if (isRegeditSucceed)
				{
					// UseShellExecute must be true for the runas verb, which asks for
					// administrator rights; if the user declines, Process.Start throws and the
					// catch below reports it.
					ProcessStartInfo startInfo = new ProcessStartInfo
					{
						FileName = strAssistantFilePath,
						Arguments = "",
						UseShellExecute = true,
						Verb = "runas",         // "runas" 动词请求管理员权限
						WorkingDirectory = Path.GetDirectoryName(strAssistantFilePath)
					};

					Process.Start(startInfo);
				}
				else
				{
					// Without a usable install, the user may choose to download the installer
					// instead.
					if (MessageBox.Show(GlobalResource.GetString("未找到大秋助教启动文件！点击确定按钮开始下载，下载后请自行安装。"), 
						GlobalResource.GetString("提示"), 
						MessageBoxButtons.OKCancel,
						MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.OK)
					{
						downloadShibaAssistantSystem();
					}
				}
			}
			catch (Exception ex)
			{
				// Failures from the registry read, the launch or the download setup all end here.
				MessageBox.Show("大秋助教启动失败: " + ex.Message);
			}
		}

		private void downloadShibaAssistantSystem()
		{
			// The download goes through the same worker flow as the menu download above, with only
			// the source and the group title changed.
			_serverFileToDownload = "https://course-platform.example/%E5%A4%A7%E7%A7%8B%E5%8A%A9%E6%95%99%E5%AE%89%E8%A3%85%E7%A8%8B%E5%BA%8F.zip";
			string fileName = GetFileNameFromUrl(_serverFileToDownload);
			SaveFileDialog saveFileDialog = new SaveFileDialog();
			saveFileDialog.FileName = fileName;
			saveFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

			// Only .zip and .rar names get a specific filter here as well.
			string fileExtension = Path.GetExtension(fileName).ToLower();
			if (fileExtension.Equals(".zip"))
			{
				saveFileDialog.Filter = GlobalResource.GetString("ZIP 压缩文件 (*.zip)|*.zip|所有文件 (*.*)|*.*");
			}
			else if (fileExtension.Equals(".rar"))
			{
				saveFileDialog.Filter = GlobalResource.GetString("RAR 压缩文件 (*.rar)|*.rar|所有文件 (*.*)|*.*");
			}

			// The tree stays hidden and the progress controls stay visible while the download
			// runs.
			if (saveFileDialog.ShowDialog() == DialogResult.OK)
			{
				treeView1.Visible = false;
				_worker = new BackgroundWorker();
				_worker.DoWork += Worker_DoWork;
				_worker.RunWorkerAsync(saveFileDialog.FileName);
				groupBoxDownload.Text = GlobalResource.GetString("正在下载大秋助教");
				groupBoxDownload.Visible = true;
				progressBar1.Visible = true;
				button1.Visible = true;
			}
		}

		/// <summary>
		/// telvonia-个性化学习系统
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void 个性化学习系统ToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// The menu item and the toolbar button open the same localized page.
			ShowPageInRequiredWebBrowser(GlobalResource.GetString("个性化学习系统"));
		}
		/// <summary>
		/// telvonia-检测是否有新版本
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void 检测是否有新版本ToolStripMenuItem_Click(object sender, EventArgs e)
		{
			bool hasNewVersion = false;
			bool isBtn = true;
			// The check runs with isBtn set; this handler reports only the case where no new
			// version is found.
			CheckPlatformNewVersion(out hasNewVersion, isBtn);
			if (!hasNewVersion)
			{
				MessageBox.Show(GlobalResource.GetString("没有发现新版本！"), GlobalResource.GetString("更新提示"));
			}
		}

		/// <summary>
		/// telvonia-蜂堡产品学习中心
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void 蜂堡产品学习中心ToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// On .NET Framework, Process.Start with a URL hands it to the shell, which opens the
			// default browser.
			System.Diagnostics.Process.Start("https://www.vendor.example/resource/upload/manual/learning_center/HTML/learningcenter.html");
		}

		/// <summary>
		/// 切换课程中心按钮
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void toolStripBtnCurriculumCenter_Click(object sender, EventArgs e)
		{
			// Same dialog as the curriculum-center menu item.
			StartupCurriculumCenter();
		}

		/// <summary>
		/// 学习卡管理
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void toolStripBtnCardManage_Click(object sender, EventArgs e)
		{
			// Same page as the learning-card menu item.
			ShowPageInRequiredWebBrowser(GlobalResource.GetString("学习卡管理"));
		}

		/// <summary>
		/// 评测管理
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void toolStripBtnEvaluateManage_Click(object sender, EventArgs e)
		{
			// Same page as the assessment menu item.
			ShowPageInRequiredWebBrowser(GlobalResource.GetString("幼儿评测管理"));
		}

		/// <summary>
		/// CES能力测评-大秋助教
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void toolStripBtnShiba_Click(object sender, EventArgs e)
		{
			// Same launcher as the assistant menu item.
			startShibaAssistant();
		}

		/// <summary>
		/// CMS个性化学习系统
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void toolStripBtnCMS_Click(object sender, EventArgs e)
		{
			// Same page as the personalized-learning menu item.
			ShowPageInRequiredWebBrowser(GlobalResource.GetString("个性化学习系统"));
		}

		/// <summary>
		/// 选项
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void toolStripBtnOption_Click(object sender, EventArgs e)
		{
			// Same modal, centred options dialog as the menu item.
			OptionForm option = new OptionForm();
			option.StartPosition = FormStartPosition.CenterScreen;
			option.ShowDialog();
		}

		/// <summary>
		/// TabControl切换选中时响应
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void tabControl1_SelectedIndexChanged(object sender, EventArgs e)
		{
			// The display and the menus are reset before anything else, so the return on a null
			// tab still leaves them reset.
			InitializeDesktop();
			SetMenuAndToolbarStatus(false);

			if (tabControl1.SelectedTab == null)
				return;

			// Pages are told apart by their Name strings, which must match the designer names
			// exactly.
			if (tabControl1.SelectedTab.Name == "tabPage1")
			{
				treeView1.Visible = true;
				treeView2.Visible = false;
				treeView2_P3.Visible = false;

				// An empty course combo clears the second combo's data source.
				if (comboBox1.Text.Equals(""))
				{
					comboBox2.DataSource = null;
				}
			}
			else if (tabControl1.SelectedTab.Name == "tabPage2")
			{
				treeView1.Visible = false;
				treeView2.Visible = true;
				treeView2_P3.Visible = false;
				
				//防止有些还没有加载，点击课程列表默认加载一次，初次加载如果不点击，此方法不会执行，缩放界面时最后走到这一步即可加载
				tabPage2.Refresh();

				//该参数在评测、telvonia、课程中心有引用，要注意改变情况
				CA = "1";
				// The list is loaded only while the combo is empty, so later switches to this tab
				// reuse the list already loaded.
				if (comboBox1.Text.Equals(""))
				{
					getNormeroList();
				}

				//添加右键菜单项
				buttonContextMenu?.Dispose();
				buttonContextMenu = new ContextMenuStrip();

				// A fresh context menu is built each time this tab is selected; the old one is
				// released and the button's handler is subscribed once.
				ToolStripMenuItem clearCacheItem = new ToolStripMenuItem("清空缓存");
				// A new menu and new items are built on every selection, so each item has exactly
				// one Click handler.
				clearCacheItem.Click += ItemClearCache_Click;
				buttonContextMenu.Items.Add(clearCacheItem);

				// 添加“取消”菜单项
				ToolStripMenuItem cancelItem = new ToolStripMenuItem("取消");
				// 设置菜单项的点击事件处理程序
				cancelItem.Click += ItemCancel_Click;
				buttonContextMenu.Items.Add(cancelItem);

				// 将按钮的MouseDown事件处理程序分配给按钮
				btnRefreshTreeView.MouseDown -= btnRefreshTreeView_MouseDown;
				btnRefreshTreeView.MouseDown += btnRefreshTreeView_MouseDown;
			}
			else if (tabControl1.SelectedTab.Name == "tabPage3")
			{
				treeView1.Visible = false;
				treeView2.Visible = false;
				treeView2_P3.Visible = true;

				//防止有些还没有加载，点击课程列表默认加载一次，初次加载如果不点击，此方法不会执行，缩放界面时最后走到这一步即可加载
				tabPage3.Refresh();

				// Page three sets CA to "0", page two to "1".
				CA = "0";
				if (comboBox1_P3.Text.Equals(""))
				{
					// As on page two, the list is fetched only while this page's combo is empty.
					getNormeroList_P3();
				}

				//添加右键菜单项
				buttonContextMenu_P3?.Dispose();
				// The previous menu for this page is disposed before it is replaced, the same as
				// for page two.
				buttonContextMenu_P3 = new ContextMenuStrip();

				ToolStripMenuItem clearCacheItem = new ToolStripMenuItem("清空缓存");
				clearCacheItem.Click += ItemClearCache_P3_Click;
				buttonContextMenu_P3.Items.Add(clearCacheItem);

				// 添加“取消”菜单项
				ToolStripMenuItem cancelItem = new ToolStripMenuItem("取消");
				cancelItem.Click += ItemCancel_P3_Click;
				buttonContextMenu_P3.Items.Add(cancelItem);

				// Removing before adding keeps a single MouseDown subscription however often the
				// page is selected.
				btnRefreshTreeView_P3.MouseDown -= btnRefreshTreeView_P3_MouseDown;
				btnRefreshTreeView_P3.MouseDown += btnRefreshTreeView_P3_MouseDown;
			}
		}

		/// <summary>
		/// 产生QR码
		/// </summary>
		/// <param name="data"></param>
		private void ShowQRCode(string data)
		{
			// The code is shown in pictureBox1 through the same flag as single pictures.
			InitializeDesktop(false, false, false, true);
			//创建二维码
			var encoder = new ZXing.BarcodeWriter();
			encoder.Format = ZXing.BarcodeFormat.QR_CODE;
			encoder.Options = new ZXing.Common.EncodingOptions
			{
				Width = 300,
				Height = 300,
			};

			// Write encodes the text as a 300 × 300 QR code bitmap, which is shown directly in the
			// picture box.
			var bitmap = encoder.Write(data);
			pictureBox1.Image = bitmap;
		}

		public static bool IsValidYearMonth(string input)
		{
			// Four digits, a dash and a month from 01 to 12: "1234-09" matches, while "1234-9" and
			// "1234-13" do not.
			string pattern = @"^\d{4}-(0[1-9]|1[0-2])$";
			return System.Text.RegularExpressions.Regex.IsMatch(input, pattern);
		}

		/// <summary>
		/// Expand opens only the node it is called on, so first-level children become visible and
		/// their own children stay collapsed.
		/// </summary>
		private void ExpandToSecondLevel()
		{
			// 遍历第一层节点
			foreach (TreeNode node in treeView2.Nodes)
			{
				// 展开第一层节点
				// 展开第二层节点（但不展开第三层）
				node.Expand();
			}
			
		}

		/// <summary>
		/// Same as ExpandToSecondLevel, for the page-three tree.
		/// </summary>
		private void ExpandToSecondLevel_P3()
		{
			// 遍历第一层节点
			foreach (TreeNode node in treeView2_P3.Nodes)
			{
				// 展开第一层节点
				// 展开第二层节点（但不展开第三层）
				node.Expand();
			}
			
		}

		/// <summary>
		/// 提取XXSSSSS-COSGGG的第三部分GGG
		/// </summary>
		/// <param name="inputStr"></param>
		/// <returns></returns>
		public static int ExtractCosNumber(string inputStr)
		{
			// 检查输入是否为空
			if (string.IsNullOrWhiteSpace(inputStr))
			{
				// Valid results are never negative, since only digits are captured, so -1 always
				// means failure.
				Console.WriteLine("输入字符串不能为空");
				return -1;
			}

			// 定义匹配模式：捕获"-COS+数字"结尾的部分
			// -COS       : 匹配字面量 "-COS"
			// (\d+)      : 捕获组，匹配一个或多个数字
			// $          : 匹配字符串结尾
			Regex regex = new Regex(@"-COS(\d+)$", RegexOptions.IgnoreCase);

			// 匹配字符串
			Match match = regex.Match(inputStr);

			// The match is case-insensitive and anchored at the end: "AB12345-COS007" yields
			// "007", which becomes 7, and "-cos12" also matches.
			if (match.Success)
			{
				// 从"-COS"后面那几组捕获数字
				string numberPart = match.Groups[1].Value;

				// 尝试转换为int类型
				try
				{
					// \d also matches non-ASCII digits, which Convert.ToInt32 rejects, and more
					// than ten digits overflow; both cases return -1.
					int number = Convert.ToInt32(numberPart);
					return number;
				}
				catch (FormatException)
				{
					Console.WriteLine($"提取到的字符不是有效数字：{numberPart}");
					return -1;
				}
				catch (OverflowException)
				{
					Console.WriteLine($"数字 {numberPart} 超出int范围");
					return -1;
				}
			}
			else
			{
				// Strings without a "-COS" number at the very end, such as "AB-COS12X", also
				// return -1.
				Console.WriteLine($"字符串 {inputStr} 不符合\"-COS+数字\"结尾的格式");
				return -1;
			}
		}

		/// <summary>
		/// 去掉XXSSSSS-COSGGG的第三部分-COSGGG
		/// </summary>
		/// <param name="inputStr"></param>
		/// <returns></returns>
		public static string RemoveCosSuffix(string inputStr)
		{
			// 处理空值
			if (string.IsNullOrWhiteSpace(inputStr))
			{
				// Null or blank input comes back unchanged; otherwise a trailing "-COS" plus
				// digits is removed in any case, so "AB12345-COS007" gives "AB12345", and strings
				// without that ending are returned as they are.
				return inputStr;
			}

			// 定义匹配模式：
			// -COS       : 匹配字面量 "-COS"
			// \d+        : 匹配一个或多个数字
			// $          : 匹配字符串结尾
			Regex regex = new Regex(@"-COS\d+$", RegexOptions.IgnoreCase);

			// 替换匹配到的部分为空字符串
			return regex.Replace(inputStr, "");
		}
	}
}
