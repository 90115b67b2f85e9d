using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CoursePlayer.Tests
{
    /// <summary>
    /// Opens MainForm the way Program does after a sign-in: the statics that LoginFormByQr sets,
    /// then the form itself.
    /// </summary>
    public static class Session
    {
        public const string RegistryKey = "Software\\Jallatra\\蜂堡课程平台";

        /// <summary>A machine where the program has never run: no courses, caches or settings.</summary>
        public static void CleanData()
        {
            foreach (string folder in new[] { "Courses", "Courses_Series_Definition", "TreeCache", MainForm.AppTempFolder })
            {
                if (folder != "" && Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            Registry.CurrentUser.DeleteSubKeyTree(RegistryKey, false);
            Registry.CurrentUser.DeleteSubKeyTree("Software\\Jallatra\\大秋助教", false);
            Registry.CurrentUser.DeleteSubKeyTree("Software\\Jallatra\\CloudDisk", false);
        }

        /// <summary>Answers the course management centre by choosing the entry at index, or Cancel.</summary>
        public static void ChooseInCurriculumCenter(int index)
        {
            Ui.OnDialog = form =>
            {
                if (form is CurriculumCenterForm && index >= 0)
                {
                    Ui.Get<ListBox>(form, "listBox1").SelectedIndex = index;
                    Ui.Get<Button>(form, "btnOK").PerformClick();
                }
                else
                {
                    form.DialogResult = DialogResult.Cancel;
                }
                return true;
            };
        }

        /// <summary>MainForm on a clean machine whose first start chooses the first course series.</summary>
        public static MainForm OpenWithSeries()
        {
            Ui.Reset();
            CleanData();
            ChooseInCurriculumCenter(0);
            return OpenMainForm();
        }

        public static MainForm OpenMainForm(bool offline = false)
        {
            Directory.CreateDirectory("Courses");
            MainForm.IsOffline = offline;
            MainForm.COSNUM = "COS1001";
            MainForm.STAFFID = "8001";
            MainForm.STAFFNAME = "测试教师";
            MainForm.CourseNumList.Clear();
            MainForm.CourseNumList.Add("TEACHER_ENTRY");
            return Ui.Run(() =>
            {
                var form = new MainForm();
                form.Show();
                return form;
            });
        }

        public static void Close(MainForm form)
        {
            // Downloads report on pool threads: let the last ones land before the form goes.
            Label progress = Ui.Get<Label>(form, "lblProgress");
            string last = null;
            while (Ui.Run(() => progress.Text) is string now && now.Contains("下载") && now != last)
            {
                last = now;
                System.Threading.Thread.Sleep(1000);
            }
            // One program, one control service: the next test's MainForm starts its own.
            Ui.Run(() => { Ui.Get<System.Net.HttpListener>(form, "_httpListener")?.Close(); if (!form.IsDisposed) { form.Hide(); form.Dispose(); } });
        }

        public static TreeNode Find(TreeView tree, string text)
        {
            return Ui.Run(() => All(tree.Nodes).First(n => n.Text == text));
        }

        private static IEnumerable<TreeNode> All(TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                yield return node;
                foreach (TreeNode child in All(node.Nodes)) yield return child;
            }
        }

        /// <summary>A left click on a node, as the tree's MouseDown handler gets it.</summary>
        public static void Click(MainForm form, string treeName, string handler, TreeNode node)
        {
            Ui.Run(() =>
            {
                TreeView tree = Ui.Get<TreeView>(form, treeName);
                node.EnsureVisible();
                Rectangle r = node.Bounds;
                Ui.Call(form, handler, tree, new MouseEventArgs(MouseButtons.Left, 1, r.X + 2, r.Y + r.Height / 2, 0));
            });
        }

        /// <summary>A right click on a node, then a click on the menu entry with that text.</summary>
        public static void Menu(MainForm form, string treeName, string handler, TreeNode node, string entry)
        {
            Ui.Run(() =>
            {
                TreeView tree = Ui.Get<TreeView>(form, treeName);
                node.EnsureVisible();
                Rectangle r = node.Bounds;
                Ui.Call(form, handler, tree, new MouseEventArgs(MouseButtons.Right, 1, r.X + 2, r.Y + r.Height / 2, 0));
                tree.ContextMenu.MenuItems.Cast<MenuItem>().First(m => m.Text == entry).PerformClick();
            });
        }

        /// <summary>Sets one of the program's options, as OptionForm saves it.</summary>
        public static void SetOption(string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKey)) key.SetValue(name, value);
        }

        /// <summary>
        /// The PDF watermark needs one of the Windows fonts that ToolFunctions names; a CJK
        /// TrueType font from Debian stands in as simhei.ttf.
        /// </summary>
        public static void InstallWatermarkFont()
        {
            string fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            string target = Path.Combine(fonts, "simhei.ttf");
            if (File.Exists(target)) return;
            Directory.CreateDirectory(fonts);
            File.Copy("/usr/share/fonts/truetype/droid/DroidSansFallbackFull.ttf", target);
        }

        public static IEnumerable<TabPage> Cast(this TabControl.TabPageCollection pages)
        {
            return pages.OfType<TabPage>();
        }
    }
}
