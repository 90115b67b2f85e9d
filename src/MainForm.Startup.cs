using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using CefSharp.WinForms;
using Microsoft.Win32;

namespace CoursePlayer
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// 本店编号：只有 "cos" 时登录后才查询课程许可（LoginFormByQr）。
        /// </summary>
        public static String STOREID = "cos";

        // 讲堂课件的文件关系（文件夹 → 文件）
        private Dictionary<string, Dictionary<string, HashSet<string>>> _fileRelations_P2 = new Dictionary<string, Dictionary<string, HashSet<string>>>();
        /// <summary>
        /// The P3 map has the same folder-to-files shape as the P2 map.
        /// </summary>
        private Dictionary<string, Dictionary<string, HashSet<string>>> _fileRelations_P3 = new Dictionary<string, Dictionary<string, HashSet<string>>>();

        // 安装包下载
        private BackgroundWorker _worker;
        private WebClient _webClient;
        private string _serverFileToDownload = "";

        // 刷新按钮的右键菜单
        private ContextMenuStrip buttonContextMenu;
        private ContextMenuStrip buttonContextMenu_P3;

        // 课程中心与平台讲堂切换时隐藏的页
        private TabPage _hiddenTabPage1;
        private TabPage _hiddenTabPage3;

        // 本地控制服务
        private HttpListener _httpListener;
        /// <summary>
        /// HttpListener requires prefixes to end with a slash, so keep the trailing "/" if the port
        /// or host changes.
        /// </summary>
        private string _listenUrl = "http://localhost:18088/";

        // 内嵌浏览器当前地址
        private string currentUrl = "";

        // 在其它窗口中查找按钮
        private IntPtr _foundBtn = IntPtr.Zero;
        private string _targetBtnText = "";
        /// <summary>
        /// Sent with SendMessage to a found button handle, this makes that button act as if it were
        /// clicked.
        /// </summary>
        private const int BM_CLICK = 0x00F5;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public MainForm()
        {
            InitializeComponent();

            // Keep these pages while the designer fields still hold them. Tabs removed from the
            // TabControl can then be added back when switching views.
            _hiddenTabPage1 = tabPage1;
            _hiddenTabPage3 = tabPage3;

            // SelectionChangeCommitted fires only on a user choice. Setting SelectedIndex in code
            // does not run these handlers.
            comboBox1.SelectionChangeCommitted += ComboBox1_SelectionChangeCommitted;
            comboBox3.SelectionChangeCommitted += ComboBox3_SelectionChangeCommitted;
            comboBox1_P3.SelectionChangeCommitted += ComboBox1_P3_SelectionChangeCommitted;
            comboBox3_P3.SelectionChangeCommitted += ComboBox3_P3_SelectionChangeCommitted;
            axWindowsMediaPlayer1.MediaError += axWindowsMediaPlayer1_MediaError;
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // 解密后的课件副本存放处
            AppTempFolder = Path.Combine(Path.GetTempPath(), "CoursePlayer");
            // CreateDirectory does nothing when the folder already exists, so calling it on every
            // load is harmless.
            Directory.CreateDirectory(AppTempFolder);
            // 讲堂课件的下载位置（与下载时相同），树的颜色与打开课件都在此查找
            MyNormeroCourseFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Courses", "NORMERO" + COSNUM);

            // 课件播放窗口中的内嵌浏览器
            ChromiumWebBrowser browser = new ChromiumWebBrowser("") { Dock = DockStyle.Fill };
            browser.DownloadHandler = new DownloadHandler(this);
            browser.AddressChanged += Browser_AddressChanged;
            browser.LoadingStateChanged += Browser_LoadingStateChanged;
            webBrowser1.Controls.Add(browser);

            lblProgress.Text = GlobalResource.GetString("蜂堡课程平台");
            InitializeDesktop();

            refreshTreeview();
            StartLocalHttpServer();

            // Version checks are skipped offline. The hasNewVersion result is not used here.
            if (!IsOffline)
            {
                CheckPlatformNewVersion(out bool hasNewVersion, false);
                CheckCurriculumNewVersion();
            }
        }

        /// <summary>
        /// 我的讲堂的课件树与平台讲堂的课件树同样处理
        /// </summary>
        private void treeView2_MouseDown(object sender, MouseEventArgs e)
        {
            // The sender passed through is treeView2, not treeView2_P3.
            treeView2_P3_MouseDown(sender, e);
        }

        /// <summary>
        /// 忙（如下载安装包）时禁用菜单与工具栏，否则启用
        /// </summary>
        private void SetMenuAndToolbarStatus(bool isBusy)
        {
            menuStrip1.Enabled = !isBusy;
            toolStripMainWnd.Enabled = !isBusy;
        }

        /// <summary>
        /// 平台讲堂列表，与 getMyCreateClassCourse 的返回格式相同（data[].ID、CourseName、CourseNum）；失败时为空串
        /// </summary>
        internal static string GetPlatformNormero()
        {
            // Only the first page of 200 on-live platform lectures is requested. Lectures beyond
            // 200 are not listed.
            string url = GlobalResource.IsGlobalVersion() ? CommonConst.URL_NORMEROROOM_CMS : CommonConst.URL_NORMEROROOM_COS;
            return ToolFunctions.CreateGetHttpResponse(url + "getPlatformClassCourse&pageNo=1&pageSize=200&reviewStatus=OnLive");
        }

        /// <summary>
        /// 启动蜂堡云盘：注册表中的安装目录里有启动文件则启动，否则提示下载
        /// </summary>
        private void btnStartCloudDisk_Click(object sender, EventArgs e)
        {
            try
            {
                string cloudDiskFilePath = "";
                // OpenSubKey returns null when the key is missing. key?. then leaves the path
                // empty, and the download prompt is shown.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(CommonConst.REGISTRY_KEY_CLOUDDISK))
                {
                    string installDirectory = (string)key?.GetValue("InstallDirectory");
                    if (!string.IsNullOrEmpty(installDirectory))
                    {
                        cloudDiskFilePath = Path.Combine(installDirectory, CommonConst.APP_NAME_CLOUDDISK);
                    }
                }

                if (cloudDiskFilePath != "" && File.Exists(cloudDiskFilePath))
                {
                    // The working directory is set to the install folder, so the program starts
                    // from its own folder.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = cloudDiskFilePath,
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(cloudDiskFilePath)
                    });
                }
                else if (MessageBox.Show(GlobalResource.GetString("未找到蜂堡云盘启动文件！点击确定按钮开始下载，下载后请自行安装。"),
                    GlobalResource.GetString("提示"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                {
                    downloadCloudDiskSystem();
                }
            }
            catch (Exception ex)
            {
                // This also catches exceptions thrown synchronously while starting the download.
                MessageBox.Show("蜂堡云盘启动失败: " + ex.Message);
            }
        }
    }
}
