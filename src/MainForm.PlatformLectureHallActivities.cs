/*
 * Builds the activity tree of the main form from three lists. comboBox1_P3 picks a course,
 * comboBox3_P3 picks a year or a first entry that turns off date filtering, and comboBox2_P3 picks
 * a category loaded by getCategory_P3. getActivity_P3 turns those selections into treeView2_P3.
 * Online, the SelectedIndexChanged handlers reload the categories and clear the tree; offline, the
 * SelectionChangeCommitted handlers fill the lists from _fileRelations_P3 instead. All HTTP calls
 * run synchronously on the UI thread, and file nodes with no local cached copy are greyed.
 * Categories must be loaded before getActivity_P3 runs, because a null comboBox2_P3 data source
 * yields only a no-activity node.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CoursePlayer
{
    public partial class MainForm : Form
    {
        // --- FILE AND MEDIA OPERATIONS ---

        private void getActivity_P3()
        {
            // Rebuilds treeView2_P3 from the selected course, category and year. The progress form
            // comes first because every request below blocks the UI thread, and Refresh makes it
            // paint before the first blocking call.
            LoadingProgress loadingProgressForm = new LoadingProgress(GlobalResource.GetString("正在刷新列表，请稍候..."));
            loadingProgressForm.StartPosition = FormStartPosition.Manual;
            // Centres the progress form on webBrowser1. For Left 100, Width 800 and a form 300
            // wide, x is 100 + (800 - 300) / 2 = 350.
            loadingProgressForm.Location = new Point(webBrowser1.Left + (webBrowser1.Width - loadingProgressForm.Width) / 2, webBrowser1.Top + (webBrowser1.Height - loadingProgressForm.Height) / 2);
            loadingProgressForm.TopMost = true;
            loadingProgressForm.ShowInTaskbar = false;
            loadingProgressForm.Show();
            loadingProgressForm.Refresh();

            // The old tree is cleared before any request, so a failure below leaves it empty
            // rather than stale.
            treeView2_P3.Nodes.Clear();
            treeView2_P3.ShowNodeToolTips = true;
            try
            {
                // A null SelectedValue throws here and lands in the catch, which shows the error
                // box.
                string courseID = comboBox1_P3.SelectedValue.ToString();
                string courseName = comboBox1_P3.Text;

                // A null data source means getCategory_P3 found no categories, so the final else
                // adds the no-activity node without sending any request.
                if (comboBox2_P3.DataSource != null)
                {
                    string typeID = comboBox2_P3.SelectedValue.ToString();
                    string dateFrom = "";
                    string dateTo = "";
                    string year = "";
                    bool noActivityFound = true;

                    // Any entry other than the date-free first one is parsed as a year. Each of
                    // its twelve months is queried separately, and only months that return data
                    // get a node.
                    if (comboBox3_P3.Text != GlobalResource.GetString("日期不挂钩"))
                    {
                        year = comboBox3_P3.Text;
                        for (int i = 1; i <= 12; i++)
                        {
                            DateTime firstDayOfMonth = new DateTime(Convert.ToInt32(year), i, 1);
                            // The last day is the first of the next month minus one day, so
                            // February of a leap year ends on the 29th and December ends on the
                            // 31st without special cases.
                            DateTime lastDayOfMonth = firstDayOfMonth.AddMonths(1).AddDays(-1);
                            dateFrom = firstDayOfMonth.ToString("yyyy-MM-dd");
                            dateTo = lastDayOfMonth.ToString("yyyy-MM-dd");

                            JObject jResult = JObject.Parse(ToolFunctions.CreateGetHttpResponse("http://203.0.113.10/NormeRoRoom/CosClass.aspx?method=getCalendarByCourseID&courseID=" + courseID + "&dateFrom=" + dateFrom + "&dateTo=" + dateTo + "&courseMode=2&reviewStatus=1&type=ACTIVITY&typeID=" + typeID));
                            if (jResult["data"].Count() > 0)
                            {
                                noActivityFound = false;
                                // The month text is the year plus a two-digit month, so year Y
                                // with i = 3 gives "Y-03". IsValidYearMonth checks this form on
                                // the first root node at the end.
                                string monthText = year + string.Format("-{0:D2}", i);
                                TreeNode monthNode = new TreeNode(monthText);
                                // Month and activity nodes carry the string Tag "category". File
                                // nodes carry a CoursewareNodeData and observation nodes a
                                // NodeData, so the Tag type tells the node kinds apart.
                                monthNode.Tag = "category";
                                monthNode.ImageIndex = CommonConst.ICON_COMPUTER;
                                monthNode.SelectedImageIndex = CommonConst.ICON_COMPUTER;
                                monthNode.ToolTipText = monthText;
                                treeView2_P3.Nodes.Add(monthNode);

                                for (int j = 0; j < jResult["data"].Count(); j++)
                                {
                                    JObject jChild = JObject.Parse(jResult["data"][j].ToString());
                                    string actName = jChild["CalendarName"].ToString();
                                    string actID = jChild["ID"].ToString();
                                    // A missing TargetSettingNum yields a null token, which
                                    // Convert.ToInt32 turns into 0, so no observation node is
                                    // added for that activity.
                                    int targetSettingNum = Convert.ToInt32(jChild["TargetSettingNum"]);

                                    TreeNode activityNode = new TreeNode(actName);
                                    activityNode.Tag = "category";
                                    activityNode.ImageIndex = CommonConst.ICON_FOLDER;
                                    activityNode.SelectedImageIndex = CommonConst.ICON_FOLDER;
                                    activityNode.ToolTipText = actName;
                                    monthNode.Nodes.Add(activityNode);

                                    string observName = GlobalResource.GetString("ADT观察记录");
                                    TreeNode observationNode = null;
                                    TreeNode fileNode = null;

                                    // A second request per activity fetches its files, and each
                                    // file becomes a child node of the activity node.
                                    JObject jFileList = JObject.Parse(ToolFunctions.CreateGetHttpResponse("http://203.0.113.10/NormeRoRoom/CosClass.aspx?method=getCourseFiles&courseID=" + courseID + "&calendarID=" + actID));
                                    for (int u = 0; u < jFileList["data"].Count(); u++)
                                    {
                                        JObject jItem = JObject.Parse(jFileList["data"][u].ToString());
                                        string fileName = jItem["FileName"].ToString();
                                        string fileLink = jItem["Path"].ToString();
                                        string fileType = jItem["Type"].ToString();

                                        fileNode = new TreeNode(fileName);
                                        CoursewareNodeData coursewareNodeData = new CoursewareNodeData { FileName = fileLink, Type = fileType, PicListFiles = "" };
                                        fileNode.Tag = coursewareNodeData;
                                        // Path may hold a JSON array of FilePath entries. With
                                        // more than one entry, the node becomes a "piclist" whose
                                        // paths are joined with '|' and whose FileName is emptied.
                                        // A single-entry array keeps the raw JSON as FileName
                                        // along with the original type.
                                        if (ToolFunctions.IsValidJson(fileLink))
                                        {
                                            var deserializedArray = JsonConvert.DeserializeObject<List<FilePath>>(coursewareNodeData.FileName);
                                            string[] fileData = new string[deserializedArray.Count];

                                            if (deserializedArray.Count > 1)
                                            {
                                                for (int n = 0; n < deserializedArray.Count; n++)
                                                {
                                                    fileData[n] = deserializedArray[n].Path;
                                                }
                                                fileLink = "";
                                                fileType = "piclist";
                                                string joinedString = string.Join("|", fileData);
                                                coursewareNodeData = new CoursewareNodeData
                                                {
                                                    FileName = fileLink,
                                                    Type = fileType,
                                                    PicListFiles = joinedString
                                                };
                                                fileNode.Tag = coursewareNodeData;
                                            }
                                        }
                                        // ChapterFile icons come from the text after the last dot
                                        // of the link, so "a.b.mp4" gives "mp4" and a link with no
                                        // dot passes the whole link. Other types, including the
                                        // "piclist" set above, are mapped by type name.
                                        if (fileType == "ChapterFile")
                                        {
                                            var extension = fileLink.Split('.')[fileLink.Split('.').Length - 1];
                                            fileNode.ImageIndex = getIconIndexByFileType(extension);
                                            fileNode.SelectedImageIndex = getIconIndexByFileType(extension);
                                        }
                                        else
                                        {
                                            fileNode.ImageIndex = getIconIndexByFileType(fileType);
                                            fileNode.SelectedImageIndex = getIconIndexByFileType(fileType);
                                        }

                                        // Text and URL nodes skip the cache check. For the rest,
                                        // the cache key is the MD5 of a source string: the first
                                        // picture of a picture list, the first http or https URL
                                        // in a picture link (ending at whitespace or a quote), or
                                        // otherwise the link itself.
                                        if (!(fileNode.ImageIndex == CommonConst.ICON_TXT || fileNode.ImageIndex == CommonConst.ICON_URL))
                                        {
                                            string ffileDataName = fileLink;
                                            if (fileNode.ImageIndex == CommonConst.ICON_PICLIST)
                                            {
                                                ffileDataName = coursewareNodeData.PicListFiles.Split('|')[0];
                                            }
                                            else if (fileNode.ImageIndex == CommonConst.ICON_PIC)
                                            {
                                                string urlPattern = @"(http[s]?://[^\s\""]+)";
                                                System.Text.RegularExpressions.Match matchURL = System.Text.RegularExpressions.Regex.Match(fileLink, urlPattern);
                                                if (matchURL.Success)
                                                {
                                                    ffileDataName = matchURL.Value;
                                                }
                                            }
                                            string name = ToolFunctions.CalculateMD5(ffileDataName);
                                            string localTmpPath = Path.Combine(MyNormeroCourseFolder, name + ".tmp");
                                            string localEncryptTmpPath = Path.Combine(MyNormeroCourseFolder, name + "_encrypt.tmp");
                                            // The node is greyed when neither the plain nor the
                                            // _encrypt cache file exists in MyNormeroCourseFolder
                                            // for that key.
                                            if (!File.Exists(localTmpPath) && !File.Exists(localEncryptTmpPath))
                                            {
                                                fileNode.ForeColor = Color.LightGray;
                                            }
                                        }
                                        activityNode.Nodes.Add(fileNode);
                                    }
                                    // The observation node is added only when the activity has a
                                    // positive targetSettingNum, and carries the course, calendar
                                    // and combined name for later use.
                                    if (targetSettingNum > 0)
                                    {
                                        observationNode = new TreeNode(observName);
                                        observationNode.Tag = new NodeData { CourseId = courseID, CalendarId = actID, CourseName = courseName + "-" + actName };
                                        observationNode.ImageIndex = CommonConst.ICON_ADTQRCODE;
                                        observationNode.SelectedImageIndex = CommonConst.ICON_ADTQRCODE;
                                        activityNode.Nodes.Add(observationNode);
                                    }
                                }
                            }
                        }
                        // noActivityFound stays true only when all twelve monthly requests
                        // returned empty data.
                        if (noActivityFound == true)
                        {
                            TreeNode noActivityNode = new TreeNode(GlobalResource.GetString("没有活动"));
                            noActivityNode.ImageIndex = CommonConst.ICON_EXCLAMATION;
                            noActivityNode.SelectedImageIndex = CommonConst.ICON_EXCLAMATION;
                            treeView2_P3.Nodes.Add(noActivityNode);
                        }
                    }
                    else
                    {
                        // Date-free mode sends one request with empty dates and the extra fromWF=1
                        // parameter. It places activity nodes directly at the root, with no month
                        // level and no "category" Tag.
                        dateFrom = "";
                        dateTo = "";
                        JObject jResult = JObject.Parse(ToolFunctions.CreateGetHttpResponse("http://203.0.113.10/NormeRoRoom/CosClass.aspx?method=getCalendarByCourseID&courseID=" + courseID + "&dateFrom=" + dateFrom + "&dateTo=" + dateTo + "&courseMode=2&reviewStatus=1&type=ACTIVITY&typeID=" + typeID + "&fromWF=1"));
                        if (jResult["data"].Count() > 0)
                        {
                            for (int j = 0; j < jResult["data"].Count(); j++)
                            {
                                JObject jChild = JObject.Parse(jResult["data"][j].ToString());
                                string actName = jChild["CalendarName"].ToString();
                                string actID = jChild["ID"].ToString();
                                int targetSettingNum = Convert.ToInt32(jChild["TargetSettingNum"]);

                                TreeNode activityNode = new TreeNode(actName);
                                activityNode.ImageIndex = CommonConst.ICON_FOLDER;
                                activityNode.SelectedImageIndex = CommonConst.ICON_FOLDER;
                                activityNode.ToolTipText = actName;
                                treeView2_P3.Nodes.Add(activityNode);

                                string observName = GlobalResource.GetString("ADT观察记录");
                                TreeNode observationNode = null;
                                TreeNode fileNode = null;

                                JObject jFileList = JObject.Parse(ToolFunctions.CreateGetHttpResponse("http://203.0.113.10/NormeRoRoom/CosClass.aspx?method=getCourseFiles&courseID=" + courseID + "&calendarID=" + actID));
                                for (int u = 0; u < jFileList["data"].Count(); u++)
                                {
                                    JObject jItem = JObject.Parse(jFileList["data"][u].ToString());
                                    string fileName = jItem["FileName"].ToString();
                                    string fileLink = jItem["Path"].ToString();
                                    string fileType = jItem["Type"].ToString();

                                    fileNode = new TreeNode(fileName);
                                    CoursewareNodeData coursewareNodeData = new CoursewareNodeData { FileName = fileLink, Type = fileType, PicListFiles = "" };
                                    fileNode.Tag = coursewareNodeData;

                                    // A Path holding a JSON array of more than one entry becomes a
                                    // picture list, as in the dated branch.
                                    if (ToolFunctions.IsValidJson(fileLink))
                                    {
                                        var deserializedArray = JsonConvert.DeserializeObject<List<FilePath>>(coursewareNodeData.FileName);
                                        if (deserializedArray.Count > 1)
                                        {
                                            fileLink = "";
                                            fileType = "piclist";
                                            coursewareNodeData = new CoursewareNodeData
                                            {
                                                FileName = fileLink,
                                                Type = fileType,
                                                PicListFiles = string.Join("|", deserializedArray.Select(f => f.Path))
                                            };
                                            fileNode.Tag = coursewareNodeData;
                                        }
                                    }
                                    // Icon choice, the cache check and the observation node repeat
                                    // the dated branch. Both copies must change together for nodes
                                    // to look alike in the two modes.
                                    if (fileType == "ChapterFile")
                                    {
                                        var extension = fileLink.Split('.')[fileLink.Split('.').Length - 1];
                                        fileNode.ImageIndex = getIconIndexByFileType(extension);
                                        fileNode.SelectedImageIndex = getIconIndexByFileType(extension);
                                    }
                                    else
                                    {
                                        fileNode.ImageIndex = getIconIndexByFileType(fileType);
                                        fileNode.SelectedImageIndex = getIconIndexByFileType(fileType);
                                    }

                                    if (!(fileNode.ImageIndex == CommonConst.ICON_TXT || fileNode.ImageIndex == CommonConst.ICON_URL))
                                    {
                                        string ffileDataName = fileLink;
                                        if (fileNode.ImageIndex == CommonConst.ICON_PICLIST)
                                        {
                                            ffileDataName = coursewareNodeData.PicListFiles.Split('|')[0];
                                        }
                                        else if (fileNode.ImageIndex == CommonConst.ICON_PIC)
                                        {
                                            string urlPattern = @"(http[s]?://[^\s\""]+)";
                                            System.Text.RegularExpressions.Match matchURL = System.Text.RegularExpressions.Regex.Match(fileLink, urlPattern);
                                            if (matchURL.Success)
                                            {
                                                ffileDataName = matchURL.Value;
                                            }
                                        }
                                        // The same MD5 key and the same two cache file names are
                                        // used as in the dated branch, so both modes find the same
                                        // local copies.
                                        string name = ToolFunctions.CalculateMD5(ffileDataName);
                                        string localTmpPath = Path.Combine(MyNormeroCourseFolder, name + ".tmp");
                                        string localEncryptTmpPath = Path.Combine(MyNormeroCourseFolder, name + "_encrypt.tmp");
                                        if (!File.Exists(localTmpPath) && !File.Exists(localEncryptTmpPath))
                                        {
                                            fileNode.ForeColor = Color.LightGray;
                                        }
                                    }
                                    activityNode.Nodes.Add(fileNode);
                                }
                                if (targetSettingNum > 0)
                                {
                                    observationNode = new TreeNode(observName);
                                    observationNode.Tag = new NodeData { CourseId = courseID, CalendarId = actID, CourseName = courseName + "-" + actName };
                                    observationNode.ImageIndex = CommonConst.ICON_ADTQRCODE;
                                    observationNode.SelectedImageIndex = CommonConst.ICON_ADTQRCODE;
                                    activityNode.Nodes.Add(observationNode);
                                }
                            }
                        }
                        else
                        {
                            TreeNode noActivityNode = new TreeNode(GlobalResource.GetString("没有活动"));
                            noActivityNode.ImageIndex = CommonConst.ICON_EXCLAMATION;
                            noActivityNode.SelectedImageIndex = CommonConst.ICON_EXCLAMATION;
                            treeView2_P3.Nodes.Add(noActivityNode);
                        }
                    }
                }
                else
                {
                    // Reached when comboBox2_P3 has no data source. The tree still gets one root
                    // node, which the Nodes[0] check after the try relies on.
                    TreeNode noActivityNode = new TreeNode(GlobalResource.GetString("没有活动"));
                    noActivityNode.ImageIndex = CommonConst.ICON_EXCLAMATION;
                    noActivityNode.SelectedImageIndex = CommonConst.ICON_EXCLAMATION;
                    treeView2_P3.Nodes.Add(noActivityNode);
                }
            }
            catch (Exception ex)
            {
                // Any failure, whether HTTP, JSON or a null selection, discards the partial tree
                // and closes the progress form before returning, so the expansion step below is
                // skipped.
                Console.WriteLine(ex.Message);
                MessageBox.Show(GlobalResource.GetString("读取课程内容时发生了错误！"));
                loadingProgressForm.Close();
                treeView2_P3.Nodes.Clear();
                return;
            }
            loadingProgressForm.Close();
            // Every path through the try leaves at least one root node, so Nodes[0] exists here.
            // Only a month node in year-month form leads to ExpandToSecondLevel_P3.
            if (IsValidYearMonth(treeView2_P3.Nodes[0].Text))
            {
                ExpandToSecondLevel_P3();
            }
        }

        /// <summary>
        /// Fills comboBox3_P3 with the date-free entry, then years from three before to one after
        /// the current year. For current year N the items are that entry, N-3, N-2, N-1, N and N+1,
        /// with the date-free entry at index 0 as the default.
        /// </summary>
        private void initComboBox3_P3()
        {
            comboBox3_P3.Items.Add(GlobalResource.GetString("日期不挂钩"));
            int year = DateTime.Now.Year;
            for (int i = 3; i >= 1; i--)
            {
                comboBox3_P3.Items.Add(string.Format("{0:D4}", year - i));
            }
            comboBox3_P3.Items.Add(string.Format("{0:D4}", year));
            comboBox3_P3.Items.Add(string.Format("{0:D4}", year + 1));
            setComboBox3_P3DefaultValue();
        }
        private void setComboBox3_P3DefaultValue()
        {
            // Guards against an empty list, where setting SelectedIndex to 0 would throw. When the
            // index changes, setting it raises comboBox3_P3_SelectedIndexChanged.
            if (comboBox3_P3.Items.Count > 0)
            {
                comboBox3_P3.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Loads the categories for comboBox2_P3. isLinkDate is "0" for the date-free entry and "1"
        /// for a year, but when CA is not "0" the request uses ActivityType and always sends "0".
        /// </summary>
        private void getCategory_P3()
        {
            string courseID = comboBox1_P3.SelectedValue.ToString();
            string year = comboBox3_P3.Text;
            string isLinkDate = "";
            if (year == GlobalResource.GetString("日期不挂钩"))
            {
                isLinkDate = "0";
            }
            else
            {
                isLinkDate = "1";
            }
            string type = "";
            if (CA == "0")
            {
                type = "CalendarType";
            }
            else
            {
                type = "ActivityType";
                isLinkDate = "0";
            }
            try
            {
                string jData = ToolFunctions.CreateGetHttpResponse("http://203.0.113.10/NormeRoRoom/CosClass.aspx?method=getCalendarType&cosNum=&createStaff=&type="+ type + "&isLinkDate="+ isLinkDate + "&courseID=" + courseID);
                // An empty response returns before any control is touched, so comboBox2_P3 keeps
                // its previous list and visibility.
                if (string.IsNullOrEmpty(jData))
                {
                    // If the response is empty, return early
                    return;
                }
                // The response is read as a bare JSON array of TypeInfo. Malformed JSON throws
                // into the catch, which also leaves the controls as they were.
                var typeInfoList = JsonConvert.DeserializeObject<List<TypeInfo>>(jData);
                if (typeInfoList == null || typeInfoList.Count == 0)
                {
                    // If no valid data is returned, reset comboBox2_P3
                    comboBox3_P3.Width = 163;
                    // Hiding comboBox2_P3 and widening comboBox3_P3 to 163 gives the year box the
                    // freed space. The null data source is what getActivity_P3 tests to show the
                    // no-activity node.
                    comboBox2_P3.Visible = false;
                    comboBox2_P3.DataSource = null; // Clear the data source
                    return;
                }
                // With categories present, the year box shrinks to 85 so the two boxes fit side by
                // side.
                comboBox3_P3.Width = 85;
                comboBox2_P3.Visible = true;
                // Create a list to hold key-value pairs for the ComboBox
                var comboBoxItems = new List<KeyValuePair<string, string>>();

                // Populate the comboBox items with key-value pairs
                foreach (var t in typeInfoList)
                {
                    // TypeId becomes the Key, which getActivity_P3 reads through SelectedValue and
                    // sends as typeID; TypeName is the text shown.
                    comboBoxItems.Add(new KeyValuePair<string, string>(t.TypeId.ToString(), t.TypeName));
                }

                // Set the comboBox's DataSource to the comboBoxItems list
                comboBox2_P3.DataSource = comboBoxItems;

                // Set the DisplayMember and ValueMember to the key-value pair members
                comboBox2_P3.DisplayMember = "Value";
                comboBox2_P3.ValueMember = "Key";
            }
            catch (Exception ex)
            {
                // Log any JSON parsing or other errors
                Console.WriteLine("Error: " + ex.Message);
            }
        }

        // comboBox1_P3, comboBox3_P3 - Selection Changes.
        private void comboBox1_P3_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Offline, a course change runs TriggerInitialLinkage_P3 and clears the tree. No
            // category request is made.
            if (IsOffline)
            {
                TriggerInitialLinkage_P3();
                treeView2_P3.Nodes.Clear();
                return;
            }
            
            // Online, categories are reloaded for the new course. A CA value other than "0" or "1"
            // skips the reload, but the year box is still reset.
            InitializeDesktop(false, false, false, false, false, false);
            if (CA == "0")
            {
                getCategory_P3();
            }
            else if (CA == "1")
            {
                getCategory_P3();
            }
            // Resetting the year to index 0 raises comboBox3_P3_SelectedIndexChanged if the index
            // actually changes, and that handler calls getCategory_P3 a second time.
            setComboBox3_P3DefaultValue();
            treeView2_P3.Nodes.Clear();
            // The tree is left empty here and is filled only when getActivity_P3 runs; the refresh
            // button is tinted DarkOrange alongside it.
            btnRefreshTreeView_P3.BackColor = System.Drawing.Color.DarkOrange;
        }

        /// <summary>
        /// SelectionChangeCommitted fires only on user selection, so this offline path never runs
        /// when code sets SelectedIndex. Online it returns at once and
        /// comboBox1_P3_SelectedIndexChanged does the work.
        /// </summary>
        private void ComboBox1_P3_SelectionChangeCommitted(object sender, EventArgs e)
        {
            if (!IsOffline)
                return;

            // The selected item's ToString is the key into _fileRelations_P3. Its second-level
            // keys become the year list, and the first year drives the category list through
            // UpdateCategoryOptions_P3.
            string selectedComboBox1Value = comboBox1_P3?.SelectedItem?.ToString();

            if (string.IsNullOrWhiteSpace(selectedComboBox1Value))
            {
                // 如果 comboBox1 选中 Item 不存在或为空，清空 comboBox3 和 comboBox2
                ResetComboBox_P3(comboBox3_P3);
                ResetComboBox_P3(comboBox2_P3);
            }
            else if (_fileRelations_P3.ContainsKey(selectedComboBox1Value))
            {
                // 如果存在，填充项 2 为所有第二层健
                HashSet<string> keysLevel2 = new HashSet<string>(_fileRelations_P3[selectedComboBox1Value].Keys);
                FillComboBox_P3(comboBox3_P3, keysLevel2, false);

                // 必须确保项 2 被成功填充并有选中项
                if (comboBox3_P3?.Items.Count > 0)
                {
                    // 默认选择项 2 的第一个选项
                    string initialComboBox3Value = comboBox3_P3.Items[0].ToString();

                    UpdateCategoryOptions_P3(selectedComboBox1Value, initialComboBox3Value);
                }
                else
                {
                    // An empty year list leaves the category list empty as well.
                    FillComboBox_P3(comboBox2_P3, new HashSet<string>(), false);
                }
            } else
            {
                // A course missing from _fileRelations_P3 empties both dependent lists.
                FillComboBox_P3(comboBox3_P3, new HashSet<string>(), false);
                FillComboBox_P3(comboBox2_P3, new HashSet<string>(), false);
            }
        }

        /// <summary>
        /// Opens the course info dialog with a QR link. A null selection or offline mode returns
        /// before any request is sent.
        /// </summary>
        private void btnNormeroInfo_P3_Click(object sender, EventArgs e)
        {
            if (comboBox1_P3.SelectedItem == null)
            {
                return;
            }
            if (IsOffline)
            {
                MessageBox.Show(GlobalResource.GetString("离线模式下该功能无法使用！"), GlobalResource.GetString("提示"));
                return;
            }

            string qrLink = "";
            if (comboBox1_P3.SelectedItem is CourseInfo)
            {
                CourseInfo selectedInfo = (CourseInfo)comboBox1_P3.SelectedItem;
                // CourseNum is updated only for CourseInfo items; for other items the dialog
                // receives whatever CourseNum already held.
                CourseNum = selectedInfo.CourseNum;

                string jData = ToolFunctions.CreateGetHttpResponse("https://portal.example/COSCenter/CosCenter.aspx?method=getQRURL&courseID=" + selectedInfo.ID);
                try
                {
                    // The qrcode field holds a JSON string, so it is parsed a second time to read
                    // url. On any failure the error is shown and qrLink stays empty, but the
                    // dialog still opens.
                    qrLink = JObject.Parse(JObject.Parse(jData)["qrcode"].ToString())["url"].ToString();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            string cName = comboBox1_P3.Text;
            string cNum = CourseNum;
            NormeroInfoForm form = new NormeroInfoForm(cName, cNum, qrLink)
            {
                StartPosition = FormStartPosition.CenterScreen
            };
            // ShowDialog blocks until the info dialog closes.
            form.ShowDialog();
        }

        /// <summary>
        /// The year sets isLinkDate, so online a year change reloads categories and clears the
        /// tree. Offline, the change is handled by ComboBox3_P3_SelectionChangeCommitted instead.
        /// </summary>
        private void comboBox3_P3_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (IsOffline)
            {
                return;
            }
            InitializeDesktop(false, false, false, false, false, false);
            getCategory_P3();
            treeView2_P3.Nodes.Clear();
            btnRefreshTreeView_P3.BackColor = System.Drawing.Color.DarkOrange;
        }

        private void ComboBox3_P3_SelectionChangeCommitted(object sender, EventArgs e)
        {

            if (!IsOffline)
                return;
            // Offline, the course and year strings select the category set. If either is blank,
            // only comboBox2_P3 is reset and the method returns.
            string selectedComboBox1Value = comboBox1_P3?.SelectedItem?.ToString();
            string selectedComboBox3Value = comboBox3_P3?.SelectedItem?.ToString();

            if (string.IsNullOrWhiteSpace(selectedComboBox1Value) || string.IsNullOrWhiteSpace(selectedComboBox3Value))
            {
                // 清空项 3
                ResetComboBox_P3(comboBox2_P3);
                return; // 必须返回，避免继续执行后续的联动逻辑
            }
            // 只要项 2 的值成功提取，就调用核心逻辑更新项 3。
            UpdateCategoryOptions_P3(selectedComboBox1Value, selectedComboBox3Value);
        }

        private void comboBox2_P3_SelectedIndexChanged(object sender, EventArgs e)
        {
        }
    }
}
