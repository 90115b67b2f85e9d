/*
 * Handles browser downloads for the form's embedded CefSharp browser. DownloadHandler asks for a
 * save path, then fetches the URL itself with WebClient, sending progress to
 * mainForm.UpdateProgress and a message box when the transfer ends. OnDownloadUpdated separately
 * reports the browser's own download item. Item holds a file path, and EnumWindowsProc is a
 * window-enumeration callback type.
 */
using System;
using System.Data;

using AxWMPLib;

using System.Drawing.Imaging;  // 新增

using System.Drawing.Drawing2D;

using System.Management;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Media;


using CoursePlayer.Properties;

using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CoursePlayer
{
    public partial class MainForm : Form
    {

     

        public partial class DownloadHandler : IDownloadHandler
        {
            /// <summary>
            /// The callback is never continued here, so the browser's own download does not
            /// proceed. The file is fetched separately by WebClient, whose progress and end are
            /// shown, and nothing is saved if the dialog is cancelled.
            /// </summary>
            public void OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback)
            {
                // 获取建议的文件名
                string filePath = downloadItem.SuggestedFileName;

                // 打开文件保存对话框
                var saveFileDialog = new SaveFileDialog();
                // Pre-fills the dialog with the browser's suggested name; the path the user
                // finally picks replaces it below.
                saveFileDialog.FileName = filePath;
                // The filter text goes through GlobalResource so it can be localized like the
                // other strings.
                saveFileDialog.Filter = GlobalResource.GetString("所有文件 (*.*)|*.*");
                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                {
                    filePath = saveFileDialog.FileName;

                    // 使用WebClient下载文件
                    WebClient webClient = new WebClient();
                    // Only exceptions raised while setting headers, attaching handlers or
                    // scheduling the task reach this catch; errors during the transfer arrive as
                    // args.Error in the completion handler instead.
                    try
                    {
                        // 添加请求头以禁用缓存
                        webClient.Headers.Add("Cache-Control", "no-cache");
                        webClient.Headers.Add("Pragma", "no-cache");
                        // ProgressPercentage already runs from 0 to 100, so it is passed on
                        // unchanged.
                        webClient.DownloadProgressChanged += (s, args) => mainForm.UpdateProgress(args.ProgressPercentage);
                        webClient.DownloadFileCompleted += (s, args) =>
                        {
                            // The handler owns the WebClient, so it is disposed here once the
                            // transfer ends, whether it succeeded or failed.
                            webClient.Dispose();
                            // The bar is set to 100 even when the transfer failed.
                            mainForm.UpdateProgress(100);
                            // On failure the localized prefix is joined to the exception text,
                            // e.g. prefix + "The operation has timed out."
                            string message = args.Error == null ? GlobalResource.GetString("下载完毕！") : GlobalResource.GetString("下载文件时出错：") + args.Error.Message;
                            // BeginInvoke shows the box on the form's UI thread without blocking
                            // the WebClient completion thread.
                            mainForm.BeginInvoke(new Action(() => MessageBox.Show(message, GlobalResource.GetString("提示"))));
                        };

                        // 使用异步方法下载文件
                        Task.Run(() =>
                        {
                            System.Threading.Thread.Yield();

                            // 下载文件
                            webClient.DownloadFileAsync(new Uri(downloadItem.OriginalUrl), filePath);
                        });
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(GlobalResource.GetString("下载文件时出错：") + ex.Message);
                    }
                }
            }

            /// <summary>
            /// Progress and completion here come from the browser's download item, not from the
            /// WebClient transfer, which OnBeforeDownload reports itself.
            /// </summary>
            public void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback)
            {
                // 更新下载进度条
                if (downloadItem.IsInProgress)
                {
                    int percent = downloadItem.PercentComplete;
                    mainForm.UpdateProgress(percent);
                }
                else if (downloadItem.IsComplete)
                {
                    // Once the item is complete the callback is no longer needed, so it is
                    // released.
                    callback.Dispose();
                    MessageBox.Show(GlobalResource.GetString("下载完毕！"), GlobalResource.GetString("提示"));
                }
            }
        }

     


        /// <summary>
        /// 数据项Item
        /// </summary>
        public class Item
        {
            public string FilePath { get; set; }

        }


       
        


        /// <summary>
        /// Has the Win32 EnumWindows callback shape: it gets each window handle plus the caller's
        /// lParam, and returns true to continue or false to stop.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);


     
    }
}
