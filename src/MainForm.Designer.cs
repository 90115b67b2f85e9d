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

        public static String COSNUM = null;
        //目录解析函数
        private String ParseFilesAndGetFirstCOSNUM(string directoryPath)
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
                    string COSNUM = parts[0].Trim();
                    cosnumList.Add(COSNUM);
                }
            }
            return cosnumList.Distinct().ToList();
        }

        private int ParseFilesAndGetNormeroCount(String NormeroType, string directoryPath)
        {

            HashSet<string> ALLCOSNUMset = new HashSet<string>();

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
                foreach (string ccosnum in cosnumList)
                {
                    // 确保文件名包含足够的部分来访问索引0、2、3、5
                    if (parts.Length >= 6 && parts[0].Trim() == ccosnum && parts[1].Trim() == NormeroType)
                    {
                        string COSNUM = parts[2].Trim();
                        if (!string.IsNullOrWhiteSpace(COSNUM))
                        {
                            ALLCOSNUMset.Add(COSNUM);
                        }                        
                    }
                }
            }
            return ALLCOSNUMset.Count;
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
