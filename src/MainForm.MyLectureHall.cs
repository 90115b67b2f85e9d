/*
 * Lets the user pick a lecture-hall course, mode, year and category, and shows that choice's
 * resources in treeView2, either from a .tree file in TreeCache or from the server. Offline, the
 * course, year and category choices come only from cache file names. These are parsed into a
 * course → year → category map, which the _P2 methods use to cascade the three combos. Online, the
 * course list comes from the server. The refresh handler turns the current combo texts and
 * btnCourse's colour into one cache file name, then loads that file if present, or fetches with
 * getCurriculum or getActivity and saves the result. btnRefreshTreeView's colour marks whether the
 * tree for the current choice still needs loading.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using WMPLib;
using CefSharp;
using CefSharp.WinForms;
using System.Management;
using Microsoft.Win32;

namespace CoursePlayer
{
    public partial class MainForm : Form
    {

        /// <summary>
        /// Fills comboBox1 with the courses to choose from and decides which filter controls stay
        /// visible. Offline, the choices are read from the names of .tree files in TreeCache.
        /// Online, they come from one server request, after which the year and category combos are
        /// prepared. Every path that ends with courses listed leaves btnRefreshTreeView orange.
        /// </summary>
        private void getNormeroList()
        {
            // The popup is centred over webBrowser1 by hand (Manual start position) and kept on
            // top without a taskbar entry. Only the online branch ever shows it.
            LoadingProgress loadingProgress = new LoadingProgress(GlobalResource.GetString("正在刷新列表，请稍候..."));
            loadingProgress.StartPosition = FormStartPosition.Manual;
            loadingProgress.Location = new Point(this.webBrowser1.Left + (webBrowser1.Width - loadingProgress.Width) / 2, this.webBrowser1.Top + (webBrowser1.Height - loadingProgress.Height) / 2);
            loadingProgress.TopMost = true;
            loadingProgress.ShowInTaskbar = false;
            if (IsOffline==true)
            {
                // Creating the folder first keeps ParseFilesAndFillComboBoxes_P2 from showing its
                // missing-folder error on a first run. An empty folder just yields no courses.
                if (!Directory.Exists("TreeCache"))
                {
                    Directory.CreateDirectory("TreeCache");
                }
                // 参数为树缓存文件夹路径
                ParseFilesAndFillComboBoxes_P2("TreeCache");
                // No cached lecture-hall file matched, so there is nothing to pick. The
                // course-related controls are hidden, and the refresh button keeps its current
                // colour because of the early return.
                if (comboBox1.Items.Count == 0)
                {
                    this.btnCourse.Visible = false;
                    this.comboBox2.Visible = false;
                    this.comboBox3.Visible = false;
                    this.btnRefreshTreeView.Visible = false;
                    return;
                }
            }
            else
            {
                // Show followed by Refresh paints the popup before the synchronous request below
                // holds up the message loop; without Refresh it could stay blank until the request
                // ends.
                loadingProgress.Show();
                loadingProgress.Refresh();
                // 获取服务器返回的json数据
                string result = "";
                try
                {
                    // Asks for up to 200 live courses of COSNUM and STAFFID in one page. Any
                    // exception from the request is only written to the console; the popup is
                    // closed and the controls keep whatever state they had.
                    result = ToolFunctions.CreateGetHttpResponse("http://203.0.113.10/NormeRoRoom/CosClass.aspx?method=getMyCreateClassCourse&cosNum=" + COSNUM + "&staffID=" + STAFFID + "&pageNo=1&pageSize=200&reviewStatus=OnLive&fromFlag=1");
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    loadingProgress.Close();
                    return;
                }
                loadingProgress.Close();
                // An empty body is treated like an empty course list: the activity, course, combo
                // and refresh controls are all hidden.
                if (result == string.Empty)
                {
                    this.btnActivity.Visible = false;
                    this.btnCourse.Visible = false;
                    this.comboBox2.Visible = false;
                    this.comboBox3.Visible = false;
                    this.btnRefreshTreeView.Visible = false;
                    return;
                }

                // 反序列化json数据
                JObject resultJson = JObject.Parse(result);
                // 课程列表为空时隐藏相关控件
                if (resultJson["data"].Count() == 0)
                {
                    this.btnActivity.Visible = false;
                    this.btnCourse.Visible = false;
                    this.comboBox2.Visible = false;
                    this.comboBox3.Visible = false;
                    this.btnRefreshTreeView.Visible = false;
                    return;
                }

                // Each entry of data must carry ID, CourseName and CourseNum. A missing key makes
                // ToString fail on null, and with no handler in this method the exception leaves
                // it.
                List<CourseInfo> fileList = new List<CourseInfo>();
                for (int i = 0; i < resultJson["data"].Count(); i++)
                {
                    JObject tData = JObject.Parse(resultJson["data"][i].ToString());
                    fileList.Add(new CourseInfo
                    {
                        ID = tData["ID"].ToString(),
                        CourseName = tData["CourseName"].ToString(),
                        CourseNum = tData["CourseNum"].ToString(),
                    });
                }
                // 课程列表绑定到ComboBox1
                comboBox1.DataSource = fileList;
                // Binding through DataSource with ValueMember ID makes comboBox1 show CourseName,
                // while SelectedValue returns the course ID that getCurriculum sends as courseID.
                comboBox1.DisplayMember = "CourseName";
                comboBox1.ValueMember = "ID";
                // Both mode values run the same two preparation calls. Any other CA value leaves
                // the year and category combos untouched.
                if (CA == "0")
                {
                    initComboBox3();
                    getCategory();
                }
                else if (CA == "1")//在线学习 + 讲堂列表
                {
                    initComboBox3();
                    getCategory();
                }
            }
            // Orange marks a tree not yet loaded for the current choice. The refresh handler turns
            // it Gainsboro after loading, and clearing the cache turns it orange again.
            btnRefreshTreeView.BackColor = Color.DarkOrange;
        }
        /// <summary>
        /// Reads each file name in directoryPath as hyphen-separated fields and keeps those whose
        /// first field is a known course number and whose second and fourth fields match the '我的讲堂'
        /// and '活' texts. From these it rebuilds _fileRelations_P2 as course entry → year → set of
        /// categories. The HashSets drop duplicates, so a course cached under several years is
        /// listed once. The combos are then filled, and TriggerInitialLinkage_P2 narrows years and
        /// categories to the first course.
        /// </summary>
        private void ParseFilesAndFillComboBoxes_P2(string directoryPath)
        {
            // 清理之前解析的关系
            _fileRelations_P2.Clear();

            // 1. 定义动态ComboBox元素的集合
            HashSet<string> courseItems = new HashSet<string>();
            HashSet<string> yearItems = new HashSet<string>();
            HashSet<string> categoryItems = new HashSet<string>();

            // 2. 校验目录合法性
            if (!Directory.Exists(directoryPath))
            {
                // The relations were already cleared above. After this error the map is empty,
                // while the combos keep their previous items.
                MessageBox.Show($"目录不存在：{directoryPath}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // 3. 遍历目录下所有文件
            string[] files = Directory.GetFiles(directoryPath);
            foreach (var file in files)
            {
                // 获取无后缀文件名
                string fileNameWithoutExt = Path.GetFileNameWithoutExtension(file);
                // A name that is only an extension, such as '.tree', leaves nothing to split and
                // is skipped.
                if (string.IsNullOrWhiteSpace(fileNameWithoutExt))
                {
                    continue;
                }

                // 按"-"分割（排除括号内的"-"，适配"(1-1)"这类情况）
                string[] parts = Regex.Split(fileNameWithoutExt, @"(?![^(]*\))-");
                // 过滤空字符串
                parts = Array.FindAll(parts, part => !string.IsNullOrWhiteSpace(part));

                // The split above skips any hyphen that has a closing parenthesis ahead of it with
                // no opening one in between. So '123-我的讲堂-Intro(1-1)-活-2023-A' gives six fields:
                // 123, 我的讲堂, Intro(1-1), 活, 2023 and A. The known course numbers are always read
                // from TreeCache, once for every file.
                List<String> cosNums = ParseFilesAndGetAllCOSNUM("TreeCache");

                // Only a course number equal to the first field can pass the check below, so other
                // numbers add nothing for this file.
                foreach (var cos in cosNums)
                {

                    // 校验字段合法性（必须同时满足以下条件）：
                    // a、parts[0]等于缓存中的课程编号
                    // b、parts[1]等于"我的讲堂"
                    // c、parts[3]等于"活"
                    // d、parts[2]、parts[4]和parts[5]不为空
                    if (
                        parts.Length >= 6
                        && parts[0].Trim() == cos
                        && parts[1].Trim() == GlobalResource.GetString("我的讲堂")
                        && parts[3].Trim() == GlobalResource.GetString("活")
                        )
                    {
                        // 获取有效字段（去除首尾空格）
                        string courseName = parts[2].Trim();
                        // Field 2 becomes the course name, field 4 the year and field 5 the
                        // category. Fields past the sixth are ignored.
                        string year = parts[4].Trim();
                        string category = parts[5].Trim();
                        if (!string.IsNullOrWhiteSpace(courseName)
                        && !string.IsNullOrWhiteSpace(year)
                        && !string.IsNullOrWhiteSpace(category))
                        {
                            //如果存在多个课程编号，courseItem需要拼接“-COS”加课程编号，以区分不同的课程。
                            string courseItem = "";
                            // Example: course 'Physics' cached under number 456 becomes
                            // 'Physics-COS456' when the cache holds two or more course numbers.
                            // The same string is the key in _fileRelations_P2, so the combo text
                            // can be looked up directly.
                            if (cosNums.Count > 1)
                            {
                                courseItem = courseName + "-COS" + cos;
                                courseItems.Add(courseItem);//加入ComboBox1需要显示的值集合
                            }
                            else 
                            {
                                courseItem = courseName;
                                courseItems.Add(courseItem);//加入ComboBox1需要显示的值集合
                            }
                            // Years and categories are gathered across all courses here. The
                            // linkage step then narrows them to a single course.
                            yearItems.Add(year);//加入ComboBox3需要显示的值集合
                            categoryItems.Add(category);//加入ComboBox2需要显示的值集合

                            // 建立关系映射：
                            // courseItem - year - category
                            if (!_fileRelations_P2.ContainsKey(courseItem))
                            {
                                // The inner dictionary and set are created the first time a course
                                // or year is seen, so a repeated file name only re-adds an
                                // existing category.
                                _fileRelations_P2[courseItem] = new Dictionary<string, HashSet<string>>();
                            }
                            if (!_fileRelations_P2[courseItem].ContainsKey(year))
                            {
                                _fileRelations_P2[courseItem][year] = new HashSet<string>();
                            }
                            _fileRelations_P2[courseItem][year].Add(category);
                        }
                    }
                }
            }

            // 4. 填充动态ComboBox的可选项
            FillComboBox_P2(comboBox1, courseItems, true); // 第一个静态控件绑定课程的选项
            // All three fills select index 0 at once. The linkage step refills comboBox3 and
            // comboBox2 right after. These unfiltered lists stay only when that step returns
            // early, because comboBox1 is empty or its first item is blank.
            FillComboBox_P2(comboBox3, yearItems, true); // 第二个静态控件绑定年份的选项
            FillComboBox_P2(comboBox2, categoryItems, true);   // 最后一个静态控件绑定分区的选项

            // 触发初始联动（比如课程选第一个选项，自动更新年份和分区的选项）
            TriggerInitialLinkage_P2();
        }

        /// <summary>
        /// Simulates picking the first comboBox1 entry. It narrows comboBox3 to the years of
        /// that entry, then narrows comboBox2 to the values under the first of those.
        /// </summary>
        private void TriggerInitialLinkage_P2()
        {
            // 取第一个静态控件的第一个选项，触发联动
            if (comboBox1?.Items.Count == 0) return;

            // Items[0] is the first item in the set's enumeration order, not a sorted first. It
            // equals a _fileRelations_P2 key because both come from the same courseItem string.
            string selectedCourse = comboBox1.Items[0].ToString();
            if (string.IsNullOrWhiteSpace(selectedCourse)) return;

            // 取课程对应的年份选项
            if (_fileRelations_P2.ContainsKey(selectedCourse))
            {
                // The year keys are copied into a HashSet because that is the type FillComboBox_P2
                // takes.
                HashSet<string> yearOptions = new HashSet<string>(_fileRelations_P2[selectedCourse].Keys);
                FillComboBox_P2(comboBox3, yearOptions, true);
                if (comboBox3?.Items.Count > 0)
                {
                    // 选中第一个选项，继续联动分区
                    string selectedYear = comboBox3.Items[0].ToString();
                    // The category fill uses the deferred selection (isInitialFill false), so
                    // comboBox2 picks its first item only after the current message is handled.
                    UpdateCategoryOptions_P2(selectedCourse, selectedYear);
                }
                else
                {
                    // 若课程无对应的年份选项，清空分区选项
                    FillComboBox_P2(comboBox2, new HashSet<string>(), true);
                }
            }
            else
            {
                // 若课程无对应关系，清空下级静态控件选项
                FillComboBox_P2(comboBox3, new HashSet<string>(), true);
                FillComboBox_P2(comboBox2, new HashSet<string>(), true);
            }
        }

        /// <summary>
        /// The course is a comboBox1 key of _fileRelations_P2 and the year a key under it. An
        /// unknown pair empties comboBox2.
        /// </summary>
        private void UpdateCategoryOptions_P2(string course, string year)
        {
            // 校验年份是否存在于映射中
            if (_fileRelations_P2.ContainsKey(course) && _fileRelations_P2[course].ContainsKey(year))
            {
                // The set stored in the map is passed as is. FillComboBox_P2 only reads from it,
                // so the relation stays unchanged.
                HashSet<string> categoryOptions = _fileRelations_P2[course][year];
                FillComboBox_P2(comboBox2, categoryOptions, false);
            }
            else
            {
                // 无对应年份时，清空分区选项
                FillComboBox_P2(comboBox2, new HashSet<string>(), false);
            }
        }

        /// <summary>
        /// Puts the combo's own items back through FillComboBox_P2, which drops duplicates and
        /// selects the first item after the current message. Cast&lt;string&gt; throws if any item
        /// is not a string.
        /// </summary>
        private void ResetComboBox_P2(ComboBox comboBox)
        {
            if (comboBox == null)
            {
                return;
            }
            HashSet<string> resetItems = new HashSet<string>(comboBox.Items.Cast<string>());
            FillComboBox_P2(comboBox, resetItems, false);
        }

        /// <summary>
        /// Replaces a combo's items with the set's contents in the set's enumeration order, with no
        /// sorting, then selects the first item if there is one. An initial fill selects at once;
        /// any other fill posts the selection through BeginInvoke, so it runs after the current
        /// event handler returns. Exceptions from setting the index are swallowed. A null combo or
        /// set changes nothing.
        /// </summary>
        private void FillComboBox_P2(ComboBox comboBox, HashSet<string> items, bool isInitialFill)
        {
            if (comboBox == null || items == null)
            {
                return;
            }
            // 清空原有选项
            comboBox.Items.Clear();
            // 加载新选项（直接转成数组，适配ComboBox.Items.AddRange的参数要求）
            comboBox.Items.AddRange(items.ToArray());

            // BeginInvoke needs a control whose handle still exists, so both branches check
            // IsDisposed before touching the selection.
            if (isInitialFill && !comboBox.IsDisposed && comboBox.Items.Count > 0)
            {
                try
                {
                    comboBox.SelectedIndex = 0;
                }
                catch { }
            }
            else if (!isInitialFill && !comboBox.IsDisposed && comboBox.Items.Count > 0)
            {
                comboBox.BeginInvoke(new System.Action(() => {
                    try { comboBox.SelectedIndex = 0; } catch { }
                }));
            }
        }

        /// <summary>
        /// Shows the resource tree for the current course, mode, year and category. The choice is
        /// turned into a cache file name in TreeCache. If that file exists, the tree is loaded from
        /// it and its resources are coloured by download state. Otherwise the server is asked
        /// through getCurriculum or getActivity, and the result is saved under that name. Any
        /// exception ends in a message box.
        /// </summary>
        private void btnRefreshTreeView_Click(object sender, EventArgs e)
        {
            try
            {
                // The refresh is refused while lblProgress contains either download-progress text.
                if (
                    this.lblProgress.Text.IndexOf(GlobalResource.GetString("下载进度")) != -1
                    || this.lblProgress.Text.IndexOf(GlobalResource.GetString("正在下载...")) != -1
                    )
                {
                    MessageBox.Show(GlobalResource.GetString("请等待文件下载完成后再操作！"), GlobalResource.GetString("提示"));
                    return;
                }
                // A result other than -1 means comboBox1 holds a course number. That number then
                // leads the file name in place of COSNUM, and RemoveCosSuffix's result stands for
                // the course. Example: COSNUM 123, course 'Physics', course mode, year '2023' and
                // no category give '123-我的讲堂-Physics-课-2023-无分区.tree'.
                int tempNum = ExtractCosNumber(comboBox1.Text);
                bool isExtractCosNumberSuccess = !tempNum.Equals(-1);
                string tempCourseName = isExtractCosNumberSuccess ?
                    RemoveCosSuffix(comboBox1.Text) : comboBox1.Text;
                string cacheFileName = "";
                cacheFileName += !isExtractCosNumberSuccess ? COSNUM.ToString() : tempNum.ToString();
                cacheFileName += "-";
                cacheFileName += GlobalResource.GetString("我的讲堂");
                cacheFileName += "-";
                cacheFileName += tempCourseName;
                cacheFileName += "-";
                // btnCourse in LightBlue means course mode and writes '课'. Any other colour means
                // activity mode and writes '活'. The same colour test sets CA further down.
                cacheFileName += btnCourse.BackColor == Color.LightBlue ? GlobalResource.GetString("课") : GlobalResource.GetString("活");
                // When comboBox3 is empty, the year field and its hyphen are left out entirely.
                if (!comboBox3.Text.Equals(""))
                {
                    cacheFileName += "-";
                    cacheFileName += comboBox3.Text;
                }
                cacheFileName += "-";
                // An empty category is written as the '无分区' text, so the name always ends with a
                // category field.
                cacheFileName += (comboBox2.Text.Equals("") ? GlobalResource.GetString("无分区") : comboBox2.Text);
                cacheFileName += ".tree";

                // 确保树缓存文件夹存在
                if (!Directory.Exists("TreeCache"))
                {
                    Directory.CreateDirectory("TreeCache");
                }

                // 构建 .tree 文件路径
                string treeFilePath = Path.Combine("TreeCache", cacheFileName);

                // A cache hit rebuilds the tree from the file with no server call. Only the leaf
                // colours are worked out here, against the files present now.
                if (File.Exists(treeFilePath))
                {
                    // 从 .tree 文件加载节点
                    TreeSerializationHelper.LoadTreeFromFile(treeView2, treeFilePath);
                    btnRefreshTreeView.BackColor = Color.Gainsboro;

                    // Leaves are coloured at the first and second levels below the roots. Dated
                    // trees from getCurriculum put resources two levels down (month, round,
                    // resource), while dateless ones put them one level down (round, resource).
                    foreach (TreeNode node in treeView2.Nodes)
                    {

                        foreach (TreeNode subNode in node.Nodes)
                        {
                            string menuItemTitle = "";
                            // A child counts as a resource when it has a Tag and no children. A
                            // round node with children goes to the next branch, and one tagged
                            // 'category' without children yields null from the cast and is left
                            // alone.
                            if (subNode.Tag != null && subNode.Nodes.Count == 0)
                            {

                                menuItemTitle = "";
                                CoursewareNodeData nodeData = subNode.Tag as CoursewareNodeData;
                                if (nodeData != null)
                                {
                                    // The lookup key depends on the type: the first '|' entry of a
                                    // picture list, the first http or https URL in a chapter
                                    // image's FileName (empty when none is found), or otherwise
                                    // FileName itself. For 'a.jpg|b.jpg' the key is 'a.jpg'.
                                    if (nodeData.Type == "piclist")
                                    {
                                        menuItemTitle = nodeData.PicListFiles.Split('|')[0];
                                    }
                                    else if (nodeData.Type == "ChapterImg")
                                    {
                                        string pattern = @"(http[s]?://[^\s\""]+)";
                                        Match match = Regex.Match(nodeData.FileName, pattern);
                                        if (match.Success)
                                        {
                                            menuItemTitle = match.Value;
                                        }
                                    }
                                    else
                                    {
                                        menuItemTitle = nodeData.FileName;
                                    }
                                    // A resource counts as downloaded when a file named after the
                                    // MD5 of its key exists in MyNormeroCourseFolder, either plain
                                    // (".tmp") or encrypted ("_encrypt.tmp").
                                    string md5 = ToolFunctions.CalculateMD5(menuItemTitle);
                                    string filePath = Path.Combine(MyNormeroCourseFolder, md5 + ".tmp");
                                    string encFilePath = Path.Combine(MyNormeroCourseFolder, md5 + "_encrypt.tmp");
                                    if (File.Exists(filePath) || File.Exists(encFilePath))
                                    {
                                        subNode.ForeColor = Color.Black;
                                    }
                                    else
                                    {
                                        subNode.ForeColor = Color.LightGray;
                                    }
                                }

                            }
                            else if (subNode.Nodes.Count > 0)
                            {
                                // Only the children of this first-level node are scanned; nodes
                                // any deeper are never reached.
                                foreach (TreeNode subSubNode in subNode.Nodes)
                                {
                                    // The first grandchild that has no Tag, or has children of its
                                    // own, ends this scan through the break below. Later siblings
                                    // keep their current colour.
                                    if (subSubNode.Tag != null && subSubNode.Nodes.Count == 0)
                                    {

                                        menuItemTitle = "";
                                        CoursewareNodeData nodeData = subSubNode.Tag as CoursewareNodeData;
                                        if (nodeData != null)
                                        {
                                            if (nodeData.Type == "piclist")
                                            {
                                                menuItemTitle = nodeData.PicListFiles.Split('|')[0];
                                            }
                                            else if (nodeData.Type == "ChapterImg")
                                            {
                                                string pattern = @"(http[s]?://[^\s\""]+)";
                                                Match match = Regex.Match(nodeData.FileName, pattern);
                                                if (match.Success)
                                                {
                                                    menuItemTitle = match.Value;
                                                }
                                            }
                                            else
                                            {
                                                menuItemTitle = nodeData.FileName;
                                            }
                                            string md5 = ToolFunctions.CalculateMD5(menuItemTitle);
                                            string filePath = Path.Combine(MyNormeroCourseFolder, md5 + ".tmp");
                                            string encFilePath = Path.Combine(MyNormeroCourseFolder, md5 + "_encrypt.tmp");
                                            if (File.Exists(filePath) || File.Exists(encFilePath))
                                            {
                                                subSubNode.ForeColor = Color.Black;
                                            }
                                            else
                                            {
                                                subSubNode.ForeColor = Color.LightGray;
                                            }
                                        }

                                    }
                                    else { break; }
                                }
                            }
                        }

                    }

                    UpdateNormeroFolderColors(treeView2.Nodes);

                }
                else
                {
                    //非在线学习 + 课程表
                    CA = btnCourse.BackColor == Color.LightBlue ? "0" : "1";
                    // CA is shared with getNormeroList, which reads it. This assignment keeps it
                    // in step with btnCourse's colour.
                    if (CA == "0")
                    {
                        getCurriculum();
                    }
                    else if (CA == "1")//在线学习 + 讲堂列表
                    {
                        getActivity();
                    }
                    // This still runs after getCurriculum has handled a request error and cleared
                    // the tree, so a failed fetch also ends the orange state.
                    btnRefreshTreeView.BackColor = Color.Gainsboro;
                    // Whatever getCurriculum or getActivity left in treeView2 is saved, including
                    // a "没有课程" placeholder. Their error paths clear the tree, and an empty tree
                    // is not saved, so the next refresh asks the server again.
                    if (!File.Exists(treeFilePath) && treeView2.Nodes.Count > 0) TreeSerializationHelper.SaveTreeToFile(treeView2, treeFilePath);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// A right click on the refresh button opens buttonContextMenu at the pointer. This works
        /// only online, and not while lblProgress shows a download.
        /// </summary>
        private void btnRefreshTreeView_MouseDown(object sender, MouseEventArgs e)
        {
            if (IsOffline == true)
            {
                return;
            }
            if (e.Button == MouseButtons.Right)
            {
                if (
                    this.lblProgress.Text.IndexOf(GlobalResource.GetString("下载进度")) != -1
                    || this.lblProgress.Text.IndexOf(GlobalResource.GetString("正在下载...")) != -1
                    )
                {
                    MessageBox.Show(GlobalResource.GetString("请等待文件下载完成后再操作！"), GlobalResource.GetString("提示"));
                    return;
                }

                buttonContextMenu.Show(btnRefreshTreeView, e.Location);
            }
        }

        /// <summary>
        /// Deletes the cache file for the current choice, so a refresh with the same name finds no
        /// file and fetches again. The name uses COSNUM and comboBox1.Text as they stand, and
        /// always writes the comboBox3 field, even when it is empty. A missing file does nothing
        /// and shows no message. Failures only reach the console.
        /// </summary>
        private void ItemClearCache_Click(object sender, EventArgs e)
        {
            string cacheFileName = "";
            cacheFileName += COSNUM.ToString();
            cacheFileName += "-";
            cacheFileName += GlobalResource.GetString("我的讲堂");
            cacheFileName += "-";
            cacheFileName += comboBox1.Text;
            cacheFileName += "-";
            cacheFileName += btnCourse.BackColor == Color.LightBlue ? GlobalResource.GetString("课") : GlobalResource.GetString("活");
            cacheFileName += "-";
            cacheFileName += comboBox3.Text;
            cacheFileName += "-";
            cacheFileName += (comboBox2.Text.Equals("") ? GlobalResource.GetString("无分区") : comboBox2.Text);
            cacheFileName += ".tree";

            string filePath = Path.Combine("TreeCache", cacheFileName);
            try
            {
                if (File.Exists(filePath))
                {
                    // 删除文件
                    File.Delete(filePath);

                    MessageBox.Show(GlobalResource.GetString("缓存文件已清空，点击刷新按钮可获得最新数据！"), GlobalResource.GetString("提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);

                    // The tree is emptied and the button turned orange, the same not-loaded state
                    // that getNormeroList leaves.
                    treeView2.Nodes.Clear();
                    btnRefreshTreeView.BackColor = Color.DarkOrange;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
        }
        private void ItemCancel_Click(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Builds treeView2 from the server for the selected course and category. With a year
        /// chosen in comboBox3, it asks for calendar entries month by month and groups them under
        /// 'YYYY-MM' roots. With the '日期不挂钩' choice, it asks once without dates and puts the
        /// entries at the root. Each calendar entry then costs one more request for its files,
        /// which become leaves tagged with CoursewareNodeData. The requests run one after another
        /// while the popup is shown.
        /// </summary>
        private void getCurriculum()
        {
            LoadingProgress loadingProgress = new LoadingProgress(GlobalResource.GetString("正在刷新列表，请稍候..."));
            loadingProgress.StartPosition = FormStartPosition.Manual;
            loadingProgress.Location = new Point(this.webBrowser1.Left + (webBrowser1.Width - loadingProgress.Width) / 2, this.webBrowser1.Top + (webBrowser1.Height - loadingProgress.Height) / 2);
            loadingProgress.TopMost = true;
            loadingProgress.ShowInTaskbar = false;
            loadingProgress.Show();
            loadingProgress.Refresh();

            // The tree is cleared before any request, so neither a failure nor a new result is
            // mixed with the previous tree.
            treeView2.Nodes.Clear(); // 清除现有展示的讲堂资料
            treeView2.ShowNodeToolTips = true;

            string courseID = comboBox1.SelectedValue.ToString();
            if (comboBox2.DataSource != null)
            {
                string typeID = comboBox2.SelectedValue.ToString();
                string dateFrom = "";
                string dateTo = "";
                string year = "";
                bool isEmptyCalendar = true;
                // Every request below sits inside this try. A failed request, unparsable JSON or a
                // non-numeric year all land in the catch.
                try
                {
                    if (comboBox3.Text != GlobalResource.GetString("日期不挂钩"))
                    {
                        year = comboBox3.Text;
                        // Twelve monthly windows run from the first to the last day of each month.
                        // Example: year 2024 and month 2 give 2024-02-01 to 2024-02-29, because
                        // AddMonths(1).AddDays(-1) lands on the month's last day, leap years
                        // included.
                        for (int month = 1; month <= 12; month++)
                        {

                            DateTime first = new DateTime(Convert.ToInt32(year), month, 1);
                            DateTime last = first.AddMonths(1).AddDays(-1.0);
                            dateFrom = first.ToString("yyyy-MM-dd");
                            dateTo = last.ToString("yyyy-MM-dd");
                            // There is one calendar request per month plus one file request per
                            // calendar entry. A year with 4 entries in every month costs 12 + 48
                            // requests.
                            JObject resultList = JObject.Parse(ToolFunctions.CreateGetHttpResponse("http://203.0.113.10/NormeRoRoom/CosClass.aspx?method=getCalendarByCourseID"
                                                                                                   + "&courseID=" + courseID + "&dateFrom=" + dateFrom + "&dateTo=" + dateTo
                                                                                                   + "&courseMode=" + "2" + "&reviewStatus=" + "1" + "&type=" + "" + "&typeID=" + typeID));
                            if (resultList["data"].Count() > 0)//解析服务器返回数据 已调用成功
                            {
                                // A single month with entries is enough to drop the '没有课程'
                                // placeholder.
                                isEmptyCalendar = false;
                                //创建时间根节点
                                string dateNodeName = year + string.Format("-{0:D2}", month);
                                // Roots use two-digit months, such as '2024-03', the form the
                                // final expand check looks for.
                                TreeNode dateNode = new TreeNode(dateNodeName);
                                // Date and round nodes carry the string 'category' as Tag, while
                                // resources carry CoursewareNodeData. Code that casts Tag with
                                // 'as' gets null for these nodes.
                                dateNode.Tag = "category";
                                dateNode.ImageIndex = CommonConst.ICON_COMPUTER;
                                dateNode.SelectedImageIndex = CommonConst.ICON_COMPUTER;
                                dateNode.ToolTipText = dateNodeName;
                                treeView2.Nodes.Add(dateNode);
                                for (int j = 0; j < resultList["data"].Count(); j++)
                                {
                                    JObject tcData = JObject.Parse(resultList["data"][j].ToString());
                                    string calendarName = tcData["CalendarName"].ToString();
                                    string calendarId = tcData["ID"].ToString();
                                    // 以下为课程中的轮次创建树节点
                                    TreeNode resourceNode = new TreeNode(calendarName);
                                    resourceNode.Tag = "category";
                                    resourceNode.ImageIndex = CommonConst.ICON_FOLDER;
                                    resourceNode.SelectedImageIndex = CommonConst.ICON_FOLDER;
                                    resourceNode.ToolTipText = calendarName;
                                    dateNode.Nodes.Add(resourceNode);
                                    TreeNode subResourceNode = null;
                                    // 获取课程中具体资源列表
                                    JObject result = JObject.Parse(ToolFunctions.CreateGetHttpResponse("http://203.0.113.10/NormeRoRoom/CosClass.aspx?method=getCourseFiles&courseID="
                                                                                                       + courseID + "&calendarID=" + calendarId));
                                    for (int i = 0; i < result["data"].Count(); i++)
                                    {
                                        JObject tData = JObject.Parse(result["data"][i].ToString());
                                        string fileName = tData["FileName"].ToString();
                                        string strPath = tData["Path"].ToString();
                                        string calenType = tData["Type"].ToString();

                                        subResourceNode = new TreeNode(fileName);         // 具体资源
                                        CoursewareNodeData nodeData = new CoursewareNodeData
                                        {
                                            FileName = strPath,
                                            Type = calenType,
                                            PicListFiles = ""
                                        };
                                        subResourceNode.Tag = nodeData;

                                        // For plain chapter files the icon comes from the text
                                        // after the last '.', so 'notes.pdf' gives 'pdf'. A path
                                        // with no dot passes the whole path. Other resources are
                                        // looked up by their type name.
                                        if (calenType == "ChapterFile")//需要对文件后缀进行处理
                                        {
                                            string[] rps = strPath.Split('.');
                                            string suffix = rps[rps.Length - 1];
                                            subResourceNode.ImageIndex = getIconIndexByFileType(suffix);
                                            subResourceNode.SelectedImageIndex = getIconIndexByFileType(suffix);
                                        }
                                        else
                                        {
                                            subResourceNode.ImageIndex = getIconIndexByFileType(calenType);
                                            subResourceNode.SelectedImageIndex = getIconIndexByFileType(calenType);
                                        }
                                        // Text and link resources are never greyed. For the others
                                        // the key is chosen as in the refresh handler, but by icon
                                        // rather than by type. Nodes keep the default colour and
                                        // are greyed only when neither downloaded file exists.
                                        if (subResourceNode.ImageIndex != CommonConst.ICON_TXT && subResourceNode.ImageIndex != CommonConst.ICON_URL)//对目标Normero文档进行颜色上的区分
                                        {
                                            string menuItemTitle = strPath;
                                            if (subResourceNode.ImageIndex == CommonConst.ICON_PICLIST)
                                            {
                                                menuItemTitle = nodeData.PicListFiles.Split('|')[0];
                                            }
                                            else if (subResourceNode.ImageIndex == CommonConst.ICON_PIC)
                                            {
                                                string pattern = @"(http[s]?://[^\s\""]+)";
                                                Match match = Regex.Match(strPath, pattern);
                                                if (match.Success)
                                                {
                                                    menuItemTitle = match.Value;
                                                }
                                            }
                                            string md5 = ToolFunctions.CalculateMD5(menuItemTitle);
                                            string filePath = Path.Combine(MyNormeroCourseFolder, md5 + ".tmp");
                                            string encFilePath = Path.Combine(MyNormeroCourseFolder, md5 + "_encrypt.tmp");
                                            if (!File.Exists(filePath) && !File.Exists(encFilePath))
                                            {
                                                subResourceNode.ForeColor = Color.LightGray;
                                            }
                                        }

                                        resourceNode.Nodes.Add(subResourceNode);
                                    }
                                }
                            }
                        }
                        // The placeholder is added only when all twelve months came back empty, so
                        // the tree always has a root for the expand check.
                        if (isEmptyCalendar)
                        {
                            TreeNode noCourseNode = new TreeNode(GlobalResource.GetString("没有课程"));
                            noCourseNode.ImageIndex = CommonConst.ICON_EXCLAMATION;
                            noCourseNode.SelectedImageIndex = CommonConst.ICON_EXCLAMATION;
                            treeView2.Nodes.Add(noCourseNode); // 加入展示
                        }
                    }
                    else
                    {


                        // The dateless request leaves both dates empty and adds fromWF=1. Its
                        // round nodes become roots and carry no Tag.
                        dateFrom = "";
                        dateTo = "";

                        //调阅日期不挂钩课程表内容，根据课程内容直接获取资料列表框架
                        JObject resultList = JObject.Parse(ToolFunctions.CreateGetHttpResponse("http://203.0.113.10/NormeRoRoom/CosClass.aspx?method=getCalendarByCourseID"
                                                                                                   + "&courseID=" + courseID + "&dateFrom=" + dateFrom + "&dateTo=" + dateTo
                                                                                                   + "&courseMode=" + "2" + "&reviewStatus=" + "1" + "&type=" + "" + "&typeID=" + typeID + "&fromWF=1"));
                        if (resultList["data"].Count() > 0)//解析服务器返回数据 已调用成功
                        {
                            for (int j = 0; j < resultList["data"].Count(); j++)
                            {
                                JObject tcData = JObject.Parse(resultList["data"][j].ToString());
                                string calendarName = tcData["CalendarName"].ToString();
                                string calendarId = tcData["ID"].ToString();
                                // 以下为课程中的轮次创建树节点
                                TreeNode resourceNode = new TreeNode(calendarName);
                                resourceNode.ImageIndex = CommonConst.ICON_FOLDER;
                                resourceNode.SelectedImageIndex = CommonConst.ICON_FOLDER;
                                resourceNode.ToolTipText = calendarName;
                                treeView2.Nodes.Add(resourceNode);
                                TreeNode subResourceNode = null;
                                // 获取课程中具体资源列表
                                JObject result = JObject.Parse(ToolFunctions.CreateGetHttpResponse("http://203.0.113.10/NormeRoRoom/CosClass.aspx?method=getCourseFiles&courseID="
                                                                                                   + courseID + "&calendarID=" + calendarId));
                                for (int i = 0; i < result["data"].Count(); i++)
                                {
                                    JObject tData = JObject.Parse(result["data"][i].ToString());
                                    string fileName = tData["FileName"].ToString();
                                    string strPath = tData["Path"].ToString();
                                    string calenType = tData["Type"].ToString();

                                    subResourceNode = new TreeNode(fileName);         // 具体资源
                                    CoursewareNodeData nodeData = new CoursewareNodeData
                                    {
                                        FileName = strPath,
                                        Type = calenType,
                                        PicListFiles = ""
                                    };
                                    subResourceNode.Tag = nodeData;

                                    //如果是图片列表的情况，需要判断是否为JSON
                                    if (ToolFunctions.IsValidJson(strPath))
                                    {
                                        // 将 JSON 字符串反序列化为 FilePath 对象列表
                                        List<FilePath> filePaths = JsonConvert.DeserializeObject<List<FilePath>>(nodeData.FileName);
                                        // With more than one entry, the node is rebuilt as a
                                        // 'piclist' whose PicListFiles joins the paths with '|'
                                        // and whose FileName is empty. For example, 'a.jpg' and
                                        // 'b.jpg' give 'a.jpg|b.jpg'. A one-entry list leaves the
                                        // node as it was read.
                                        string[] paths = new string[filePaths.Count()];
                                        if (filePaths.Count() > 1)
                                        {
                                            for (int k = 0; k < filePaths.Count(); k++)
                                            {
                                                paths[k] = filePaths[k].Path;
                                            }
                                            strPath = ""; //强制设置为空
                                            calenType = "piclist";
                                            string combinedValues = string.Join("|", paths);
                                            nodeData = new CoursewareNodeData
                                            {
                                                FileName = strPath,
                                                Type = calenType,
                                                PicListFiles = combinedValues
                                            };
                                            subResourceNode.Tag = nodeData;
                                        }
                                    }

                                    // For a rebuilt picture list, strPath and calenType were
                                    // replaced above. The icon lookup therefore sees 'piclist',
                                    // and the key step below reads the joined list.
                                    if (calenType == "ChapterFile")//需要对文件后缀进行处理
                                    {
                                        string[] rps = strPath.Split('.');
                                        string suffix = rps[rps.Length - 1];
                                        subResourceNode.ImageIndex = getIconIndexByFileType(suffix);
                                        subResourceNode.SelectedImageIndex = getIconIndexByFileType(suffix);
                                    }
                                    else
                                    {
                                        subResourceNode.ImageIndex = getIconIndexByFileType(calenType);
                                        subResourceNode.SelectedImageIndex = getIconIndexByFileType(calenType);
                                    }
                                    if (subResourceNode.ImageIndex != CommonConst.ICON_TXT && subResourceNode.ImageIndex != CommonConst.ICON_URL)//对目标Normero文档进行颜色上的区分
                                    {
                                        string menuItemTitle = strPath;
                                        if (subResourceNode.ImageIndex == CommonConst.ICON_PICLIST)
                                        {
                                            menuItemTitle = nodeData.PicListFiles.Split('|')[0];
                                        }
                                        else if (subResourceNode.ImageIndex == CommonConst.ICON_PIC)
                                        {
                                            string pattern = @"(http[s]?://[^\s\""]+)";
                                            Match match = Regex.Match(strPath, pattern);
                                            if (match.Success)
                                            {
                                                menuItemTitle = match.Value;
                                            }
                                        }
                                        string md5 = ToolFunctions.CalculateMD5(menuItemTitle);
                                        string filePath = Path.Combine(MyNormeroCourseFolder, md5 + ".tmp");
                                        string encFilePath = Path.Combine(MyNormeroCourseFolder, md5 + "_encrypt.tmp");
                                        if (!File.Exists(filePath) && !File.Exists(encFilePath))
                                        {
                                            subResourceNode.ForeColor = Color.LightGray;
                                        }
                                    }

                                    resourceNode.Nodes.Add(subResourceNode);
                                }
                            }
                        }
                        else
                        {
                            TreeNode noCourseNode = new TreeNode(GlobalResource.GetString("没有课程"));
                            noCourseNode.ImageIndex = CommonConst.ICON_EXCLAMATION;
                            noCourseNode.SelectedImageIndex = CommonConst.ICON_EXCLAMATION;
                            treeView2.Nodes.Add(noCourseNode); // 加入展示
                        }
                    }


                }
                catch (Exception ex)
                {
                    // On any failure, the tree is cleared and the method returns before the expand
                    // step. The caller saves no empty tree.
                    MessageBox.Show(ex.Message);
                    loadingProgress.Close();
                    treeView2.Nodes.Clear();
                    return;
                }

            }
            else
            {
                // Without a category data source there is no typeID to send. Only the placeholder
                // is shown, and no request is made.
                TreeNode noCourseNode = new TreeNode(GlobalResource.GetString("没有课程"));
                noCourseNode.ImageIndex = CommonConst.ICON_EXCLAMATION;
                noCourseNode.SelectedImageIndex = CommonConst.ICON_EXCLAMATION;
                treeView2.Nodes.Add(noCourseNode); // 加入展示
            }
            // The popup is closed here on success; on failure the catch above has already closed
            // it and returned.
            loadingProgress.Close();

            //当父节点日期是“YYYY-MM”格式时，展开到子节点
            if (IsValidYearMonth(treeView2.Nodes[0].Text))
            {
                // Only dated trees have 'YYYY-MM' roots, so only they are expanded to the second
                // level. Every path that reaches this point has added at least one root, either
                // entries or the placeholder, so the first root always exists.
                ExpandToSecondLevel();
            }

            UpdateNormeroFolderColors(treeView2.Nodes);
        }
    }
}
