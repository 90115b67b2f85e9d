/*
 * Builds and drives the course tree of the main form. refreshTreeview picks a course catalogue,
 * decrypts it and turns each listed course into a node. In the full build the catalogue is a
 * backup copy; in the trial build it is a downloaded file. Each course gets courseware leaves,
 * grouped by category when the course defines any, and anything not found on disk is greyed out.
 * treeView1_MouseDown reads the node Tag objects and the LightGray colour that refreshTreeview
 * set: a left click decrypts courseware into a temporary copy and plays it, and a right click
 * offers download menus. TreeSerializationHelper saves and reloads the tree as a binary file, and
 * ExpandOnlyOneNode focuses a node by its text.
 */
using CefSharp;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;

namespace CoursePlayer
{
    public partial class MainForm : Form
    {
        public static String ACCOUNT = "";
        public static String PASSWORD = "";
        public static String COSNUM = "";
        public static String STAFFID = "";
        public static String STAFFNAME = "";
        /// <summary>
        /// Course ids that refreshTreeview will show. In the trial build it is filled from the
        /// top-level keys of the downloaded catalogue. A course in the catalogue whose id is absent
        /// here gets no node.
        /// </summary>
        public static ArrayList CourseNumList = new ArrayList();
        public static Boolean IsAccess = false;
        /// <summary>
        /// When true, refreshTreeview skips the catalogue download and uses the file already on
        /// disk. The tree's right-click handler then attaches no menu.
        /// </summary>
        public static Boolean IsOffline = false;
        public static String CurriculumName = "";

        public static String AppTempFolder = "";
        public static String MyNormeroCourseFolder = "";
        public static string CA = "0";
        public static string CourseNum = "";
        public static string QrCode = "";
        public class FilePath
        {
            public string Path { get; set; }
        }

        /// <summary>
        /// Rebuilds treeView1 from a catalogue JSON object keyed by course id. Catalogue files are
        /// decrypted with EncryptStringHelper before parsing. A missing required field throws,
        /// reaches the last catch and shows a parse message, while the nodes already added stay in
        /// the tree. The required fields are name, image, company, desc, author, date, attr.a0,
        /// attr.a1 and media, plus each media item's title, image, file and type.
        /// </summary>
        private void refreshTreeview()
        {
            treeView1.Nodes.Clear();
            treeView1.ShowNodeToolTips = true;
            try
            {
                // Empty files are cleared out of the Courses folder first; a failure here only
                // shows its message and the refresh goes on.
                ToolFunctions.DeleteEmptyFiles(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory) + "/Courses");
            }
            catch (Exception er)
            {
                MessageBox.Show(er.Message);
            }

            string curriculum_name = "";
            // The trial catalogue name depends on the UI language and is used only on the trial
            // path below.
            if (GlobalResource.GetLanguage() == "Chinese")
            {
                curriculum_name = "courses_trial.json";
            }
            else
            {
                curriculum_name = "courses_galrevex_trial.json";
            }

            // Full build: the catalogue is read from Courses\courses.json, which is overwritten
            // here from the regional backup (intl for the global version, cn otherwise). When that
            // backup is absent, StartupCurriculumCenter(true) is called instead and courses.json
            // is read as it stands.
            if (!CommonConst.IS_TRIAL)
            {
                string path = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
                string filePath_0 = path + "\\Courses\\courses_backup_cn.json";
                string filePath_1 = path + "\\Courses\\courses_backup_intl.json";
                string filePath_2 = path + "\\Courses\\courses.json";
                if (GlobalResource.IsGlobalVersion())
                {
                    //添加中英文课程中心不同方式添加
                    if (!System.IO.File.Exists(filePath_1))
                    {
                        StartupCurriculumCenter(true);
                    }
                    else
                    {
                        // The copy overwrites, so courses.json matches the backup after each
                        // refresh. The backup must therefore hold the encrypted form that the
                        // later Decrypt expects.
                        System.IO.File.Copy(filePath_1, filePath_2, true);
                    }
                }
                else
                {
                    if (!System.IO.File.Exists(filePath_0))
                    {
                        StartupCurriculumCenter(true);
                    }
                    else
                    {
                        System.IO.File.Copy(filePath_0, filePath_2, true);
                    }
                }


            }
            else
            {
                string strCourseUrl = @"http://course-platform.example/Courses";
                // Drops the trailing Courses segment so the catalogue file name can be appended;
                // the whole URL is lowercased when it is downloaded.
                int index = strCourseUrl.LastIndexOf("Courses");
                strCourseUrl = strCourseUrl.Substring(0, index);

                if (curriculum_name != "")
                {
                    strCourseUrl = strCourseUrl + "/" + curriculum_name;
                }
                else
                {
                    return;
                }

                string localFilePath = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory) + "\\Courses\\" + curriculum_name;

                // 获取目录路径部分
                string directoryPath = Path.GetDirectoryName(localFilePath);

                // DownloadFile cannot write into a folder that does not exist, so the folder is
                // created first.
                if (!Directory.Exists(directoryPath))
                {
                    // 创建目录
                    Directory.CreateDirectory(directoryPath);
                }

                if (IsOffline == false)
                {
                    WebClient wb = new WebClient();
                    try
                    {
                        wb.Headers.Add("Cache-Control", "no-cache"); // 添加这行代码来禁用缓存
                        wb.Headers.Add("Pragma", "no-cache");
                        wb.DownloadFile(new Uri(strCourseUrl.ToLower()), localFilePath);

                        //对下载文件要进行加密
                        string content = EncryptStringHelper.Encrypt(File.ReadAllText("Courses/" + curriculum_name), "<course-file-password>");
                        // The download arrives as plain JSON and is rewritten in encrypted form.
                        // The trial catalogue thus ends up in the same state as courses.json and
                        // is read back with Decrypt like it.
                        File.WriteAllText("Courses/" + curriculum_name, content);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error: " + ex.Message);
                        // A failed download only warns. The read below still runs and uses any
                        // catalogue left on disk from an earlier run, or fails with its own
                        // message if there is none.
                        MessageBox.Show("'" + curriculum_name + "'" + GlobalResource.GetString("文件获取失败！"), GlobalResource.GetString("提示"));
                    }
                    finally
                    {
                        wb.Dispose();
                    }
                }

                try
                {
                    string filePath = "Courses/" + curriculum_name;

                    // Only property names are taken here; the course bodies are read again in the
                    // build loop below.
                    string text = EncryptStringHelper.Decrypt(File.ReadAllText(filePath), "<course-file-password>");
                    // 解析 JSON 字符串
                    JObject o = JObject.Parse(text);
                    // 遍历所有属性
                    foreach (JProperty property in o.Properties())
                    {
                        // CourseNumList is static and not cleared, so each further call of
                        // refreshTreeview appends the same ids again.
                        CourseNumList.Add(property.Name);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: " + ex.Message);
                    MessageBox.Show("'" + curriculum_name + "'" + GlobalResource.GetString("文件读取时发生了错误！"), GlobalResource.GetString("提示"));
                }
            }

            try
            {
                string content;
                if (!CommonConst.IS_TRIAL)
                {
                    // Both builds parse the same object layout; only the source file differs.
                    content = EncryptStringHelper.Decrypt(File.ReadAllText("Courses/courses.json"), "<course-file-password>");
                }
                else
                {
                    content = EncryptStringHelper.Decrypt(File.ReadAllText("Courses/" + curriculum_name), "<course-file-password>");
                }

                treeView1.Nodes.Clear();
                // Each property is one course: its key is the course id matched against
                // CourseNumList, and its value carries the metadata and media read below.
                foreach (KeyValuePair<string, JToken> item in JObject.Parse(content))
                {
                    string id = item.Key;
                    JToken courseJson = item.Value;

                    string name = courseJson["name"].Value<string>();
                    string image = courseJson["image"].Value<string>();
                    string company = courseJson["company"].Value<string>();
                    string desc = courseJson["desc"].Value<string>();
                    string author = courseJson["author"].Value<string>();
                    string date = courseJson["date"].Value<string>();
                    // Permission flags are optional and default to the string "false". Watermark
                    // and page links default to an empty string, which later means no watermark
                    // and no menu entry.
                    string pdf_enable_save = courseJson["pdf_enable_save"] != null ? courseJson["pdf_enable_save"].Value<string>() : "false";
                    string pdf_enable_print = courseJson["pdf_enable_print"] != null ? courseJson["pdf_enable_print"].Value<string>() : "false";
                    string pic_enable_save = courseJson["pic_enable_save"] != null ? courseJson["pic_enable_save"].Value<string>() : "false";
                    string pic_enable_print = courseJson["pic_enable_print"] != null ? courseJson["pic_enable_print"].Value<string>() : "false";
                    string pdf_watermark = courseJson["pdf_watermark"] != null ? courseJson["pdf_watermark"].Value<string>() : "";
                    string official_page = courseJson["official_page"] != null ? courseJson["official_page"].Value<string>() : "";
                    string teacher_page = courseJson["teacher_page"] != null ? courseJson["teacher_page"].Value<string>() : "";
                    JObject attr = courseJson["attr"].Value<JObject>();
                    int attr_0 = attr["a0"].Value<int>();
                    int attr_1 = attr["a1"].Value<int>();


                    List<string> categoryList = new List<string>();
                    List<string> categoryNameList = new List<string>();
                    // categoryList keeps category keys and categoryNameList the display names at
                    // matching indexes, in catalogue order. For {"c1":"Intro","c2":"Labs"}, index
                    // 0 is c1/Intro and index 1 is c2/Labs.
                    if (courseJson["category"] != null)
                    {
                        JObject category = courseJson["category"].Value<JObject>();
                        foreach (JProperty categoryProperty in category.Properties())
                        {
                            categoryList.Add(categoryProperty.Name);
                            categoryNameList.Add(categoryProperty.Value.ToString());
                        }
                    }
                    // Media objects are built once per course and reused for every category pass
                    // below.
                    var media_list = new List<Media>();
                    foreach (JToken mediaToken in courseJson["media"].Value<JArray>())
                    {
                        var jo = (JObject)mediaToken;

                        string title = jo["title"].Value<string>();
                        string imageItem = jo["image"].Value<string>();
                        string file = jo["file"].Value<string>();
                        string type = jo["type"].Value<string>();
                        string category = "";
                        if (jo["category"] != null)
                        {
                            category = jo["category"].Value<string>();
                        }
                        else
                        {
                            // A media item without its own category falls into the first category
                            // key, so in the example above it is listed under Intro. With no
                            // categories it stays empty, and the flat layout ignores it.
                            if (categoryList.Count != 0)
                            {
                                category = categoryList[0];
                            }
                        }
                        string piclistfiles = "";
                        if (jo["piclistfiles"] != null)
                        {
                            piclistfiles = jo["piclistfiles"].Value<string>();
                        }
                        else
                        {
                            if (categoryList.Count != 0)
                            {
                                piclistfiles = "";
                            }
                        }
                        Media media = new Media(title, imageItem, file, type, category, piclistfiles);
                        media_list.Add(media);
                    }


                    //匹配的课程才显示
                    for (int i = 0; i < CourseNumList.Count; i++)
                    {
                        // Linear search of the id list; the course is built on the first match, so
                        // catalogue order, not list order, sets the node order.
                        if (CourseNumList[i].Equals(id))
                        {
                            Course course = new Course(id, name, image, company, desc, author, date, pdf_enable_save, pdf_enable_print, pic_enable_save, pic_enable_print, pdf_watermark, official_page, teacher_page, attr_0, attr_1, media_list);

                            TreeNode tnCourse_module = new TreeNode(course.Name);

                            // The course node Tag keeps the permission flags, watermark and page
                            // links. The click handler reaches it through a courseware node's
                            // Parent or Parent.Parent, and the right-click menu reads its page
                            // links.
                            CourseNodeData courseNode_Tag = new CourseNodeData()
                            {
                                CourseId = course.CourseId,
                                PdfEnableSave = course.PdfEnableSave,
                                PdfEnablePrint = course.PdfEnablePrint,
                                PicEnableSave = course.PicEnableSave,
                                PicEnablePrint = course.PicEnablePrint,
                                PdfWaterMark = course.PdfWaterMark,
                                OfficialPage = course.OfficialPage,
                                TeacherPage = course.TeacherPage
                            };
                            tnCourse_module.Tag = courseNode_Tag;
                            tnCourse_module.ToolTipText = desc;


                            // The node whose title equals the localized 备课入口 text gets the frog
                            // icon; both click branches single it out by the same text.
                            if (tnCourse_module.Text == GlobalResource.GetString("备课入口"))
                            {
                                tnCourse_module.ImageIndex = CommonConst.ICON_FROG;
                                tnCourse_module.SelectedImageIndex = CommonConst.ICON_FROG;
                            }


                            treeView1.Nodes.Add(tnCourse_module);

                            // A course starts LightGray when its id folder is missing under
                            // Courses, which the click handlers read as not downloaded. A url item
                            // or a usable category below can turn it black again.
                            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "Courses\\" + course.CourseId))
                            {
                                tnCourse_module.ForeColor = Color.LightGray;
                            }

                            // Without categories, every media item becomes a direct child of the
                            // course, in catalogue order.
                            if (categoryList.Count == 0)
                            {
                                for (int a = 0; a < media_list.Count; a++)
                                {
                                    Media media = media_list[a];
                                    TreeNode tnCourseware_module = new TreeNode(media.Title.ToString());
                                    CoursewareNodeData courseWare_Tag = new CoursewareNodeData()
                                    {
                                        FileName = media.File.ToString(),
                                        Type = media.Type.ToString(),
                                        PicListFiles = media.PicListFiles
                                    };
                                    tnCourseware_module.Tag = courseWare_Tag;


                                    tnCourseware_module.ImageIndex = getIconIndexByFileType(media.Type.ToString());
                                    tnCourseware_module.SelectedImageIndex = getIconIndexByFileType(media.Type.ToString());


                                    tnCourse_module.Nodes.Add(tnCourseware_module);

                                    // Links need no local file, so a url item is shown as
                                    // available and marks its course black too.
                                    if (courseWare_Tag.Type == "url")
                                    {
                                        tnCourseware_module.ForeColor = Color.Black;
                                        tnCourseware_module.Parent.ForeColor = Color.Black;
                                        //改父节点颜色
                                    }
                                    else
                                    {
                                        // A piclist names a folder of pictures, so its presence is
                                        // checked with Directory.Exists; any other type is a
                                        // single file.
                                        if (courseWare_Tag.Type != "piclist")
                                        {
                                            if (!File.Exists(AppDomain.CurrentDomain.BaseDirectory + "Courses\\" + media.File))
                                            {
                                                tnCourseware_module.ForeColor = Color.LightGray;
                                            }
                                        }
                                        else
                                        {
                                            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "Courses\\" + media.File))
                                            {
                                                tnCourseware_module.ForeColor = Color.LightGray;
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Each category becomes a folder node tagged with the string
                                // "category". The whole media list is scanned once per category,
                                // keeping items whose category key equals it, so an item whose
                                // category matches no key is never shown.
                                for (int a = 0; a < categoryList.Count; a++)
                                {
                                    //静态加载类别不行，要根据课程类型过滤
                                    TreeNode tnCourseware_module_category = new TreeNode(categoryNameList[a].ToString());
                                    tnCourseware_module_category.Tag = "category";
                                    tnCourseware_module_category.ImageIndex = CommonConst.ICON_FOLDER;
                                    tnCourseware_module_category.SelectedImageIndex = CommonConst.ICON_FOLDER;
                                    tnCourse_module.Nodes.Add(tnCourseware_module_category);

                                    // checkNull stays true until an item in this category is found
                                    // usable: a url, an existing file or an existing piclist
                                    // folder. For a category with one missing file and one present
                                    // file, it ends false.
                                    bool checkNull = true;
                                    for (int b = 0; b < media_list.Count; b++)
                                    {
                                        Media media = media_list[b];
                                        TreeNode tnCourseware_module = new TreeNode(media.Title.ToString());
                                        CoursewareNodeData courseWare_Tag = new CoursewareNodeData()
                                        {
                                            FileName = media.File.ToString(),
                                            Type = media.Type.ToString(),
                                            PicListFiles = media.PicListFiles
                                        };
                                        tnCourseware_module.Tag = courseWare_Tag;


                                        tnCourseware_module.ImageIndex = getIconIndexByFileType(media.Type.ToString());
                                        tnCourseware_module.SelectedImageIndex = getIconIndexByFileType(media.Type.ToString());

                                        //必须类型一致
                                        if (media.Category.ToString() == categoryList[a].ToString())
                                        {
                                            tnCourseware_module_category.Nodes.Add(tnCourseware_module);

                                            if (courseWare_Tag.Type == "url")
                                            {
                                                tnCourseware_module.ForeColor = Color.Black;
                                                tnCourseware_module.Parent.ForeColor = Color.Black;
                                                // A url item under a category sits two levels down,
                                                // so both the category and the course are made
                                                // black.
                                                tnCourseware_module.Parent.Parent.ForeColor = Color.Black;
                                                checkNull = false;
                                                //改父节点颜色
                                            }
                                            else
                                            {
                                                if (courseWare_Tag.Type != "piclist")
                                                {
                                                    if (!File.Exists(AppDomain.CurrentDomain.BaseDirectory + "Courses\\" + media.File))
                                                    {
                                                        tnCourseware_module.ForeColor = Color.LightGray;
                                                    }
                                                    else
                                                    {
                                                        checkNull = false;
                                                    }
                                                }
                                                else
                                                {
                                                    if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "Courses\\" + media.File))
                                                    {
                                                        tnCourseware_module.ForeColor = Color.LightGray;
                                                    }
                                                    else
                                                    {
                                                        checkNull = false;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // A category with no usable item is greyed, so a left click on
                                    // it only points to the download menu. Any usable item turns
                                    // both the category and its course black.
                                    if (checkNull == true)
                                    {
                                        tnCourseware_module_category.ForeColor = Color.LightGray;
                                    }
                                    else
                                    {
                                        tnCourse_module.ForeColor = Color.Black;
                                        tnCourseware_module_category.ForeColor = Color.Black;
                                    }
                                }
                            }
                            // A course number listed twice (a trial catalogue read again) adds the course once.
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                MessageBox.Show(GlobalResource.GetString("Json文件解析错误，请在程序启动后从课程管理中心重新选择课程！"), GlobalResource.GetString("提示"));
            }
        }

        // 定义一个类来存储文件路径信息
        private class DownloadUserState
        {
            public TreeNode Node { get; set; }
            public string LocalFilePath { get; set; }
            public bool ShouldEncrypt { get; set; }
        }




        // 根据课件类型分配图标索引
        private int getIconIndexByFileType(string type)
        {
            // Chapter types are first mapped to a base type: ChapterVideo to mp4, ChapterImg to
            // pic and ChapterLink to url. Every comparison lowercases the type, so the type must
            // not be null.
            if (type.ToLower().Equals("chaptervideo"))
            {
                type = "mp4";
            }
            else if (type.ToLower().Equals("chapterimg"))
            {
                type = "pic";
            }
            else if(type.ToLower().Equals("chapterlink"))
            {
                type = "url";
            }



            if (type.ToLower() == "mp4")
            {
                return CommonConst.ICON_VIDEO;
            }
            else if (type.ToLower() == "pdf")
            {
                return CommonConst.ICON_PDF;
            }
            else if (type.ToLower() == "piclist")
            {
                return CommonConst.ICON_PICLIST;
            }
            else if (type.ToLower() == "pic" || type.ToLower() == "png" || type.ToLower() == "jpg" || type.ToLower() == "gif" || type.ToLower() == "bmp")
            {
                return CommonConst.ICON_PIC;
            }
            else if (type.ToLower() == "word" || type.ToLower() == "docx" || type.ToLower() == "doc")
            {
                return CommonConst.ICON_WORD;
            }
            else if (type.ToLower() == "powerpoint" || type.ToLower() == "pptx" || type.ToLower() == "ppt")
            {
                return CommonConst.ICON_PPT;
            }
            else if (type.ToLower() == "excel" || type.ToLower() == "xlsx" || type.ToLower() == "xls")
            {
                return CommonConst.ICON_EXCEL;
            }
            else if (type.ToLower() == "text" || type.ToLower() == "txt")
            {
                return CommonConst.ICON_TXT;
            }
            else if (type.ToLower() == "url")
            {
                return CommonConst.ICON_URL;
            }

            // Anything unmatched, such as "zip", gets the no-type icon rather than an error.
            return CommonConst.ICON_NONE;  // 默认图标
        }

        // 判断路径是否位于指定目录之内
        private static bool IsPathInsideFolder(string folderPath, string path)
        {
            try
            {
                // The folder is normalised to a full path ending in exactly one separator, so
                // C:\App\Courses becomes C:\App\Courses\. A sibling such as C:\App\CoursesOld\x
                // therefore does not count as inside it.
                string root = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(path);
                // GetFullPath resolves '..' segments: Courses\..\x.mp4 becomes C:\App\x.mp4, fails
                // the prefix test and yields false. The second test accepts the folder itself, and
                // both tests ignore case.
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // A path that GetFullPath rejects, such as one with invalid characters, counts as
                // outside.
                return false;
            }
        }

        /// <summary>
        /// Left clicks open courseware and right clicks build a context menu, both judging
        /// availability by the LightGray colour and node type by the Tag.
        /// </summary>
        private void treeView1_MouseDown(object sender, MouseEventArgs e)
        {
            // A None button value is accepted alongside the left button; it takes the currently
            // selected node instead of hit-testing the coordinates.
            if (e.Button == MouseButtons.Left || (int)e.Button == 0)
            {
                lblProgress.Text = GlobalResource.GetString("蜂堡课程平台");
                TreeNode treenode = null;
                if ((int)e.Button == 0)
                {
                    treenode = this.treeView1.SelectedNode;
                }
                else
                {
                    treenode = this.treeView1.GetNodeAt(e.X, e.Y);
                }

                if (treenode == null)
                {
                    return;
                }

                // Top-level nodes are courses. A greyed course is only selected, the desktop is
                // reset and, when online, a download hint is shown; nothing opens.
                if (treenode.Parent == null)
                {
                    if (treenode.ForeColor == Color.LightGray)
                    {
                        treeView1.SelectedNode = treenode;
                        InitializeDesktop();

                        if (treenode.Text != GlobalResource.GetString("备课入口") && !IsOffline)
                        {
                            lblProgress.Text = GlobalResource.GetString("点击鼠标右键可下载");
                        }
                        return;
                    }
                }
                else if (treenode.Tag.ToString() == "category")
                {
                    // Category folders carry the string Tag "category" and open nothing; a greyed
                    // one only gets the same hint.
                    if (treenode.ForeColor == Color.LightGray)
                    {
                        treeView1.SelectedNode = treenode;
                        InitializeDesktop();
                        if (!IsOffline)
                        {
                            lblProgress.Text = GlobalResource.GetString("点击鼠标右键可下载");
                        }
                        return;
                    }
                }
                else
                {
                    // Any other node is a courseware leaf whose Tag is a CoursewareNodeData.
                    InitializeDesktop();
                    //加载课件
                    CoursewareNodeData courseWareTag = treenode.Tag as CoursewareNodeData;

                    treeView1.SelectedNode = treenode;

                    if (treenode.ForeColor == Color.LightGray)
                    {
                        if (!IsOffline)
                        {
                            lblProgress.Text = GlobalResource.GetString("点击鼠标右键可下载");
                        }
                        return;
                    }

                    // Links are played straight away, with no file to decrypt.
                    if (courseWareTag.Type == "url")
                    {
                        PlayCourseware(treenode);

                        return;
                    }
                    else
                    {
                        int decryptResult = 0;
                        string fileName = courseWareTag.FileName;
                        string untreatedFolderPath = System.IO.Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "/Courses/" + fileName;
                        string coursesFolderPath = System.IO.Path.GetDirectoryName(System.AppDomain.CurrentDomain.BaseDirectory) + "/Courses";
                        // FileName comes from the catalogue; a name that resolves outside the
                        // Courses folder makes the click do nothing.
                        if (!IsPathInsideFolder(coursesFolderPath, untreatedFolderPath))
                        {
                            return;
                        }

                        //虚拟化后转变位置
                        string treatedFolderPath = GetTempFileFullPath(untreatedFolderPath);

                        // A file is decrypted into its temporary location only when that copy does
                        // not exist yet. A second click reuses the copy; decryptResult then stays
                        // 0, which still lets playback run.
                        if (courseWareTag.Type != "piclist")
                        {
                            if (!File.Exists(treatedFolderPath))
                            {
                                string error;
                                // XorFile returns -1 on failure and fills error; the message is
                                // shown and the click stops without playing.
                                decryptResult = FileEncryption3.XorFile(untreatedFolderPath, treatedFolderPath, out error);
                                if (decryptResult != -1)
                                {
                                    if (System.IO.Path.GetExtension(untreatedFolderPath).IndexOf("pdf") != -1)
                                    {
                                        // The watermark lives on the course node, two levels up
                                        // when the item sits in a category and one level up
                                        // otherwise. An empty watermark leaves the PDF as is.
                                        string pdfWaterMarkStr = ((treenode.Parent.Parent != null ? treenode.Parent.Parent : treenode.Parent).Tag as CourseNodeData).PdfWaterMark;
                                        if (!pdfWaterMarkStr.Equals(""))
                                        {
                                            ToolFunctions.AddWaterMarkToPDF(treatedFolderPath, pdfWaterMarkStr);
                                        }
                                    }
                                }
                                else
                                {

                                    MessageBox.Show("FileEncryption3.XorFile()" + GlobalResource.GetString("调用失败！") + error, GlobalResource.GetString("提示"));
                                    return;
                                }
                            }
                        }

                        else if (courseWareTag.Type == "piclist")
                        {
                            string piclistfiles = courseWareTag.PicListFiles;
                            // PicListFiles is a '|'-separated list of picture names inside the
                            // piclist folder, each decrypted to its own temporary copy;
                            // "a.jpg|b.jpg" gives two files.
                            string[] picnames = piclistfiles.Split('|');

                            foreach (string picname in picnames)
                            {
                                string untreatedFilePath = untreatedFolderPath + "/" + picname;
                                // Each picture must stay inside the piclist folder; one name
                                // escaping it ends the whole click before playback.
                                if (!IsPathInsideFolder(untreatedFolderPath, untreatedFilePath))
                                {
                                    return;
                                }
                                string treatedFilePath = GetTempFileFullPath(untreatedFilePath);

                                if (!File.Exists(treatedFilePath))
                                {
                                    string error;
                                    decryptResult = FileEncryption3.XorFile(untreatedFilePath, treatedFilePath, out error);
                                    if (decryptResult != -1)
                                    {
                                        if (System.IO.Path.GetExtension(untreatedFolderPath).IndexOf("pdf") != -1)
                                        {
                                            string pdfWaterMarkStr = ((treenode.Parent.Parent != null ? treenode.Parent.Parent : treenode.Parent).Tag as CourseNodeData).PdfWaterMark;
                                            if (!pdfWaterMarkStr.Equals(""))
                                            {
                                                ToolFunctions.AddWaterMarkToPDF(treatedFolderPath, pdfWaterMarkStr);
                                            }

                                        }
                                    }
                                    else
                                    {

                                        MessageBox.Show("FileEncryption3.XorFile()" + GlobalResource.GetString("调用失败！") + error, GlobalResource.GetString("提示"));
                                        return;
                                    }

                                }
                            }
                        }

                        //解密完成后播放
                        if (decryptResult != -1)
                        {
                            // Reached only when no decryption failed, since each failure returns
                            // earlier.
                            PlayCourseware(treenode);
                        }
                    }
                }
            }
            else if (e.Button == MouseButtons.Right)
            {
                TreeNode treenode = this.treeView1.GetNodeAt(e.X, e.Y);
                // The menu is cleared first so that a menu built for an earlier node never shows
                // for an empty area or for the 备课入口 node.
                treeView1.ContextMenu = null;
                if (treenode == null)
                {
                    return;
                }
                else if (treenode.Text == GlobalResource.GetString("备课入口"))
                {
                    return;
                }
                else
                {
                    if (treenode.Parent == null)
                    {
                        treeView1.SelectedNode = treenode;

                        // Courses get a download item worded by availability. Official-page and
                        // teacher-page items appear only when those links are non-empty, with a
                        // separator added only if at least one of them is present.
                        ContextMenu cm = new ContextMenu();
                        CourseNodeData courseNodeData = treenode.Tag as CourseNodeData;

                        MenuItem menuItem = new MenuItem();
                        MenuItem menuOfficialItem = new MenuItem();
                        MenuItem menuTeacherItem = new MenuItem();

                        if (treenode.ForeColor == Color.LightGray)
                        {
                            menuItem.Text = GlobalResource.GetString("下载该课程");

                            //MenuItem 1 官网
                            menuOfficialItem.Text = (courseNodeData.OfficialPage != "" ? GlobalResource.GetString("进入课程官网") : "");
                            //MenuItem 2 教师空间
                            menuTeacherItem.Text = (courseNodeData.TeacherPage != "" ? GlobalResource.GetString("进入教师学习中心") : "");
                        }
                        else
                        {
                            menuItem.Text = GlobalResource.GetString("重新下载该课程");

                            //MenuItem 1 官网
                            menuOfficialItem.Text = (courseNodeData.OfficialPage != "" ? GlobalResource.GetString("进入课程官网") : "");
                            //MenuItem 2 教师空间
                            menuTeacherItem.Text = (courseNodeData.TeacherPage != "" ? GlobalResource.GetString("进入教师学习中心") : "");
                        }


                        menuItem.Click += new System.EventHandler(miDownloadFolder_Click);
                        cm.MenuItems.Add(menuItem);

                        if (menuOfficialItem.Text != "" || menuTeacherItem.Text != "")
                        {
                            cm.MenuItems.Add("-");
                        }
                        if (menuOfficialItem.Text != "")
                        {
                            menuOfficialItem.Click += new System.EventHandler(miOfficialPage_Click);
                            cm.MenuItems.Add(menuOfficialItem);
                        }
                        if (menuTeacherItem.Text != "")
                        {
                            menuTeacherItem.Click += new System.EventHandler(miTeacherPage_Click);
                            cm.MenuItems.Add(menuTeacherItem);
                        }



                        // Offline, the menu is built but never attached, so a right click shows
                        // nothing.
                        if (!IsOffline)
                        {
                            treeView1.ContextMenu = cm;
                        }
                        return;
                    }
                    else if (treenode.Tag.ToString() == "category")
                    {
                        treeView1.SelectedNode = treenode;

                        ContextMenu cm = new ContextMenu();
                        MenuItem menuItem = new MenuItem();
                        if (treenode.ForeColor == Color.LightGray)
                        {
                            menuItem.Text = GlobalResource.GetString("下载该目录");
                        }
                        else
                        {
                            menuItem.Text = GlobalResource.GetString("重新下载该目录");
                        }
                        menuItem.Click += new System.EventHandler(miDownloadFolder_Click);
                        cm.MenuItems.Add(menuItem);
                        if (!IsOffline)
                        {
                            treeView1.ContextMenu = cm;
                        }
                        return;
                    }
                    else
                    {
                        treeView1.SelectedNode = treenode;

                        ContextMenu cm = new ContextMenu();
                        MenuItem menuItem = new MenuItem();
                        if (treenode.ForeColor == Color.LightGray)
                        {
                            menuItem.Text = GlobalResource.GetString("下载该课件");
                        }
                        else
                        {
                            menuItem.Text = GlobalResource.GetString("重新下载该课件");
                        }
                        menuItem.Click += new System.EventHandler(miDownloadFile_Click);
                        // Url courseware gets no download item, so the menu attached for it is
                        // empty.
                        if ((treenode.Tag as CoursewareNodeData).Type != "url")
                        {
                            cm.MenuItems.Add(menuItem);
                        }

                        if (!IsOffline)
                        {
                            treeView1.ContextMenu = cm;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collapses the whole tree, then selects the first node whose text equals targetText and
        /// expands only the chain from it up to its root. If no node matches, the tree is left as
        /// it is.
        /// </summary>
        private void ExpandOnlyOneNode(TreeView tv, string targetText)
        {
            TreeNode targetNode = FindTreeNode(tv.Nodes, targetText);

            // 如果找到了目标节点
            if (targetNode != null)
            {
                // 折叠所有其他节点
                CollapseAllNodes(tv.Nodes);

                // 展开从根节点到目标节点路径上的所有节点
                for (var node = targetNode; node != null; node = node.Parent)
                {
                    node.Expand();
                }

                // 高亮并滚动到视口
                tv.SelectedNode = targetNode;
                targetNode.EnsureVisible();

                // 当 TreeView 失去焦点时保持节点高亮
                tv.HideSelection = false;
                tv.Select();
                targetNode.TreeView.Focus();
            }
        }

        /// <summary>
        /// Recurses into children even when their parent is already collapsed, so nodes at every
        /// depth end up collapsed.
        /// </summary>
        private void CollapseAllNodes(TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                node.Collapse();
                CollapseAllNodes(node.Nodes);
            }
        }

        /// <summary>
        /// Pre-order search: a node is checked before its children and the first match returns, so
        /// among duplicate texts the earlier one in that order wins; null means no match.
        /// </summary>
        private TreeNode FindTreeNode(TreeNodeCollection nodes, string key)
        {
            foreach (TreeNode node in nodes)
            {
                if (node.Text == key)
                {
                    return node;
                }

                TreeNode result = FindTreeNode(node.Nodes, key);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }


        /// <summary>
        /// Plain data holders with no logic here; ResponseData carries a Ret string and an array of
        /// these items.
        /// </summary>
        public class DataItem
        {
            public Int32 Id { get; set; }
            public string VersionNum { get; set; }
            public DateTime ReleaseDate { get; set; }
            public string ForceUpdate { get; set; }
        }

        public class ResponseData
        {
            public string Ret { get; set; }
            public DataItem[] Data { get; set; }
        }

        /// <summary>
        /// Binary-serializable mirror of a TreeNode: text, image index, colour as a string and the
        /// Tag object, with children in Nodes.
        /// </summary>
        [Serializable]
        public class SerializableTreeNode
        {
            public string Text { get; set; }
            public List<SerializableTreeNode> Nodes { get; set; }
            public object Tag { get; set; }
            public int ImageIndex { get; set; }

            // 添加属性来序列化 ForeColor 和类型信息
            public string ForeColorName { get; set; }
            public string TagTypeName { get; set; }



            /// <summary>
            /// Nodes starts as an empty list, so conversion and restore can add children without
            /// null checks.
            /// </summary>
            public SerializableTreeNode()
            {
                Nodes = new List<SerializableTreeNode>();
            }
        }

        /// <summary>
        /// Converts the tree to SerializableTreeNode objects and back, and writes or reads them
        /// with BinaryFormatter.
        /// </summary>
        public static class TreeSerializationHelper
        {
            // 只允许树文件中出现的类型
            private sealed class TreeNodeBinder : SerializationBinder
            {
                /// <summary>
                /// Only these types may be rebuilt when loading; any other type name in the stream
                /// raises SerializationException and stops the load. The three node-data types
                /// cover object Tags, and string covers the "category" tags.
                /// </summary>
                private static readonly Type[] AllowedTypes =
                {
                    typeof(SerializableTreeNode),
                    typeof(List<SerializableTreeNode>),
                    typeof(SerializableTreeNode[]),
                    typeof(CourseNodeData),
                    typeof(CoursewareNodeData),
                    typeof(NodeData),
                    typeof(string)
                };

                /// <summary>
                /// The match uses the full type name alone; assemblyName is not consulted.
                /// </summary>
                public override Type BindToType(string assemblyName, string typeName)
                {
                    foreach (Type type in AllowedTypes)
                    {
                        if (type.FullName == typeName)
                        {
                            return type;
                        }
                    }
                    throw new SerializationException("Unexpected type in tree file: " + typeName);
                }
            }

            // 将TreeNode及其子节点转换为SerializableTreeNode
            public static SerializableTreeNode ConvertToSerializable(TreeNodeCollection nodes)
            {
                // A root without text holds the top-level nodes, so a tree with several courses
                // fits in one object; RestoreTreeView skips that root again.
                SerializableTreeNode rootSerializableNode = new SerializableTreeNode();
                foreach (TreeNode node in nodes)
                {
                    rootSerializableNode.Nodes.Add(ConvertNode(node));
                }
                return rootSerializableNode;
            }

            // 辅助方法，用于递归转换单个节点及其子节点
            private static SerializableTreeNode ConvertNode(TreeNode node)
            {
                // Known colours are stored by name ("LightGray") and others as HTML hex. A
                // restored LightGray node therefore compares equal to Color.LightGray, which the
                // click handlers rely on. The Tag object is stored as is and must be serializable
                // for BinaryFormatter.
                var serializableNode = new SerializableTreeNode
                {
                    Text = node.Text,
                    ImageIndex = node.ImageIndex,
                    ForeColorName = node.ForeColor.IsKnownColor ? node.ForeColor.Name : ColorTranslator.ToHtml(node.ForeColor),
                    Tag = node.Tag, // 注意这里假设Tag是可序列化的
                    TagTypeName = node.Tag?.GetType().FullName
                };

                foreach (TreeNode childNode in node.Nodes)
                {
                    serializableNode.Nodes.Add(ConvertNode(childNode));
                }

                return serializableNode;
            }

            public static void RestoreTreeView(TreeView treeView, SerializableTreeNode rootNode)
            {
                // Existing nodes are dropped first, so restoring replaces the tree rather than
                // merging into it.
                treeView.Nodes.Clear(); // 清除现有节点
                foreach (SerializableTreeNode serializableNode in rootNode.Nodes)
                {
                    treeView.Nodes.Add(RestoreNode(serializableNode));
                }
            }

            private static TreeNode RestoreNode(SerializableTreeNode serializableNode)
            {
                // Only Text, ImageIndex, ForeColor and Tag are set on the rebuilt node, and
                // children are added recursively in stored order.
                TreeNode node = new TreeNode(serializableNode.Text)
                {
                    ImageIndex = serializableNode.ImageIndex,
                    ForeColor = TryParseColor(serializableNode.ForeColorName),
                    Tag = serializableNode.Tag
                };

                // 递归恢复子节点...
                foreach (SerializableTreeNode childSerializableNode in serializableNode.Nodes)
                {
                    node.Nodes.Add(RestoreNode(childSerializableNode));
                }

                return node;
            }

            // 尝试解析颜色，如果失败则返回默认颜色
            private static Color TryParseColor(string colorName)
            {
                // Null or empty gives black. A string starting with '#' is read as HTML hex and
                // anything else as a colour name; a hex string that FromHtml cannot parse falls
                // back to black through the catch.
                try
                {
                    // 检查是否是十六进制颜色值
                    if (string.IsNullOrEmpty(colorName))
                    {
                        return Color.Black;
                    }
                    else if (colorName.StartsWith("#"))
                    {
                        return ColorTranslator.FromHtml(colorName);
                    }
                    else
                    {
                        return Color.FromName(colorName); // 直接使用颜色名称字符串
                    }
                }
                catch
                {
                    return Color.Black; // 解析失败时返回默认颜色
                }
            }




            // 保存TreeView到文件
            public static void SaveTreeToFile(TreeView treeView, string filePath)
            {
                SerializableTreeNode rootSerializableNode = ConvertToSerializable(treeView.Nodes);
                // FileMode.Create overwrites any existing file, so each save replaces the previous
                // tree.
                using (FileStream fs = System.IO.File.Open(filePath, FileMode.Create))
                {
                    BinaryFormatter bf = new BinaryFormatter();
                    bf.Serialize(fs, rootSerializableNode);
                }
            }

            // 从文件加载并恢复TreeView
            public static void LoadTreeFromFile(TreeView treeView, string filePath)
            {
                // A missing file leaves the tree untouched. A disallowed type makes Deserialize
                // throw before RestoreTreeView clears anything.
                if (System.IO.File.Exists(filePath))
                {
                    using (FileStream fs = System.IO.File.Open(filePath, FileMode.Open))
                    {
                        BinaryFormatter bf = new BinaryFormatter();
                        // The binder is set before Deserialize so that every type name in the
                        // stream passes through the allow list.
                        bf.Binder = new TreeNodeBinder();
                        SerializableTreeNode rootSerializableNode = (SerializableTreeNode)bf.Deserialize(fs);
                        RestoreTreeView(treeView, rootSerializableNode);
                    }
                }
            }
        }


        public partial class DownloadHandler : IDownloadHandler
        {

            private MainForm mainForm;

            public DownloadHandler(MainForm mainForm)
            {
                this.mainForm = mainForm;
            }

            /// <summary>
            /// Returning true allows every download the browser asks about, whatever the URL or
            /// request method.
            /// </summary>
            public bool CanDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, string url, string requestMethod)
            {
                return true;
            }
        }
    }

}
