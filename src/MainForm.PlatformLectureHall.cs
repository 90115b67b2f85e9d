/*
 * Runs one section of the main form: downloading an installer archive, opening a web portal, and
 * browsing lecture courseware in treeView2_P3. Three combo boxes (course, year or date, category)
 * are filled either offline, by splitting the names of cached .tree files, or online, from a
 * server JSON course list. The refresh handler turns the three combo texts into a cache file name.
 * It then either loads that tree from TreeCache or builds it from server requests and saves it.
 * Courseware nodes are drawn light gray when no MD5-named .tmp or _encrypt.tmp file exists in
 * MyNormeroCourseFolder. The shared _fileRelations_P3 map (course → year → categories) is written
 * by the offline parser and read by the linkage methods, and the field CA chooses between lesson
 * ("0") and activity ("1") mode.
 */
using AxWMPLib;
using CefSharp;
using CefSharp.WinForms;
using iTextSharp.text;
using iTextSharp.text.pdf;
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
using System.Management;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.Net.Http;


namespace CoursePlayer
{
    public partial class MainForm : Form
    {
        #region 下载蜂堡云盘
        // 调用下载蜂堡云盘的安装包
        private void downloadCloudDiskSystem()
        {
            // The URL goes into the shared _serverFileToDownload field rather than a local,
            // because the worker receives only the chosen target path as its argument.
            _serverFileToDownload = "https://download.example/%E8%9C%82%E5%A0%A1%E4%BA%91%E7%9B%98%E5%AE%89%E8%A3%85%E7%A8%8B%E5%BA%8F.zip";
            // The dialog's suggested file name comes from the URL, so the file's extension also
            // decides which filter is offered below.
            string _localFileToSave = GetFileNameFromUrl(_serverFileToDownload);

            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.FileName = _localFileToSave;
            saveFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // Only .zip and .rar get a filter; any other extension leaves Filter unset, and the
            // dialog then lists files without a type filter.
            string ext = Path.GetExtension(_localFileToSave).ToLower();
            if (ext.Equals(".zip"))
            { // 压缩文件
                saveFileDialog.Filter = GlobalResource.GetString("ZIP 压缩文件 (*.zip)|*.zip|所有文件 (*.*)|*.*");
            }
            else if (ext.Equals(".rar"))
            { // 压缩文件
                saveFileDialog.Filter = GlobalResource.GetString("RAR 压缩文件 (*.rar)|*.rar|所有文件 (*.*)|*.*");
            }
            // If the dialog is cancelled, no worker is created and the tree stays visible.
            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                // The tree is hidden while downloading, and the download group box, progress bar
                // and button1 take its place.
                treeView1.Visible = false;
                // A new BackgroundWorker replaces any earlier one in _worker on each confirmed
                // download.
                _worker = new BackgroundWorker();
                _worker.DoWork += (s, args) => Worker_DoWork(s, args);
                // The chosen save path reaches Worker_DoWork as DoWorkEventArgs.Argument. The UI
                // changes below run on the UI thread right after the worker starts.
                _worker.RunWorkerAsync(saveFileDialog.FileName);

                // The group box caption is set to a localized "downloading" text so the shared
                // download panel shows which download is running.
                groupBoxDownload.Text = GlobalResource.GetString("正在下载蜂堡云盘");//设置下载位置组件种的文字
                groupBoxDownload.Visible = true;
                progressBar1.Visible = true;
                button1.Visible = true;
            }
        }
        #endregion

        #region 启动蜂堡云盘
        // 启动蜂堡云盘
        private void btnStartNormeRo_Click(object sender, EventArgs e)
        {
            startNormeRoSystem();
        }

        private void startNormeRoSystem()
        {
            try
            {
                string Url = "https://portal.example/#/loginfbwl";
                // Process.Start with a URL string opens it through the shell's default handler,
                // normally the default browser. The account values are appended as query
                // parameters after the fragment, starting with "?&".
                Process.Start(Url + "?&cosNum=" + COSNUM + "&userName=" + ACCOUNT + "&password=" + PASSWORD);
            }
            catch (System.Exception ex)
            {
                // A failure to launch is written to the console and shown to the user; the method
                // does not retry.
                Console.WriteLine("Error: " + ex.Message);
                MessageBox.Show(GlobalResource.GetString("无法在系统默认浏览器打开网页！"), GlobalResource.GetString("提示"));
            }
        }
        #endregion

        #region 处理"平台讲堂-蜂堡课堂"相关

        #region 获取列表
        /// <summary>
        /// 获取蜂堡课堂列表以填充3个下拉列表组件(变跟R1保持一致)
        /// </summary>
        private void getNormeroList_P3()
        {
            // The loading dialog is centred over webBrowser1's bounds. For example, with Left 200,
            // Width 800 and a dialog Width of 300, x = 200 + (800 − 300) / 2 = 450.
            LoadingProgress progress = new LoadingProgress(GlobalResource.GetString("正在刷新列表，请稍候..."));
            progress.StartPosition = FormStartPosition.Manual;
            int x = this.webBrowser1.Left + (this.webBrowser1.Width - progress.Width) / 2;
            int y = this.webBrowser1.Top + (this.webBrowser1.Height - progress.Height) / 2;
            progress.Location = new Point(x, y);
            progress.TopMost = true;
            progress.ShowInTaskbar = false;
            // Stays empty until the online branch fills it; an empty reply is treated as "no
            // courses".
            String responseFromServer = "";

            try
            {
                List<CourseInfo> items = new List<CourseInfo>();
                #region 离线版
                // The offline branch never shows the loading dialog and never hits the network; it
                // works only from the file names in TreeCache.
                if (IsOffline)
                {
                    // 检查目录是否存在，如果不存在则创建
                    if (!System.IO.Directory.Exists("TreeCache"))
                    {
                        System.IO.Directory.CreateDirectory("TreeCache");
                    }
                    // Fills all three combos and _fileRelations_P3 from cached tree file names
                    // matching the current COSNUM.
                    ParseFilesAndFillComboBoxes_P3("TreeCache");
                    // When no cache file matched, the course combo is empty, so the other controls
                    // are hidden. The early return also skips the orange refresh highlight at the
                    // end.
                    if (comboBox1_P3.Items.Count == 0)
                    {
                        btnCourse_P3.Visible = false;
                        comboBox2_P3.Visible = false;
                        comboBox3_P3.Visible = false;
                        return;
                    }
                }
                #endregion
                #region 在线版
                else
                {
                    // 显示加载框
                    progress.Show();
                    // Refresh forces the dialog to paint before GetPlatformNormero blocks the UI
                    // thread.
                    progress.Refresh();
                    //获取服务器列表，解析为json
                    responseFromServer = GetPlatformNormero();
                    //关闭加载框
                    progress.Close();

                    // An empty reply hides the dependent controls and returns before any JSON
                    // parsing.
                    if (responseFromServer == string.Empty)
                    {
                        #region 不存在课程
                        {
                            btnCourse_P3.Visible = false;
                            comboBox2_P3.Visible = false;
                            comboBox3_P3.Visible = false;

                            return;

                        }
                        #endregion
                    }

                    // A malformed reply, or one without a "data" array, throws here or at the
                    // Count call and ends in the catch block below.
                    JObject o = JObject.Parse(responseFromServer);
                    if (o["data"].Count() == 0)
                    {
                        #region 不存在课程
                        {
                            btnCourse_P3.Visible = false;
                            comboBox2_P3.Visible = false;
                            comboBox3_P3.Visible = false;

                            return;

                        }
                        #endregion
                    }

                    // 向下拉列表添加课程名称
                    for (int i = 0; i < o["data"].Count(); i++)
                    {
                        // Each array element is parsed again as a JObject, and its ID, CourseName
                        // and CourseNum are taken as strings.
                        JObject courseData = JObject.Parse(o["data"][i].ToString());
                        items.Add(new CourseInfo
                        {
                            ID = courseData["ID"].ToString(),
                            CourseName = courseData["CourseName"].ToString(),
                            CourseNum = courseData["CourseNum"].ToString()
                        });
                    }

                    // Binding through DataSource with ValueMember "ID" makes SelectedValue return
                    // the course ID, which getCurriculum_P3 sends to the server.
                    comboBox1_P3.DataSource = items;
                    comboBox1_P3.DisplayMember = "CourseName";
                    comboBox1_P3.ValueMember = "ID";
                    // Tries to reselect the course name remembered in the registry. It only
                    // narrows the year and category lists when _fileRelations_P3 holds that
                    // course.
                    TriggerInitialLinkage_P3();

                    //初始化日期下拉框，获取月份数据
                    if (CA == "0")
                    {
                        initComboBox3_P3();
                        getCategory_P3();

                    }
                    else if (CA == "1")
                    {
                        initComboBox3_P3();
                        getCategory_P3();

                    }
                }
                #endregion 在线版
            }
            catch (Exception ex)
            {
                // Any failure while fetching or parsing closes the dialog and returns, so the
                // button keeps its previous colour.
                Console.WriteLine(ex.Message);
                progress.Close();
                return;
            }
            // Dark orange marks the tree as stale until the refresh handler sets the button back
            // to Gainsboro.
            btnRefreshTreeView_P3.BackColor = Color.DarkOrange;
        }
        #endregion
        #region 离线绑定下拉列表
        /// <summary>
        /// Rebuilds _fileRelations_P3 from scratch, and uses three hash sets so each course, year
        /// and category appears only once in its combo.
        /// </summary>
        private void ParseFilesAndFillComboBoxes_P3(string directoryPath)
        {
            _fileRelations_P3.Clear(); // 清空关系数据
            HashSet<string> uniqueCourses = new HashSet<string>();
            HashSet<string> uniqueYears = new HashSet<string>();
            HashSet<string> uniqueCategories = new HashSet<string>();

            if (!Directory.Exists(directoryPath))
            {
                // A missing folder leaves the relations empty and the combos unchanged.
                MessageBox.Show("目录不存在：" + directoryPath, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string[] files = Directory.GetFiles(directoryPath);
            foreach (string filePath in files)
            {
                // Dropping the extension removes ".tree", so the last segment is the bare
                // category.
                string fileName = Path.GetFileNameWithoutExtension(filePath);
                if (string.IsNullOrWhiteSpace(fileName)) continue;

                // The lookahead skips hyphens that lie inside parentheses.
                // "12-平台讲堂-Math-课-2025-Intro(a-b)" splits into 12, 平台讲堂, Math, 课, 2025,
                // Intro(a-b). A hyphen outside parentheses in a course name shifts the later
                // segments.
                string[] parts = Regex.Split(fileName, @"(?![^(]*\))-", RegexOptions.None);//这里拆分不要把括号内连接字符串一块拆掉，保证活动名称是完整的
                // Removes empty segments, such as those from doubled hyphens, before the positions
                // are checked.
                parts = Array.FindAll(parts, part => !string.IsNullOrWhiteSpace(part));

                // The layout must match what the refresh handler writes. Only the current COSNUM
                // and lesson caches ("课") count, so activity caches ("活") are ignored offline.
                if (parts.Length >= 6 &&
                    parts[0].Trim() == COSNUM.ToString() &&
                    parts[1].Trim() == "平台讲堂" &&
                    parts[3].Trim() == "课")
                {
                    string course = parts[2].Trim(); // 第三段
                    string year = parts[4].Trim(); // 第五段
                    string category = parts[5].Trim(); // 第六段

                    // Files with a blank course, year or category segment are skipped entirely, so
                    // they add nothing to the sets or to the relation map.
                    if (!string.IsNullOrWhiteSpace(course) &&
                        !string.IsNullOrWhiteSpace(year) &&
                        !string.IsNullOrWhiteSpace(category))
                    {
                        uniqueCourses.Add(course);
                        uniqueYears.Add(year);
                        uniqueCategories.Add(category);

                        // 更新关系字典
                        if (!_fileRelations_P3.ContainsKey(course))
                        {
                            _fileRelations_P3[course] = new Dictionary<string, HashSet<string>>();
                        }
                        if (!_fileRelations_P3[course].ContainsKey(year))
                        {
                            _fileRelations_P3[course][year] = new HashSet<string>();
                        }
                        // Duplicate categories for the same course and year collapse in the inner
                        // HashSet.
                        _fileRelations_P3[course][year].Add(category);
                    }
                }
            }

            // 初始化下拉列表
            FillComboBox_P3(comboBox1_P3, uniqueCourses, true);//课程名称                          
            // Year and category first get every value found, regardless of course; the linkage
            // call below narrows them to the remembered course.
            FillComboBox_P3(comboBox3_P3, uniqueYears, true);//日期
            FillComboBox_P3(comboBox2_P3, uniqueCategories, true);//分区(离线)

            // Runs after all three combos are filled, so the narrowing overwrites these unfiltered
            // lists.
            TriggerInitialLinkage_P3();
        }

        private void TriggerInitialLinkage_P3()
        {
            // With no courses there is nothing to select or narrow.
            if (comboBox1_P3?.Items.Count == 0)
            {
                return;
            }

            // 从注册表读取课程名称
            string curriculumName;
            // The registry hive path depends on the build variant. A missing key or a missing
            // CurriculumName value both become an empty name.
            using (RegistryKey key = GlobalResource.IsGlobalVersion() ? Registry.CurrentUser.OpenSubKey(CommonConst.REGISTRY_KEY_GLOBAL) : Registry.CurrentUser.OpenSubKey(CommonConst.REGISTRY_KEY_CHINA))
            {
                if (key != null)
                {
                    curriculumName = (string)key.GetValue("CurriculumName");
                    if (curriculumName == null) curriculumName = string.Empty;
                }
                else
                {
                    curriculumName = string.Empty;
                }
            }
            // With no remembered course, the first-item selections made by the fills stay in
            // place.
            if (string.IsNullOrWhiteSpace(curriculumName))
            {
                return;
            }
            // Assigning Text selects the remembered course by its display text before the
            // dependent lists are rebuilt.
            comboBox1_P3.Text = curriculumName;

            // Only courses seen in the offline cache scan have relations. Any other course clears
            // both dependent combos in the else branch.
            if (_fileRelations_P3.ContainsKey(curriculumName))
            {
                // The year list for the course is copied out of the relation map, so refilling the
                // combo does not change the map.
                HashSet<string> yearItems = new HashSet<string>(_fileRelations_P3[curriculumName].Keys);
                FillComboBox_P3(comboBox3_P3, yearItems, true);

                if (comboBox3_P3?.Items.Count > 0)
                {
                    // The first year in the set's enumeration order is used to pick the
                    // categories.
                    string year = comboBox3_P3.Items[0].ToString();
                    // Passes false, so the category selection is posted through BeginInvoke
                    // instead of being set at once.
                    UpdateCategoryOptions_P3(curriculumName, year);
                }
                else
                {
                    FillComboBox_P3(comboBox2_P3, new HashSet<string>(), true);
                }
            }
            else
            {
                FillComboBox_P3(comboBox3_P3, new HashSet<string>(), true);
                FillComboBox_P3(comboBox2_P3, new HashSet<string>(), true);
            }
        }

        /// <summary>
        /// Shows the categories recorded for one course/year pair, or an empty list when either key
        /// is unknown.
        /// </summary>
        private void UpdateCategoryOptions_P3(string course, string year)
        {
            // Both keys are checked first, because indexing a missing key would throw
            // KeyNotFoundException.
            if (_fileRelations_P3.ContainsKey(course) &&
                _fileRelations_P3[course].ContainsKey(year))
            {
                FillComboBox_P3(comboBox2_P3, _fileRelations_P3[course][year], false);
            }
            else
            {
                FillComboBox_P3(comboBox2_P3, new HashSet<string>(), false);
            }
        }

        // 重置ComboBox（保持当前选项）
        private void ResetComboBox_P3(ComboBox comboBox)
        {
            // Rebuilds the combo from its own items. Every item must be a string, or Cast throws
            // InvalidCastException.
            if (comboBox == null) return;

            // 保存当前选项
            var currentItems = new HashSet<string>(comboBox.Items.Cast<string>());

            // 重置ComboBox，但保持当前选项
            FillComboBox_P3(comboBox, currentItems, false);
        }

        /// <summary>
        /// Replaces the items and selects the first one when there is one. A null combo or null set
        /// changes nothing.
        /// </summary>
        private void FillComboBox_P3(ComboBox comboBox, HashSet<string> items, bool isInitialFill)
        {
            if (comboBox == null || items == null)
            {
                return;
            }

            // The items are cleared first, so the combo ends up holding exactly the set's
            // contents.
            comboBox.Items.Clear();
            comboBox.Items.AddRange(items.ToArray());

            // An initial fill selects index 0 at once. The empty catch swallows exceptions raised
            // by SelectedIndexChanged handlers.
            if (isInitialFill && !comboBox.IsDisposed && comboBox.Items.Count > 0)
            {
                try
                {
                    comboBox.SelectedIndex = 0;
                }
                catch
                {
                }
            }
            else if (!isInitialFill && !comboBox.IsDisposed && comboBox.Items.Count > 0)
            {
                // A later fill posts the selection to the message queue, so it runs after the
                // current event handler returns rather than inside it.
                comboBox.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        comboBox.SelectedIndex = 0;
                    }
                    catch
                    {
                    }
                }));
            }
        }
        #endregion

        #region 在线版刷新树
        private void btnRefreshTreeView_P3_Click(object sender, EventArgs e)
        {
            try
            {
                // The download state is read from lblProgress's text; while it shows progress or
                // "downloading", refreshing is refused.
                if (lblProgress.Text.IndexOf(GlobalResource.GetString("下载进度")) != -1 || lblProgress.Text.IndexOf(GlobalResource.GetString("正在下载...")) != -1)
                {
                    MessageBox.Show(GlobalResource.GetString("请等待文件下载完成后再操作！"), GlobalResource.GetString("提示"));
                    return;
                }

                // The name must match ItemClearCache_P3_Click and the offline parser. COSNUM 12,
                // course Math, CA "0", year 2025 and no category gives
                // "12-平台讲堂-Math-课-2025-无分区.tree".
                string cacheFileName = "";//创建文件名拼接的字符串
                cacheFileName += COSNUM.ToString();
                cacheFileName += "-";
                cacheFileName += "平台讲堂";
                cacheFileName += "-";
                cacheFileName += comboBox1_P3.Text;
                cacheFileName += "-";
                cacheFileName += CA == "0" ? "课" : "活";
                cacheFileName += "-";
                cacheFileName += comboBox3_P3.Text.Equals("No Date")?"日期不挂钩": comboBox3_P3.Text;
                cacheFileName += "-";
                cacheFileName += comboBox2_P3.Text.Equals("") ? "无分区" : comboBox2_P3.Text;
                cacheFileName += ".tree";

                if (!System.IO.Directory.Exists("TreeCache"))
                {
                    // 如果文件夹不存在，则创建
                    System.IO.Directory.CreateDirectory("TreeCache");
                }
                // TreeCache is a relative path, so it resolves against the process's current
                // working directory.
                string filePath = Path.Combine("TreeCache", cacheFileName); // 文件路径
                // On a cache hit the tree is loaded and recoloured without any network request,
                // and the method returns before saving.
                if (File.Exists(filePath))//判断本地文件存在，就直接从本地文件加载缓存树，如果没有就从网络拉取
                {
                    MainForm.TreeSerializationHelper.LoadTreeFromFile(treeView2_P3, filePath);

                    #region 修改颜色
                    //更改课件节点颜色，在本地课件文件夹中查找，如果查找不到，才把该节点设置为浅灰色
                    btnRefreshTreeView_P3.BackColor = Color.Gainsboro;

                    // 遍历树中的每个节点
                    foreach (TreeNode rootNode in treeView2_P3.Nodes)//遍历第一级节点（如“2025-03”）
                    {
                        foreach (TreeNode subNode in rootNode.Nodes)//遍历第二级节点（如课程节点）
                        {
                            // A leaf with a Tag is treated as courseware. Month and calendar nodes
                            // carry the string "category", which the "as" cast below turns into
                            // null, so they are skipped.
                            if (subNode.Tag != null && subNode.Nodes.Count == 0)//判断是否为叶子课件节点
                            {
                                string fileName = "";
                                CoursewareNodeData data = subNode.Tag as CoursewareNodeData;
                                if (data != null)
                                {
                                    if (data.Type == "piclist")
                                    {
                                        // For a picture list, the first path before the '|'
                                        // separator stands for the whole list.
                                        fileName = data.PicListFiles.Split('|')[0];
                                    }
                                    else if (data.Type == "ChapterImg")
                                    {
                                        // For mixed picture-and-text content, the first http or
                                        // https URL inside FileName is the key; if none matches,
                                        // the key stays unset.
                                        string regexStr = @"(http[s]?://[^\s\""]+)";
                                        Match match = Regex.Match(data.FileName, regexStr);
                                        if (match.Success)
                                        {
                                            // 如果匹配成功，返回提取的URL
                                            fileName = match.Value;
                                        }
                                    }
                                    else
                                    {
                                        fileName = data.FileName;//是普通文件就把文件名拿出来，后面用来计算MD5值
                                    }
                                    // The MD5 of the key names the local files. For hash h, the
                                    // node is black when h.tmp or h_encrypt.tmp exists and light
                                    // gray otherwise.
                                    string cloudMD5 = ToolFunctions.CalculateMD5(fileName);
                                    // 检查 .tmp 和 _encrypt.tmp 文件是否存在
                                    string tmpFilePath = Path.Combine(MyNormeroCourseFolder, cloudMD5 + ".tmp");
                                    string encryptedTmpFilePath = Path.Combine(MyNormeroCourseFolder, cloudMD5 + "_encrypt.tmp");

                                    if (File.Exists(tmpFilePath) || File.Exists(encryptedTmpFilePath))
                                    {
                                        subNode.ForeColor = System.Drawing.Color.Black;
                                    }
                                    else
                                    {
                                        subNode.ForeColor = Color.LightGray;
                                    }
                                }

                            }
                            else if (subNode.Nodes.Count > 0)
                            {
                                // Third-level children are recoloured with the same key rules as
                                // second-level leaves.
                                foreach (TreeNode descendants in subNode.Nodes)//遍历第三级节点（也可能有非课件节点）
                                {
                                    // The loop stops at the first child that has no Tag or has
                                    // children, so later siblings keep their loaded colour.
                                    if (descendants.Tag != null && descendants.Nodes.Count == 0)//如果存在tag，且是课件节点才处理
                                    {
                                        string fileName = "";
                                        CoursewareNodeData data = descendants.Tag as CoursewareNodeData;
                                        if (data != null)
                                        {
                                            if (data.Type == "piclist")
                                            {
                                                fileName = data.PicListFiles.Split('|')[0];
                                            }
                                            else if (data.Type == "ChapterImg")
                                            {
                                                string regexStr = @"(http[s]?://[^\s\""]+)";
                                                Match match = Regex.Match(data.FileName, regexStr);
                                                if (match.Success)
                                                {
                                                    // 如果匹配成功，返回提取的URL
                                                    fileName = match.Value;
                                                }
                                            }
                                            else
                                            {
                                                fileName = data.FileName;//是普通文件就把文件名拿出来，后面用来计算MD5值
                                            }
                                            string cloudMD5 = ToolFunctions.CalculateMD5(fileName);
                                            // 检查 .tmp 和 _encrypt.tmp 文件是否存在
                                            string tmpFilePath = Path.Combine(MyNormeroCourseFolder, cloudMD5 + ".tmp");
                                            string encryptedTmpFilePath = Path.Combine(MyNormeroCourseFolder, cloudMD5 + "_encrypt.tmp");

                                            if (File.Exists(tmpFilePath) || File.Exists(encryptedTmpFilePath))
                                            {
                                                descendants.ForeColor = System.Drawing.Color.Black;
                                            }
                                            else
                                            {
                                                descendants.ForeColor = Color.LightGray;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    #endregion

                    // Folder colours are updated after the leaf colours, since they are computed
                    // from the recoloured tree.
                    UpdateNormeroFolderColors(treeView2_P3.Nodes);
                    // Returning here also prevents the loaded tree from being written back to the
                    // same cache file.
                    return;
                }

                //从网络拉取服务器上的分类,形成分类树
                //此时光有天的信息，并没有形成课程的父子关系
                if (CA == "0")
                {
                    getCurriculum_P3();

                }
                else if (CA == "1")
                {
                    getActivity_P3();
                }

                // The refresh colour is cleared even when the builder failed and left the tree
                // empty.
                btnRefreshTreeView_P3.BackColor = Color.Gainsboro;

                //获取到课程数据之后，把数据存在本地缓存（出错时树已清空，空树不存）
                if (!File.Exists(filePath) && treeView2_P3.Nodes.Count > 0)
                {
                    MainForm.TreeSerializationHelper.SaveTreeToFile(treeView2_P3, filePath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                MessageBox.Show(GlobalResource.GetString("读取课程内容时发生了错误！"));
                return;
            }

        }

        private void btnRefreshTreeView_P3_MouseDown(object sender, MouseEventArgs e)
        {
            // In offline mode there is no clear-cache menu, because the tree cache is the only
            // data source.
            if (IsOffline)
                return;
            //右键菜单
            if (e.Button == MouseButtons.Right)
            {
                // Uses the same label-text check as the refresh click, so the cache cannot be
                // cleared during a download.
                if (lblProgress.Text.IndexOf(GlobalResource.GetString("下载进度")) != -1 || lblProgress.Text.IndexOf(GlobalResource.GetString("正在下载...")) != -1)
                {
                    MessageBox.Show(GlobalResource.GetString("请等待文件下载完成后再操作！"), GlobalResource.GetString("提示"));
                    return;
                }
                // 设置 ContextMenuStrip 的显示位置
                buttonContextMenu_P3.Show(btnRefreshTreeView_P3, e.Location);
            }
        }

        // ContextMenuStrip 中的 ToolStripMenuItem 点击事件处理
        private void ItemClearCache_P3_Click(object sender, EventArgs e)
        {
            //清除当前选项对应的已缓存树数据（.tree文件）

            //构建出来的拼接在一起的文件名
            String cacheFileName = "";
            // Must build exactly the same name as the refresh handler, or the delete below misses
            // the file.
            cacheFileName += COSNUM.ToString();
            cacheFileName += "-";
            cacheFileName += "平台讲堂";
            cacheFileName += "-";
            cacheFileName += comboBox1_P3.Text;
            cacheFileName += "-";
            cacheFileName += CA == "0" ? "课" : "活";
            cacheFileName += "-";
            cacheFileName += comboBox3_P3.Text.Equals("No Date") ? "日期不挂钩" : comboBox3_P3.Text;
            cacheFileName += "-";
            cacheFileName += comboBox2_P3.Text.Equals("") ? "无分区" : comboBox2_P3.Text;
            cacheFileName += ".tree";
            string filePath = Path.Combine("TreeCache", cacheFileName); // 文件路径
            try
            {
                // 删除文件
                if (File.Exists(filePath))
                {
                    // When no cache file exists, nothing happens and no message is shown.
                    File.Delete(filePath);
                    MessageBox.Show(GlobalResource.GetString("缓存文件已清空，点击刷新按钮可获得最新数据！"), GlobalResource.GetString("提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Clearing the tree and turning the button orange prompts the user to fetch
                    // fresh data.
                    treeView2_P3.Nodes.Clear();
                    btnRefreshTreeView_P3.BackColor = Color.DarkOrange;
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing; the ContextMenuStrip closes itself after an item is clicked.
        /// </summary>
        private void ItemCancel_P3_Click(object sender, EventArgs e)
        {
            // 取消按钮
        }

        #endregion

        #region 获取"平台讲堂-蜂堡课堂-课程"数据
        // 拿课程列表，显示在树状列表中
        private void getCurriculum_P3()
        {
            // 创建蜂堡课堂"平台讲堂-课程"
            LoadingProgress progress = new LoadingProgress(GlobalResource.GetString("正在刷新列表，请稍候..."));
            // Centred over webBrowser1 by the same formula as in getNormeroList_P3.
            progress.StartPosition = FormStartPosition.Manual;
            int x = this.webBrowser1.Left + (this.webBrowser1.Width - progress.Width) / 2;
            int y = this.webBrowser1.Top + (this.webBrowser1.Height - progress.Height) / 2;
            progress.Location = new Point(x, y);
            progress.TopMost = true;
            progress.ShowInTaskbar = false;
            // 显示加载框
            progress.Show();
            progress.Refresh();

            // The tree is cleared before any request, so a failure part-way never mixes old and
            // new nodes.
            treeView2_P3.Nodes.Clear();
            treeView2_P3.ShowNodeToolTips = true;

            try //屏蔽可能会出现的异常
            {
                // 获取当前操作课程的ID(用于后面get数据使用)
                String courseID = comboBox1_P3.SelectedValue.ToString();
                // 获取日期ID
                if (comboBox2_P3.DataSource != null)
                {
                    // Only reached when the category combo is data-bound. Offline item lists have
                    // no DataSource and fall through to the "no courses" node.
                    String typeID = comboBox2_P3.SelectedValue.ToString();
                    string startDate = "";
                    string endDate = "";
                    string year = "";
                    bool isEmpty = true;
                    // When a year is chosen, the tree has month, calendar and file levels;
                    // otherwise calendars are the top level.
                    if (comboBox3_P3.Text != GlobalResource.GetString("日期不挂钩"))
                    {
                        // 要显示的课程的年份
                        year = comboBox3_P3.Text;

                        // Sends one calendar request per month, plus one file request per calendar
                        // returned, so a full year costs at least 12 server round trips.
                        for (int month = 1; month <= 12; month++)
                        {
                            // A non-numeric year makes Convert.ToInt32 throw FormatException,
                            // which ends in the catch block and leaves an empty tree.
                            DateTime firstDayOfMonth = new DateTime(Convert.ToInt32(year), month, 1);
                            // Adding a month and subtracting a day gives the month's last day. For
                            // 2025 month 2: 2025-03-01 minus one day is 2025-02-28.
                            DateTime lastDayOfMonth = firstDayOfMonth.AddMonths(1).AddDays(-1);

                            // get the date of from and to
                            startDate = firstDayOfMonth.ToString("yyyy-MM-dd");
                            endDate = lastDayOfMonth.ToString("yyyy-MM-dd");

                            //拿月份的课程列表
                            JObject thisJo = JObject.Parse(ToolFunctions.CreateGetHttpResponse("http://203.0.113.10/NormeRoRoom/CosClass.aspx?method=getCalendarByCourseID&courseID=" + courseID + "&dateFrom=" + startDate + "&dateTo=" + endDate + "&courseMode=2&reviewStatus=1&type=&typeID=" + typeID));//学生端的地址
                            // Months with no calendars add no node; isEmpty stays true only if all
                            // 12 months are empty.
                            if (thisJo["data"].Count() > 0)
                            {
                                isEmpty = false;

                                //获得月份名称
                                string month_name = year + string.Format("-{0:D2}", month);

                                //设置一个月份列表
                                TreeNode myCategory_month = new TreeNode(month_name);
                                // The "category" string tag marks this as a folder, so the cache
                                // recolouring and the courseware cast skip it. The name is year
                                // plus a two-digit month, such as "2025-02".
                                myCategory_month.Tag = "category";
                                myCategory_month.ImageIndex = CommonConst.ICON_COMPUTER;
                                myCategory_month.SelectedImageIndex = CommonConst.ICON_COMPUTER;
                                myCategory_month.ToolTipText = month_name;
                                treeView2_P3.Nodes.Add(myCategory_month);


                                for (int i = 0; i < thisJo["data"].Count(); i++)
                                {
                                    JObject calendarData = JObject.Parse(thisJo["data"][i].ToString());
                                    String CalendarName = calendarData["CalendarName"].ToString();//获取日历名称

                                    String CalendarID = calendarData["ID"].ToString();//日历ID，为拿到课程服务的参数CalendarID作准备

                                    // 构建课程树
                                    TreeNode myCategory = new TreeNode(CalendarName);
                                    myCategory.Tag = "category";
                                    myCategory.ImageIndex = CommonConst.ICON_FOLDER;
                                    myCategory.SelectedImageIndex = CommonConst.ICON_FOLDER;
                                    myCategory.ToolTipText = CalendarName;
                                    myCategory_month.Nodes.Add(myCategory);

                                    //在课程节点下添加该月份所有课件(一个栏目节点下可以有多个课件)
                                    TreeNode fileNode = null;
                                    // Lists the files of one calendar. Each becomes a child node
                                    // whose Tag carries the server Path, the Type, and an empty
                                    // picture list.
                                    JObject filesJson = JObject.Parse(ToolFunctions.CreateGetHttpResponse("http://203.0.113.10/NormeRoRoom/CosClass.aspx?method=getCourseFiles&courseID=" + courseID + "&calendarID=" + CalendarID));
                                    for (int j = 0; j < filesJson["data"].Count(); j++)
                                    {
                                        JObject fileData = JObject.Parse(filesJson["data"][j].ToString());
                                        string fileName = fileData["FileName"].ToString();
                                        string path = fileData["Path"].ToString();
                                        string type = fileData["Type"].ToString();
                                        fileNode = new TreeNode(fileName);
                                        CoursewareNodeData nodeTag = new CoursewareNodeData();
                                        // The node shows the display name, while the Tag keeps the
                                        // server path used later for the MD5 lookup.
                                        nodeTag.FileName = path;
                                        nodeTag.Type = type;
                                        nodeTag.PicListFiles = "";
                                        fileNode.Tag = nodeTag;

                                        if (type == "ChapterFile")//如果课件类型就是章节的文档时
                                        {
                                            // A chapter document's icon comes from the text after
                                            // the last dot: "a.b.pdf" gives "pdf", and a path
                                            // without a dot uses the whole path.
                                            string docType = path.Split('.')[path.Split('.').Length - 1];
                                            fileNode.ImageIndex = getIconIndexByFileType(docType);
                                            fileNode.SelectedImageIndex = getIconIndexByFileType(docType);
                                        }
                                        else
                                        {
                                            // For every other type, the server's type string
                                            // itself picks the icon.
                                            fileNode.ImageIndex = getIconIndexByFileType(type);
                                            fileNode.SelectedImageIndex = getIconIndexByFileType(type);
                                        }

                                        //除去空节点和文件夹节点是本地的，其他节点就设置为灰色
                                        if (fileNode.ImageIndex != CommonConst.ICON_TXT && fileNode.ImageIndex != CommonConst.ICON_URL)
                                        {
                                            string fileNameOrURL = path;

                                            if (fileNode.ImageIndex == CommonConst.ICON_PICLIST) // 图片列表类型
                                            {
                                                fileNameOrURL = nodeTag.PicListFiles.Split('|')[0];
                                            }
                                            else if (fileNode.ImageIndex == CommonConst.ICON_PIC) // 图文混编类型
                                            {
                                                // 使用正则表达式提取FileName字段中的URL
                                                string regexStr = @"(http[s]?://[^\s\""]+)";
                                                // The first http or https URL in the path is the
                                                // key; if none matches, the whole path stays the
                                                // key.
                                                Match match = Regex.Match(path, regexStr);
                                                if (match.Success)
                                                {
                                                    // 如果匹配成功，返回提取的URL
                                                    fileNameOrURL = match.Value;
                                                }
                                            }

                                            // This builder only greys missing files. Found files
                                            // keep the default colour, unlike the cache branch,
                                            // which sets black explicitly.
                                            string cloudMD5 = ToolFunctions.CalculateMD5(fileNameOrURL);
                                            // 检查 .tmp 和 _encrypt.tmp 文件是否存在
                                            string tmpFilePath = Path.Combine(MyNormeroCourseFolder, cloudMD5 + ".tmp");
                                            string encryptedTmpFilePath = Path.Combine(MyNormeroCourseFolder, cloudMD5 + "_encrypt.tmp");

                                            if (!File.Exists(tmpFilePath) && !File.Exists(encryptedTmpFilePath))
                                            {
                                                fileNode.ForeColor = System.Drawing.Color.LightGray;
                                            }
                                        }

                                        myCategory.Nodes.Add(fileNode);
                                    }
                                }
                            }
                        }

                        // The placeholder keeps the tree from being empty, so the later Nodes[0]
                        // access has a node to read.
                        if (isEmpty) // 什么都没有
                        {
                            //如果没有课件，也得显示一个节点，因为确实第一个日历节点下没有课件
                            TreeNode noCourseNode = new TreeNode(GlobalResource.GetString("没有课程"));
                            noCourseNode.ImageIndex = CommonConst.ICON_EXCLAMATION;
                            noCourseNode.SelectedImageIndex = CommonConst.ICON_EXCLAMATION;
                            treeView2_P3.Nodes.Add(noCourseNode);
                        }
                    }
                    else
                    {
                        // Empty dates plus fromWF=1 ask for calendars that are not tied to dates.
                        startDate = "";
                        endDate = "";
                        //日期不挂钩时，是以树的第二个层级为日历的，以日为单位
                        //拿课程列表
                        JObject thisJo = JObject.Parse(ToolFunctions.CreateGetHttpResponse("http://203.0.113.10/NormeRoRoom/CosClass.aspx?method=getCalendarByCourseID&courseID=" + courseID + "&dateFrom=" + startDate + "&dateTo=" + endDate + "&courseMode=2&reviewStatus=1&type=&typeID=" + typeID+"&fromWF=1"));//学生端的地址
                        if (thisJo["data"].Count() > 0)
                        {
                            for (int i = 0; i < thisJo["data"].Count(); i++)
                            {
                                JObject calendarData = JObject.Parse(thisJo["data"][i].ToString());
                                String CalendarName = calendarData["CalendarName"].ToString();//获取日历名称

                                String CalendarID = calendarData["ID"].ToString();//日历ID，为拿到课程服务的参数CalendarID作准备

                                // 构建课程树
                                TreeNode myCategory = new TreeNode(CalendarName);
                                myCategory.ImageIndex = CommonConst.ICON_FOLDER;
                                myCategory.SelectedImageIndex = CommonConst.ICON_FOLDER;
                                myCategory.ToolTipText = CalendarName;
                                // Here calendars are the roots and carry no Tag, unlike the dated
                                // branch.
                                treeView2_P3.Nodes.Add(myCategory);

                                //在课程节点下添加该月份所有课件(一个栏目节点下可以有多个课件)
                                TreeNode fileNode = null;
                                JObject filesJson = JObject.Parse(ToolFunctions.CreateGetHttpResponse("http://203.0.113.10/NormeRoRoom/CosClass.aspx?method=getCourseFiles&courseID=" + courseID + "&calendarID=" + CalendarID));
                                for (int j = 0; j < filesJson["data"].Count(); j++)
                                {
                                    JObject fileData = JObject.Parse(filesJson["data"][j].ToString());
                                    string fileName = fileData["FileName"].ToString();
                                    string path = fileData["Path"].ToString();
                                    string type = fileData["Type"].ToString();
                                    fileNode = new TreeNode(fileName);
                                    CoursewareNodeData nodeTag = new CoursewareNodeData();
                                    nodeTag.FileName = path;
                                    nodeTag.Type = type;
                                    nodeTag.PicListFiles = "";
                                    fileNode.Tag = nodeTag;

                                    // Path may be a JSON array of objects with a Path field. With
                                    // more than one entry, the node becomes a picture list. For
                                    // "a.jpg" and "b.jpg": FileName "", Type "piclist",
                                    // PicListFiles "a.jpg|b.jpg", and the lookup key is "a.jpg".
                                    if (ToolFunctions.IsValidJson(path))//如果path是个json数组
                                    {
                                        //解析 JSON 数据为数组
                                        List<FilePath> fileslist = JsonConvert.DeserializeObject<List<FilePath>>(nodeTag.FileName);

                                        // A single-entry array leaves the node unchanged, so its
                                        // path stays the raw JSON text.
                                        string[] arr = new string[fileslist.Count];

                                        if (fileslist.Count > 1)//多于一项时
                                        {
                                            for (int k = 0; k < fileslist.Count; k++)
                                            {

                                                arr[k] = fileslist[k].Path;
                                            }

                                            path = "";
                                            type = "piclist";
                                            string picListFiles = String.Join("|", arr);
                                            nodeTag = new CoursewareNodeData();
                                            nodeTag.FileName = path;
                                            nodeTag.Type = type;
                                            nodeTag.PicListFiles = picListFiles;
                                            fileNode.Tag = nodeTag;
                                        }
                                    }

                                    // After a conversion, type is "piclist", so the icon is looked
                                    // up for "piclist" instead of a file extension.
                                    if (type == "ChapterFile")//如果课件类型就是章节的文档时
                                    {
                                        string docType = path.Split('.')[path.Split('.').Length - 1];
                                        fileNode.ImageIndex = getIconIndexByFileType(docType);
                                        fileNode.SelectedImageIndex = getIconIndexByFileType(docType);
                                    }
                                    else
                                    {
                                        fileNode.ImageIndex = getIconIndexByFileType(type);
                                        fileNode.SelectedImageIndex = getIconIndexByFileType(type);
                                    }

                                    //除去空节点和文件夹节点是本地的，其他节点就设置为灰色
                                    if (fileNode.ImageIndex != CommonConst.ICON_TXT && fileNode.ImageIndex != CommonConst.ICON_URL)
                                    {
                                        string fileNameOrURL = path;

                                        if (fileNode.ImageIndex == CommonConst.ICON_PICLIST) // 图片列表类型
                                        {
                                            // The picture-list key is the first joined path,
                                            // matching the cache recolouring.
                                            fileNameOrURL = nodeTag.PicListFiles.Split('|')[0];
                                        }
                                        else if (fileNode.ImageIndex == CommonConst.ICON_PIC) // 图文混编类型
                                        {
                                            // 使用正则表达式提取FileName字段中的URL
                                            string regexStr = @"(http[s]?://[^\s\""]+)";
                                            Match match = Regex.Match(path, regexStr);
                                            if (match.Success)
                                            {
                                                // 如果匹配成功，返回提取的URL
                                                fileNameOrURL = match.Value;
                                            }
                                        }

                                        string cloudMD5 = ToolFunctions.CalculateMD5(fileNameOrURL);
                                        // 检查 .tmp 和 _encrypt.tmp 文件是否存在
                                        string tmpFilePath = Path.Combine(MyNormeroCourseFolder, cloudMD5 + ".tmp");
                                        string encryptedTmpFilePath = Path.Combine(MyNormeroCourseFolder, cloudMD5 + "_encrypt.tmp");

                                        // The node is greyed only when neither the plain nor the
                                        // encrypted cached file exists.
                                        if (!File.Exists(tmpFilePath) && !File.Exists(encryptedTmpFilePath))
                                        {
                                            fileNode.ForeColor = System.Drawing.Color.LightGray;
                                        }
                                    }

                                    myCategory.Nodes.Add(fileNode);
                                }
                            }
                        }
                        else // 什么都没有
                        {
                            //如果没有课件，也得显示一个节点，因为确实第一个日历节点下没有课件
                            TreeNode noCourseNode = new TreeNode(GlobalResource.GetString("没有课程"));
                            // Shown when the undated query returns no calendars at all.
                            noCourseNode.ImageIndex = CommonConst.ICON_EXCLAMATION;
                            noCourseNode.SelectedImageIndex = CommonConst.ICON_EXCLAMATION;
                            treeView2_P3.Nodes.Add(noCourseNode);
                        }
                    }
                }
                else
                {
                    //如果没有课程，也得显示一个节点，因为确实第一个课程节点下没有课件
                    TreeNode noCourseNode = new TreeNode(GlobalResource.GetString("没有课程"));
                    // Shown when the category combo has no data source, so no category ID can be
                    // sent.
                    noCourseNode.ImageIndex = CommonConst.ICON_EXCLAMATION;
                    noCourseNode.SelectedImageIndex = CommonConst.ICON_EXCLAMATION;
                    treeView2_P3.Nodes.Add(noCourseNode);
                }

            }
            catch (Exception ex)
            {
                // Any failure, such as network, JSON or year parsing, clears the tree. The refresh
                // handler then sees no nodes and saves no cache.
                Console.WriteLine(ex.Message);
                MessageBox.Show(GlobalResource.GetString("读取课程内容时发生了错误！"));
                progress.Close();

                // 清空改变过的"课程栏"节点
                treeView2_P3.Nodes.Clear();

                return;
            }
            // On success the tree has at least one root (months, calendars or the placeholder).
            // The year-month check on the first root expands dated trees to the second level, and
            // the folder colours are then refreshed.
            progress.Close();

            //如果日历节点下还是日期，就展开到第二个节点
            if (IsValidYearMonth(treeView2_P3.Nodes[0].Text))
                ExpandToSecondLevel_P3();

            // 更新文件夹节点的颜色
            UpdateNormeroFolderColors(treeView2_P3.Nodes);
        }
        #endregion

        #endregion

    }
}
