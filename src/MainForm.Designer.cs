using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace CoursePlayer
{
    partial class MainForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.GroupBox groupBoxDownload;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.TreeView treeView1;
        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.TabPage tabPage3;
        private System.Windows.Forms.Button btnRefreshTreeView_P3;
        private System.Windows.Forms.Button btnCourse_P3;
        private System.Windows.Forms.ComboBox comboBox3_P3;
        private System.Windows.Forms.ComboBox comboBox2_P3;
        private System.Windows.Forms.ComboBox comboBox1_P3;
        private System.Windows.Forms.TreeView treeView2_P3;
        private System.Windows.Forms.Button btnNormeroInfo_P3;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.Button btnRefreshTreeView;
        private System.Windows.Forms.Button btnStartCloudDisk;
        private System.Windows.Forms.Button btnStartNormeRo;
        private System.Windows.Forms.Button btnCourse;
        private System.Windows.Forms.ComboBox comboBox3;
        private System.Windows.Forms.ComboBox comboBox2;
        private System.Windows.Forms.Button btnActivity;
        private System.Windows.Forms.ComboBox comboBox1;
        private System.Windows.Forms.TreeView treeView2;
        private System.Windows.Forms.Button btnNormeroInfo;
        private System.Windows.Forms.Label lblProgress;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem 文件ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItem2;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem 未来思维ToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem 下载蜂堡未来思维互动平台ToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem 未来思维学习卡管理ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 未来思维能力测评系统CESToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator menuSeparator_File_1;
        private System.Windows.Forms.ToolStripMenuItem 退出ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 工具ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 大秋助教ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 个性化学习系统ToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator menuSeparator_Tool_1;
        private System.Windows.Forms.ToolStripMenuItem 选项ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 帮助ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 蜂堡产品学习中心ToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator menuSeperator_Help_1;
        private System.Windows.Forms.ToolStripMenuItem 关于蜂堡课程平台ToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem 检测是否有新版本ToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator menuSeperator_Help_2;
        private System.Windows.Forms.ToolStripMenuItem 关于本电脑ToolStripMenuItem;
        private System.Windows.Forms.ImageList imageListMainWnd;
        private System.Windows.Forms.Panel panel2;
        private PdfiumViewer.PdfViewer pdfViewer1;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private System.Windows.Forms.WebBrowser webBrowser1;
        private System.Windows.Forms.ToolStrip toolStrip1;
        private System.Windows.Forms.ToolStripButton toolStripBtnBack;
        private System.Windows.Forms.ToolStripButton toolStripBtnForward;
        private System.Windows.Forms.ToolStripButton toolStripBtnNewWindow;
        private System.Windows.Forms.ToolStripButton toolStripBtnZoomin;
        private System.Windows.Forms.ToolStripButton toolStripBtnZoomout;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
        private System.Windows.Forms.ToolStrip toolStripMainWnd;
        private System.Windows.Forms.ToolStripButton toolStripBtnCurriculumCenter;
        private System.Windows.Forms.ToolStripSeparator separator_Toolbar_1;
        private System.Windows.Forms.ToolStripButton toolStripBtnCardManage;
        private System.Windows.Forms.ToolStripButton toolStripBtnEvaluateManage;
        private System.Windows.Forms.ToolStripSeparator separator_Toolbar_2;
        private System.Windows.Forms.ToolStripButton toolStripBtnShiba;
        private System.Windows.Forms.ToolStripButton toolStripBtnCMS;
        private System.Windows.Forms.ToolStripButton toolStripBtnOption;
        private AxWMPLib.AxWindowsMediaPlayer axWindowsMediaPlayer1;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.PictureBox pictureBox1;

        //目录解析函数
        internal static String ParseFilesAndGetFirstCOSNUM(string directoryPath)
        {

            if (!Directory.Exists(directoryPath))
            {
                MessageBox.Show($"目录不存在：{directoryPath}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            string[] files = Directory.GetFiles(directoryPath);

            foreach (string filePath in files)
            {
                string fileName = Path.GetFileNameWithoutExtension(filePath);
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    continue;
                }
                // 解析文件名
                string[] parts = Regex.Split(fileName, @"(?![^(]*\))-");
                parts = Array.FindAll(parts, part => !string.IsNullOrWhiteSpace(part));
                // 确保文件名包含足够的部分来访问索引0、2、3、5
                if (parts.Length >= 6)
                {
                    COSNUM = parts[0].Trim();
                    break;
                }
            }
            return COSNUM;
        }
        private List<string> ParseFilesAndGetAllCOSNUM(string directoryPath)
        {

            List<string> cosnumList = new List<string>();

            if (!Directory.Exists(directoryPath))
            {
                MessageBox.Show($"目录不存在：{directoryPath}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }

            string[] files = Directory.GetFiles(directoryPath);

            foreach (string filePath in files)
            {
                string fileName = Path.GetFileNameWithoutExtension(filePath);
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    continue;
                }
                // 解析文件名
                string[] parts = Regex.Split(fileName, @"(?![^(]*\))-");
                parts = Array.FindAll(parts, part => !string.IsNullOrWhiteSpace(part));
                // 确保文件名包含足够的部分来访问索引0、2、3、5
                if (parts.Length >= 6)
                {
                    string cosNum = parts[0].Trim();
                    cosnumList.Add(cosNum);
                }
            }
            return cosnumList.Distinct().ToList();
        }

        private int ParseFilesAndGetNormeroCount(String NormeroType, string directoryPath)
        {

            HashSet<string> courseNames = new HashSet<string>();

            if (!Directory.Exists(directoryPath))
            {
                MessageBox.Show($"目录不存在：{directoryPath}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return -1; //错误返回值
            }

            List<string> cosnumList = ParseFilesAndGetAllCOSNUM("TreeCache") ?? new List<string>();

            string[] files = Directory.GetFiles(directoryPath);

            foreach (string filePath in files)
            {
                string fileName = Path.GetFileNameWithoutExtension(filePath);
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    continue;
                }
                // 解析文件名
                string[] parts = Regex.Split(fileName, @"(?![^(]*\))-");
                parts = Array.FindAll(parts, part => !string.IsNullOrWhiteSpace(part));
                foreach (string cosNum in cosnumList)
                {
                    // 确保文件名包含足够的部分来访问索引0、2、3、5
                    if (parts.Length >= 6 && parts[0].Trim() == cosNum && parts[1].Trim() == NormeroType)
                    {
                        string courseName = parts[2].Trim();
                        if (!string.IsNullOrWhiteSpace(courseName))
                        {
                            courseNames.Add(courseName);
                        }                        
                    }
                }
            }
            return courseNames.Count;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
