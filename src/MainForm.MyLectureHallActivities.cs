/*
 * Drives the course, type and year pickers of the main window and fills treeView2 with activities
 * and their files. Online, getCategory asks the server for the type list of the chosen course and
 * binds it to comboBox2. getActivity then reads all three pickers and builds the tree with month
 * groups, activities, file nodes and observation-record nodes, graying files that have no local
 * cached copy. Offline, the SelectionChangeCommitted handlers fill the pickers from
 * _fileRelations_P2 instead of querying the server. Shared fields such as CA, IsOffline, CourseNum
 * and MyNormeroCourseFolder tie the handlers together, and changing any picker clears the tree so
 * stale entries never stay next to new selections.
 */
using AxWMPLib;
using CefSharp;
using CefSharp.WinForms;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfiumViewer;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using File = System.IO.File;

namespace CoursePlayer
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Rebuilds treeView2 for the selected course, type and year. With a year, it queries each
        /// month, then each activity's files, and nests them as month &gt; activity &gt; file. With
        /// the year-independent entry, it makes one query and places the activities at the top
        /// level. It relies on getCategory having already bound comboBox2, because it reads the
        /// type ID from comboBox2.SelectedValue.
        /// </summary>
        private void getActivity()
        {
            // The requests below run synchronously, so Refresh paints the prompt before they
            // block. Every exit path, including the catch, closes the prompt.
            LoadingProgress prompt = new LoadingProgress(GlobalResource.GetString("正在刷新列表，请稍候..."));
            prompt.StartPosition = FormStartPosition.Manual;
            // Centers the prompt over webBrowser1. For example, with Left 200, Width 800 and a
            // 300-pixel-wide prompt, x = 200 + (800 - 300) / 2 = 450.
            prompt.Location = new Point(webBrowser1.Left + (webBrowser1.Width - prompt.Width) / 2, webBrowser1.Top + (webBrowser1.Height - prompt.Height) / 2);
            prompt.TopMost = true;
            prompt.ShowInTaskbar = false;
            prompt.Show();
            prompt.Refresh();

            // The tree is cleared first, so both a successful load and a failed one start from an
            // empty tree.
            treeView2.Nodes.Clear();
            treeView2.ShowNodeToolTips = true;

            try
            {
                // If nothing is selected, SelectedValue is null and ToString throws; the catch
                // below turns that into a message box and an empty tree.
                string CourseID = comboBox1.SelectedValue.ToString();
                string CourseName = comboBox1.Text;
                // A null DataSource is the state getCategory leaves when the server returned no
                // types. That case skips every request and shows only the no-activity node.
                if (comboBox2.DataSource != null)
                {
                    string typeID = comboBox2.SelectedValue.ToString();
                    string dateFrom = "";
                    string dateTo = "";
                    string year = "";
                    bool noActivityFound = true;
                    // Anything other than the year-independent entry (the first item initComboBox3
                    // adds) is treated as a year. Convert.ToInt32 below throws for non-numeric
                    // text.
                    if (comboBox3.Text != GlobalResource.GetString("日期不挂钩"))
                    {
                        year = comboBox3.Text;
                        // This issues twelve calendar requests, one per month, plus one file
                        // request for every activity found in them.
                        for (int month = 1; month <= 12; month++)
                        {
                            // For month 2 of a leap year, the first day is the 1st, and
                            // AddMonths(1).AddDays(-1) lands on the 29th, so the query range is
                            // yyyy-02-01 to yyyy-02-29. Month 12 steps into the next January and
                            // back to the 31st.
                            DateTime firstDayOfMonth = new DateTime(Convert.ToInt32(year), month, 1);
                            DateTime lastDayOfMonth = firstDayOfMonth.AddMonths(1).AddDays(-1);
                            dateFrom = firstDayOfMonth.ToString("yyyy-MM-dd");
                            dateTo = lastDayOfMonth.ToString("yyyy-MM-dd");
                            // The query asks for ACTIVITY entries of the chosen type within the
                            // month range, with courseMode 2 and reviewStatus 1. The parameter
                            // values are appended without URL encoding.
                            string calendarResponse = ToolFunctions.CreateGetHttpResponse("http://203.0.113.10/NormeRoRoom/CosClass.aspx?method=getCalendarByCourseID&courseID=" + CourseID + "&dateFrom=" + dateFrom + "&dateTo=" + dateTo + "&courseMode=2&reviewStatus=1&type=ACTIVITY&typeID=" + typeID);
                            JObject calendarJson = JObject.Parse(calendarResponse);

                            // Months with no data add no node. The first non-empty month clears
                            // noActivityFound, so the placeholder below appears only when all
                            // twelve months were empty.
                            if (calendarJson["data"].Count()>0)
                            {
                                noActivityFound = false;
                                // The D2 format pads the month, so month 3 becomes "-03" after the
                                // comboBox3 text. That gives the year-month label that the
                                // expansion check after the try block looks for.
                                string monthText = year + string.Format("-{0:D2}", month);

                                TreeNode childNode = new TreeNode(monthText);
                                // Grouping nodes carry the plain string "category" as Tag, while
                                // file nodes carry CoursewareNodeData and observation nodes carry
                                // NodeData. The Tag's type therefore tells the three kinds apart.
                                childNode.Tag = "category";
                                childNode.ImageIndex = CommonConst.ICON_COMPUTER;
                                childNode.SelectedImageIndex = CommonConst.ICON_COMPUTER; //设置选中的树节点图标为imagelist的下标1的图片
                                childNode.ToolTipText = monthText;
                                treeView2.Nodes.Add(childNode);
                                for (int j = 0; j < calendarJson["data"].Count(); j++)
                                {
                                    // Each calendar entry must have CalendarName and ID, or
                                    // ToString on the missing token throws into the catch. A
                                    // missing TargetSettingNum converts to 0, so no observation
                                    // node is added.
                                    JObject jsonResult = Newtonsoft.Json.Linq.JObject.Parse(calendarJson["data"][j].ToString());
                                    string calendarName = jsonResult["CalendarName"].ToString(); //获取jsonResult下数据包含的内容
                                    string calendarID = jsonResult["ID"].ToString();
                                    int seniorLevelCount = Convert.ToInt32(jsonResult["TargetSettingNum"]);

                                    TreeNode activityNode = new TreeNode(calendarName);
                                    activityNode.Tag = "category";
                                    activityNode.ImageIndex = CommonConst.ICON_FOLDER;
                                    activityNode.SelectedImageIndex = CommonConst.ICON_FOLDER;
                                    activityNode.ToolTipText = calendarName; //设置树节点提示内容
                                    childNode.Nodes.Add(activityNode);

                                    // The observation-node text is read here but used only after
                                    // the file loop, so that node always ends up as the activity's
                                    // last child.
                                    string name = GlobalResource.GetString("ADT观察记录");
                                    TreeNode node = null;
                                    TreeNode fileNode = null;

                                    // Files are fetched per activity by course and calendar ID,
                                    // with no date range.
                                    string filesResponse = ToolFunctions.CreateGetHttpResponse("http://203.0.113.10/NormeRoRoom/CosClass.aspx?method=getCourseFiles&courseID=" + CourseID + "&calendarID=" + calendarID);
                                    JObject filesJson = Newtonsoft.Json.Linq.JObject.Parse(filesResponse);
                                    for (int i = 0; i < filesJson["data"].Count(); i++)
                                    {
                                        JObject fileJson = Newtonsoft.Json.Linq.JObject.Parse(filesJson["data"][i].ToString());
                                        string fileTitle = fileJson["FileName"].ToString(); //获取jsonResult2下数据包含的内容
                                        string filePath = fileJson["Path"].ToString();
                                        string fileType = fileJson["Type"].ToString();

                                        // The Tag first holds the raw path and type. It is
                                        // replaced below only when the path turns out to be a
                                        // multi-entry picture list.
                                        fileNode = new TreeNode(fileTitle);
                                        CoursewareNodeData data = new CoursewareNodeData()
                                        {
                                            FileName = filePath,
                                            Type = fileType,
                                            PicListFiles = "",
                                        };
                                        //link - list
                                        fileNode.Tag = data;


                                        // A Path that is a JSON array of FilePath objects is a
                                        // picture list. With three entries a, b and c, it becomes
                                        // type "piclist" with PicListFiles "a|b|c" and an empty
                                        // FileName.
                                        if (ToolFunctions.IsValidJson(filePath))
                                        {
                                            List<FilePath> picList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<FilePath>>(data.FileName);
                                            string[] parts = new string[picList.Count];
                                            // A one-element list is not converted. The node keeps
                                            // the raw JSON string as its path and the server's
                                            // type, and the ICON_PIC regex below can still pull a
                                            // URL out of that string.
                                            if (picList.Count > 1)
                                            {
                                                for (int k = 0; k < picList.Count; k++)
                                                {
                                                    parts[k] = picList[k].Path;
                                                }

                                                filePath = "";
                                                fileType = "piclist";
                                                string result = string.Join("|", parts);
                                                data = new CoursewareNodeData()
                                                {
                                                    FileName = filePath,
                                                    Type = fileType,
                                                    PicListFiles = result,
                                                };
                                                //link - list
                                                fileNode.Tag = data;
                                            }

                                        }

                                        // For ChapterFile, the icon comes from the text after the
                                        // last '.', so "lesson/intro.mp4" gives "mp4". A path with
                                        // no dot passes the whole path to getIconIndexByFileType.
                                        // Converted picture lists never reach this branch, because
                                        // their type is now "piclist".
                                        if (fileType == "ChapterFile")
                                        {
                                            // 首先，将路径按"."分割为字符串数组
                                            string[] parts = filePath.Split('.');
                                            string fileExtension = parts[parts.Length - 1];
                                            fileNode.ImageIndex = getIconIndexByFileType(fileExtension);
                                            fileNode.SelectedImageIndex = getIconIndexByFileType(fileExtension);
                                        }
                                        else
                                        {
                                            fileNode.ImageIndex = getIconIndexByFileType(fileType);
                                            fileNode.SelectedImageIndex = getIconIndexByFileType(fileType);
                                        }
                                        // Nodes with text or URL icons have no local file to
                                        // check, so they keep the default color.
                                        if (fileNode.ImageIndex != CommonConst.ICON_TXT && fileNode.ImageIndex != CommonConst.ICON_URL)
                                        {
                                            string sourceUrl = filePath;
                                            if (fileNode.ImageIndex == CommonConst.ICON_PICLIST)
                                            {
                                                // For a picture list, only the first path decides
                                                // whether the node is grayed, so "a.jpg|b.jpg"
                                                // checks the cache for "a.jpg" alone.
                                                sourceUrl = data.PicListFiles.Split('|')[0];
                                            }
                                            else if (fileNode.ImageIndex == CommonConst.ICON_PIC)
                                            {
                                                // 正则表达式匹配模式
                                                // 匹配以 http:// 或 https:// 开头，直到遇到空格或双引号为止的整个连续非特殊字符序列
                                                string pattern = "(http[s]?://[^\\s\\\"]+)";

                                                // 应用正则表达式匹配
                                                Match match = Regex.Match(filePath, pattern);

                                                // 检查是否成功找到URL
                                                if (match.Success)
                                                {
                                                    // 提取URL
                                                    sourceUrl = match.Value;
                                                }

                                            }
                                            // A local copy is named by the MD5 of its source URL,
                                            // e.g. "<hash>.tmp" or "<hash>_encrypt.tmp" in
                                            // MyNormeroCourseFolder, so the URL hashed here must
                                            // be the same one used when the file was saved.
                                            string sourceUrl_MD5 = ToolFunctions.CalculateMD5(sourceUrl);
                                            string localPath = Path.Combine(MyNormeroCourseFolder, sourceUrl_MD5 + ".tmp");
                                            string localPath_ext_encrypt_file = Path.Combine(MyNormeroCourseFolder, sourceUrl_MD5 + "_encrypt.tmp");

                                            // The single & evaluates both Exists calls, and the
                                            // node is grayed only when neither the plain nor the
                                            // encrypted cached copy is present. Either one makes
                                            // the node count as available.
                                            if (!System.IO.File.Exists(localPath)
                                                & !System.IO.File.Exists(localPath_ext_encrypt_file))
                                            {
                                                fileNode.ForeColor = System.Drawing.Color.LightGray;
                                            }
                                        }
                                        // Grayed nodes are still added; the color only marks that
                                        // no cached copy was found.
                                        activityNode.Nodes.Add(fileNode);
                                    } //for (i)结束

                                    // An observation node is added only when TargetSettingNum is
                                    // positive. Its NodeData carries both IDs and a combined title
                                    // such as "CourseName-ActivityName".
                                    if (seniorLevelCount > 0)
                                    {
                                        //hint node
                                        node = new TreeNode(name);
                                        node.Tag = new NodeData
                                        {
                                            CourseId = CourseID,
                                            CalendarId = calendarID,
                                            CourseName = CourseName + "-" + calendarName,
                                        };
                                        node.ImageIndex = CommonConst.ICON_ADTQRCODE;
                                        node.SelectedImageIndex = CommonConst.ICON_ADTQRCODE;
                                        activityNode.Nodes.Add(node);
                                    }
                                }
                            }

                        }

                        // This placeholder becomes the first node, and its text is not a
                        // year-month, so the expansion step after the try block does nothing.
                        if (noActivityFound)
                        {
                            TreeNode childNode = new TreeNode(GlobalResource.GetString("没有活动"));
                            childNode.ImageIndex = CommonConst.ICON_EXCLAMATION;
                            childNode.SelectedImageIndex = CommonConst.ICON_EXCLAMATION;
                            treeView2.Nodes.Add(childNode);
                        }

                    }
                    else //日期不挂钩
                    {
                        // In the year-independent branch the dates are sent empty and fromWF=1 is
                        // added. The server's result is used as is, with no month grouping.
                        string dateFrom1 = "";
                        string dateTo1 = "";

                        string calendarResponse = ToolFunctions.CreateGetHttpResponse("http://203.0.113.10/NormeRoRoom/CosClass.aspx?method=getCalendarByCourseID&courseID=" + CourseID + "&dateFrom=" + dateFrom1 + "&dateTo=" + dateTo1 + "&courseMode=2&reviewStatus=1&type=ACTIVITY&typeID=" + typeID + "&fromWF=1");
                        JObject calendarJson = JObject.Parse(calendarResponse);

                        // An empty data array falls through to the single no-activity node in the
                        // else branch.
                        if (calendarJson["data"].Count()>0)
                        {
                            for (int j = 0; j < calendarJson["data"].Count(); j++)
                            {
                                JObject jsonResult = JObject.Parse(calendarJson["data"][j].ToString());
                                string calendarName = jsonResult["CalendarName"].ToString(); //获取jsonResult下数据包含的内容
                                string calendarID = jsonResult["ID"].ToString();
                                int seniorLevelCount = Convert.ToInt32(jsonResult["TargetSettingNum"]);

                                // Here activities are top-level nodes with no "category" Tag,
                                // unlike the year branch, where activity nodes carry that string.
                                TreeNode childNode = new TreeNode(calendarName);
                                childNode.ImageIndex = CommonConst.ICON_FOLDER;
                                childNode.SelectedImageIndex = CommonConst.ICON_FOLDER;
                                childNode.ToolTipText = calendarName;//设置树节点提示内容
                                treeView2.Nodes.Add(childNode);
                                string name = GlobalResource.GetString("ADT观察记录");
                                TreeNode node = null;
                                TreeNode fileNode = null;

                                // The file handling below follows the same rules as the year
                                // branch: pic-list conversion, icon choice, cache check and
                                // observation node.
                                string filesResponse = ToolFunctions.CreateGetHttpResponse("http://203.0.113.10/NormeRoRoom/CosClass.aspx?method=getCourseFiles&courseID=" + CourseID + "&calendarID=" + calendarID);
                                JObject filesJson = Newtonsoft.Json.Linq.JObject.Parse(filesResponse);
                                for (int i = 0; i < filesJson["data"].Count(); i++)
                                {
                                    JObject fileJson = Newtonsoft.Json.Linq.JObject.Parse(filesJson["data"][i].ToString());
                                    string fileTitle = fileJson["FileName"].ToString(); //获取jsonResult2下数据包含的内容
                                    string filePath = fileJson["Path"].ToString();
                                    string fileType = fileJson["Type"].ToString();

                                    fileNode = new TreeNode(fileTitle);
                                    CoursewareNodeData data = new CoursewareNodeData()
                                    {
                                        FileName = filePath,
                                        Type = fileType,
                                        PicListFiles = "",
                                    };
                                    //link - list
                                    fileNode.Tag = data;


                                    // Multi-entry JSON path arrays become "piclist" nodes here as
                                    // well, while one-element arrays keep their raw JSON path.
                                    if (ToolFunctions.IsValidJson(filePath))
                                    {
                                        List<FilePath> picList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<FilePath>>(data.FileName);
                                        string[] parts = new string[picList.Count];
                                        if (picList.Count > 1)
                                        {
                                            for (int k = 0; k < picList.Count; k++)
                                            {
                                                parts[k] = picList[k].Path;
                                            }

                                            filePath = "";
                                            fileType = "piclist";
                                            string result = string.Join("|", parts);
                                            data = new CoursewareNodeData()
                                            {
                                                FileName = filePath,
                                                Type = fileType,
                                                PicListFiles = result,
                                            };
                                            //link - list
                                            fileNode.Tag = data;
                                        }

                                    }

                                    // Same extension-based icon choice as the year branch; the
                                    // part after the last '.' picks the icon.
                                    if (fileType == "ChapterFile")
                                    {
                                        // 首先，将路径按"."分割为字符串数组
                                        string[] parts = filePath.Split('.');
                                        string fileExtension = parts[parts.Length - 1];
                                        fileNode.ImageIndex = getIconIndexByFileType(fileExtension);
                                        fileNode.SelectedImageIndex = getIconIndexByFileType(fileExtension);
                                    }
                                    else
                                    {
                                        fileNode.ImageIndex = getIconIndexByFileType(fileType);
                                        fileNode.SelectedImageIndex = getIconIndexByFileType(fileType);
                                    }
                                    // Text and URL nodes skip the cache lookup here too.
                                    if (fileNode.ImageIndex != CommonConst.ICON_TXT && fileNode.ImageIndex != CommonConst.ICON_URL)
                                    {
                                        string sourceUrl = filePath;
                                        if (fileNode.ImageIndex == CommonConst.ICON_PICLIST)
                                        {
                                            sourceUrl = data.PicListFiles.Split('|')[0];
                                        }
                                        else if (fileNode.ImageIndex == CommonConst.ICON_PIC)
                                        {
                                            // 正则表达式匹配模式
                                            // 匹配以 http:// 或 https:// 开头，直到遇到空格或双引号为止的整个连续非特殊字符序列
                                            string pattern = "(http[s]?://[^\\s\\\"]+)";

                                            // 应用正则表达式匹配
                                            Match match = Regex.Match(filePath, pattern);

                                            // 检查是否成功找到URL
                                            if (match.Success)
                                            {
                                                // 提取URL
                                                sourceUrl = match.Value;
                                            }

                                        }
                                        // The hash must be taken from the same URL used when the
                                        // copy was saved; otherwise a cached file goes unnoticed
                                        // and the node turns gray.
                                        string sourceUrl_MD5 = ToolFunctions.CalculateMD5(sourceUrl);
                                        string localPath = Path.Combine(MyNormeroCourseFolder, sourceUrl_MD5 + ".tmp");
                                        string localPath_ext_encrypt_file = Path.Combine(MyNormeroCourseFolder, sourceUrl_MD5 + "_encrypt.tmp");

                                        if (!System.IO.File.Exists(localPath)
                                            & !System.IO.File.Exists(localPath_ext_encrypt_file))
                                        {
                                            fileNode.ForeColor = System.Drawing.Color.LightGray;
                                        }
                                    }


                                    // Files are added under the top-level activity node rather
                                    // than under a month.
                                    childNode.Nodes.Add(fileNode);
                                } //for (i)结束

                                // The observation node again follows all files and is added only
                                // for a positive TargetSettingNum.
                                if (seniorLevelCount > 0)
                                {
                                    //hint node
                                    node = new TreeNode(name);
                                    node.Tag = new NodeData
                                    {
                                        CourseId = CourseID,
                                        CalendarId = calendarID,
                                        CourseName = CourseName + "-" + calendarName,
                                    };
                                    node.ImageIndex = CommonConst.ICON_ADTQRCODE;
                                    node.SelectedImageIndex = CommonConst.ICON_ADTQRCODE;
                                    childNode.Nodes.Add(node);
                                }
                            }
                        }
                        else
                        {
                            TreeNode childNode = new TreeNode(GlobalResource.GetString("没有活动"));
                            childNode.ImageIndex = CommonConst.ICON_EXCLAMATION;
                            childNode.SelectedImageIndex = CommonConst.ICON_EXCLAMATION;
                            treeView2.Nodes.Add(childNode);
                        }
                    }


                }
                else
                {
                    // Reached when getCategory unbound comboBox2 because the course has no types
                    // of the current kind.
                    TreeNode noActivityNode = new TreeNode(GlobalResource.GetString("没有活动"));
                    noActivityNode.ImageIndex = CommonConst.ICON_EXCLAMATION;
                    noActivityNode.SelectedImageIndex = CommonConst.ICON_EXCLAMATION;
                    treeView2.Nodes.Add(noActivityNode);
                }

            }
            catch (Exception ex)
            {
                // Any network, parse or missing-field failure discards the partly built tree and
                // returns before the expansion check, so that check never runs on an empty tree
                // from this path.
                MessageBox.Show(ex.Message);
                prompt.Close();
                treeView2.Nodes.Clear();
                return;
            }
            // Only the year branch builds year-month texts for the top nodes. The check on the
            // first node's text decides whether ExpandToSecondLevel runs, so activity-only or
            // placeholder trees stay collapsed.
            prompt.Close();

            // 检查 treeView2 的第一个节点名称是否为年月字符串
            if (IsValidYearMonth(treeView2.Nodes[0].Text))
            {
                // 展开到第二级节点
                ExpandToSecondLevel();
            }

        }
        /// <summary>
        /// Fills comboBox3 with the year-independent entry followed by five years around the
        /// current one. It then selects the first entry.
        /// </summary>
        private void initComboBox3()
        {
            // 添加日期不挂钩
            comboBox3.Items.Add(GlobalResource.GetString("日期不挂钩"));

            // 添加默认的年份
            int currentYear = DateTime.Now.Year;
            // If the current year is Y, this loop adds Y-3, Y-2 and Y-1 in ascending order. The
            // two lines after it add Y and Y+1, and D4 pads each year to four digits.
            for (int i = 3; i >= 1; i--)
            {
                comboBox3.Items.Add(string.Format("{0:D4}", currentYear - i));
            }
            comboBox3.Items.Add(string.Format("{0:D4}", currentYear));
            comboBox3.Items.Add(string.Format("{0:D4}", currentYear + 1));


            // 默认选中第一个选项
            setComboBox3DefaultValue();
        }

        /// <summary>
        /// Selects index 0, which in initComboBox3's order is the year-independent entry. When the
        /// index actually changes, WinForms raises comboBox3_SelectedIndexChanged, which refreshes
        /// categories online.
        /// </summary>
        private void setComboBox3DefaultValue()
        {
            if (comboBox3.Items.Count > 0)
            {
                comboBox3.SelectedIndex = 0; // 选择第一个选项作为默认值
            }
        }

        /// <summary>
        /// Requests the type list for the selected course and binds it to comboBox2 as ID/name
        /// pairs. It hides comboBox2 and clears its binding when the server returns no types;
        /// getActivity depends on that binding to choose its path.
        /// </summary>
        private void getCategory()
        {
            try
            {
                // 获取选定的课程ID
                string CourseID = comboBox1.SelectedValue.ToString();

                string yearText = comboBox3.Text;
                string isLinkDate = "";
                // isLinkDate tells the server whether the year picker is in use: "0" for the
                // year-independent entry and "1" for a year.
                if (yearText == GlobalResource.GetString("日期不挂钩"))
                {
                    isLinkDate = "0";
                }
                else
                {
                    isLinkDate = "1";
                }


                string type = "";
                // When CA is "0", the CalendarType list is requested. Any other value requests
                // ActivityType and forces isLinkDate to "0", so only the CalendarType request
                // depends on the year choice.
                if (CA == "0")//课件
                {
                    type = "CalendarType";
                }
                else //活动
                {
                    type = "ActivityType";
                    isLinkDate = "0";
                }

                string typesResponse = ToolFunctions.CreateGetHttpResponse("http://203.0.113.10/NormeRoRoom/CosClass.aspx?method=getCalendarType&cosNum=&createStaff=&type=" + type + "&isLinkDate=" + isLinkDate + "&courseID=" + CourseID);
                // An empty response returns without touching comboBox2, so the previous binding
                // and visibility stay in place.
                if (string.IsNullOrEmpty(typesResponse))
                {
                    return;
                }
                List<TypeInfo> items = Newtonsoft.Json.JsonConvert.DeserializeObject<List<TypeInfo>>(typesResponse);
                if (items == null || items.Count == 0)
                {
                    // With no types, comboBox2 is hidden and comboBox3 widens from 85 to 163 to
                    // fill the gap. The null DataSource then sends getActivity down its
                    // no-activity path.
                    comboBox2.Visible = false;
                    comboBox3.Width = 163;
                    // 如果没有数据，则清空绑定
                    comboBox2.DataSource = null;
                    return;
                }
                else
                {
                    comboBox2.Visible = true;
                    comboBox3.Width = 85;
                }
                // 创建一个新的 List<KeyValuePair<string, string>> 列表来作为下拉列表的数据源
                var checkedListItems = new List<KeyValuePair<string, string>>();
                // 遍历 List<TypeInfo> 列表，并将每个 TypeInfo 对象转换为 KeyValuePair<string, string> 类型并添加到新的列表中
                foreach (var item in items)
                {
                    // The type ID becomes the combo value and the type name its shown typesResponse, so
                    // SelectedValue in getActivity yields the ID.
                    checkedListItems.Add(new KeyValuePair<string, string>(item.TypeId.ToString(), item.TypeName));
                }
                // 将新的 List<KeyValuePair<string, string>> 列表绑定到下拉列表中
                comboBox2.DataSource = checkedListItems;
                // Assigning DataSource can raise comboBox2_SelectedIndexChanged, which clears the
                // tree, so rebinding the types always leaves treeView2 empty.
                comboBox2.DisplayMember = "Value";
                comboBox2.ValueMember = "Key";


            }
            catch (Exception ex)
            {
                // Failures are only written to the console, with no message box. The pickers keep
                // whatever state they had before the failure.
                Console.WriteLine("Error: " + ex.Message);
            }
        }


        /// <summary>
        /// Handles course changes in online mode only; offline changes go through
        /// ComboBox1_SelectionChangeCommitted.
        /// </summary>
        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (IsOffline) return;


            this.InitializeDesktop(false, false, false, false, false, false);
            // Both CA values lead to the same getCategory call. A CA that is neither "0" nor "1"
            // skips the type refresh.
            if (CA == "0")//课件
            {
                getCategory();
            }
            else if (CA == "1")//活动
            {
                getCategory();
            }
            // Resetting comboBox3 after getCategory may trigger comboBox3_SelectedIndexChanged,
            // which calls getCategory again with the year-independent choice.
            setComboBox3DefaultValue();

            // The tree is left empty rather than reloaded, and the refresh button is highlighted
            // in orange.
            treeView2.Nodes.Clear();
            btnRefreshTreeView.BackColor = Color.DarkOrange;
        }

        private void ComboBox1_SelectionChangeCommitted(object sender, EventArgs e)
        {
            // Offline counterpart of comboBox1_SelectedIndexChanged. SelectionChangeCommitted
            // fires only for a user's choice, not for programmatic index changes, so filling the
            // list in code does not re-enter this handler.
            if (!IsOffline) return;

            string selectedCourse = comboBox1?.SelectedItem?.ToString();
            if (string.IsNullOrWhiteSpace(selectedCourse))
            {
                // 选择为空，年份与分区也清空
                ResetComboBox_P2(comboBox3);
                ResetComboBox_P2(comboBox2);
                return;
            }

            // _fileRelations_P2 is keyed by course text, and each course maps to a dictionary
            // keyed by year. Its year keys become the comboBox3 items.
            if (_fileRelations_P2.ContainsKey(selectedCourse))
            {
                var yearKeys = _fileRelations_P2[selectedCourse].Keys; // 年份选项
                var yearItems = new HashSet<string>(yearKeys); // 直接是 Key集合
                FillComboBox_P2(comboBox3, yearItems, isInitialFill: false);

                // 默认选第1个
                if (comboBox3?.Items.Count > 0)
                {
                    // The first year is used directly to refresh the type options, because
                    // selecting it in code would not raise SelectionChangeCommitted.
                    var firstYear = comboBox3.Items[0].ToString();
                    UpdateCategoryOptions_P2(selectedCourse, firstYear); // 自动刷新分区
                }
                else
                {
                    FillComboBox_P2(comboBox2, new HashSet<string>(), isInitialFill: false);
                }
            }
            else
            {
                // A course missing from _fileRelations_P2 empties both the year picker and the
                // type picker.
                FillComboBox_P2(comboBox3, new HashSet<string>(), isInitialFill: false);
                FillComboBox_P2(comboBox2, new HashSet<string>(), isInitialFill: false);
            }
        }



        private void btnNormeroInfo_Click(object sender, EventArgs e)
        {
            // With no course selected the click does nothing, even before the offline check.
            if (comboBox1.SelectedItem == null)
            {
                return;
            }
            if (IsOffline)
            {
                MessageBox.Show(GlobalResource.GetString("离线模式下该功能无法使用！"), GlobalResource.GetString("提示"));
                return;
            }
            string qrLink = "";
            // Only CourseInfo items update CourseNum and fetch a QR link. Any other item type
            // opens the dialog with the previous CourseNum and an empty link.
            if (comboBox1.SelectedItem is CourseInfo selectedCourse)
            {
                CourseNum = selectedCourse.CourseNum;
                string resp = ToolFunctions.CreateGetHttpResponse("https://www.course-center.example/COSCenter/CosCenter.aspx?method=getQRURL&courseID=" + selectedCourse.ID);
                try
                {
                    // The "qrcode" field holds a JSON string of its own, so it is parsed a second
                    // time to reach "url".
                    qrLink = JObject.Parse(JObject.Parse(resp)["qrcode"].ToString())["url"].ToString();
                }
                catch (Exception ex)
                {
                    // A failed request or parse still opens the dialog, with qrLink left empty.
                    MessageBox.Show(ex.Message);
                }
            }
            NormeroInfoForm normeroInfoForm = new NormeroInfoForm(comboBox1.Text, CourseNum, qrLink);
            normeroInfoForm.StartPosition = FormStartPosition.CenterScreen;
            normeroInfoForm.ShowDialog();
        }

        private void btnCourse_Click(object sender, EventArgs e)
        {
            if (IsOffline)
            {
                MessageBox.Show(GlobalResource.GetString("离线模式下该功能无法使用！"), GlobalResource.GetString("提示"));
                return;
            }
            // Switching kinds is refused while lblProgress shows either download text, because
            // InitializeDesktop below would reset the view during the download.
            if (lblProgress.Text.IndexOf(GlobalResource.GetString("下载进度")) != -1 || lblProgress.Text.IndexOf(GlobalResource.GetString("正在下载...")) != -1)
            {
                System.Windows.Forms.MessageBox.Show(GlobalResource.GetString("请等待文件下载完成后再操作！"), GlobalResource.GetString("提示"));

                return;
            }
            this.InitializeDesktop(false, false, false, false, false, false);
            btnCourse.BackColor = Color.LightBlue;
            btnActivity.BackColor = System.Drawing.SystemColors.Control;
            // CA "0" makes getCategory request CalendarType. The tree is not cleared here; that
            // happens only if rebinding comboBox2 changes its index.
            CA = "0";
            getCategory();
        }

        private void btnActivity_Click(object sender, EventArgs e)
        {
            if (IsOffline)
            {
                MessageBox.Show(GlobalResource.GetString("离线模式下该功能无法使用！"), GlobalResource.GetString("提示"));
                return;
            }
            if (lblProgress.Text.IndexOf(GlobalResource.GetString("下载进度")) != -1 || lblProgress.Text.IndexOf(GlobalResource.GetString("正在下载...")) != -1)
            {
                System.Windows.Forms.MessageBox.Show(GlobalResource.GetString("请等待文件下载完成后再操作！"), GlobalResource.GetString("提示"));

                return;
            }
            this.InitializeDesktop(false, false, false, false, false, false);
            btnCourse.BackColor = System.Drawing.SystemColors.Control;
            btnActivity.BackColor = Color.LightBlue;
            // CA "1" makes getCategory request ActivityType with isLinkDate forced to "0".
            CA = "1";
            getCategory();
        }

        /// <summary>
        /// Online only. getCategory is re-run because isLinkDate depends on whether a year or the
        /// year-independent entry is selected.
        /// </summary>
        private void comboBox3_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (IsOffline) return;


            this.InitializeDesktop(false, false, false, false, false, false);
            getCategory();
            treeView2.Nodes.Clear();
            btnRefreshTreeView.BackColor = Color.DarkOrange;
        }

        private void ComboBox3_SelectionChangeCommitted(object sender, EventArgs e)
        {
            if (!IsOffline) return;

            string selectedCourse = comboBox1?.SelectedItem?.ToString(); // 课程当前选中值
            string selectedYear = comboBox3?.SelectedItem?.ToString(); // 年份当前选中值

            // A missing course or year empties the type picker instead of looking anything up.
            if (string.IsNullOrWhiteSpace(selectedCourse) || string.IsNullOrWhiteSpace(selectedYear))
            {
                ResetComboBox_P2(comboBox2);
                return;
            }

            // 刷新分区
            UpdateCategoryOptions_P2(selectedCourse, selectedYear);
        }


        /// <summary>
        /// There is no IsOffline guard, so any type change clears the tree in both online and
        /// offline mode.
        /// </summary>
        private void comboBox2_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.InitializeDesktop(false, false, false, false, false, false);
            treeView2.Nodes.Clear();
            btnRefreshTreeView.BackColor = Color.DarkOrange;
        }
    }
}
