using System;
using System.Collections.Generic;

namespace CoursePlayer
{
    /// <summary>
    /// 课程目录中的一门课程（courses.json 的一项）
    /// </summary>
    public class Course
    {
        /// <summary>
        /// Values are stored exactly as given, with no parsing or validation. The permission flags
        /// stay strings.
        /// </summary>
        public Course(string courseId, string name, string image, string company, string desc, string author, string date,
            string pdfEnableSave, string pdfEnablePrint, string picEnableSave, string picEnablePrint, string pdfWaterMark,
            string officialPage, string teacherPage, int attr0, int attr1, List<Media> mediaList)
        {
            CourseId = courseId;
            Name = name;
            Image = image;
            Company = company;
            Desc = desc;
            Author = author;
            Date = date;
            PdfEnableSave = pdfEnableSave;
            PdfEnablePrint = pdfEnablePrint;
            PicEnableSave = picEnableSave;
            PicEnablePrint = picEnablePrint;
            PdfWaterMark = pdfWaterMark;
            OfficialPage = officialPage;
            TeacherPage = teacherPage;
            Attr0 = attr0;
            Attr1 = attr1;
            // The caller's list is stored by reference. Later changes to it by the caller show
            // through MediaList.
            MediaList = mediaList;
        }

        public string CourseId { get; }
        public string Name { get; }
        public string Image { get; }
        public string Company { get; }
        public string Desc { get; }
        public string Author { get; }
        public string Date { get; }
        public string PdfEnableSave { get; }
        public string PdfEnablePrint { get; }
        public string PicEnableSave { get; }
        public string PicEnablePrint { get; }
        public string PdfWaterMark { get; }
        public string OfficialPage { get; }
        public string TeacherPage { get; }
        public int Attr0 { get; }
        public int Attr1 { get; }
        /// <summary>
        /// Get-only means the property cannot be reassigned. Items in the list can still be added
        /// or removed.
        /// </summary>
        public List<Media> MediaList { get; }
    }

    /// <summary>
    /// 课程中的一个课件
    /// </summary>
    public class Media
    {
        public Media(string title, string image, string file, string type, string category, string picListFiles)
        {
            Title = title;
            Image = image;
            File = file;
            Type = type;
            Category = category;
            PicListFiles = picListFiles;
        }

        public string Title { get; }
        public string Image { get; }
        public string File { get; }
        public string Type { get; }
        public string Category { get; }
        public string PicListFiles { get; }
    }

    /// <summary>
    /// 课程节点的 Tag
    /// </summary>
    [Serializable]
    public class CourseNodeData
    {
        /// <summary>
        /// These mirror the same-named Course fields and keep the same string values. They are
        /// settable and have a parameterless constructor, unlike Course.
        /// </summary>
        public string CourseId { get; set; }
        public string PdfEnableSave { get; set; }
        public string PdfEnablePrint { get; set; }
        public string PicEnableSave { get; set; }
        public string PicEnablePrint { get; set; }
        public string PdfWaterMark { get; set; }
        public string OfficialPage { get; set; }
        public string TeacherPage { get; set; }
    }

    /// <summary>
    /// 课件节点的 Tag
    /// </summary>
    [Serializable]
    public class CoursewareNodeData
    {
        /// <summary>
        /// These correspond to Media.File, Media.Type and Media.PicListFiles.
        /// </summary>
        public string FileName { get; set; }
        public string Type { get; set; }
        public string PicListFiles { get; set; }
    }

    /// <summary>
    /// 讲堂活动节点（ADT观察记录）的 Tag
    /// </summary>
    [Serializable]
    public class NodeData
    {
        public string CourseId { get; set; }
        public string CalendarId { get; set; }
        public string CourseName { get; set; }
    }

    /// <summary>
    /// 讲堂下拉列表的一项
    /// </summary>
    public class CourseInfo
    {
        /// <summary>
        /// The names match data[].ID, CourseName and CourseNum in the list format returned by
        /// GetPlatformNormero. Keep them aligned with that format.
        /// </summary>
        public string ID { get; set; }
        public string CourseName { get; set; }
        public string CourseNum { get; set; }
    }

    /// <summary>
    /// 讲堂分类（getCalendarType 的一项）
    /// </summary>
    public class TypeInfo
    {
        public string TypeId { get; set; }
        public string TypeName { get; set; }
    }

    /// <summary>
    /// 图片框的 Tag：图片路径与打印、保存权限
    /// </summary>
    public class PictureBoxExtraData
    {
        public string ImageFilePath { get; set; }
        /// <summary>
        /// These are bools, while the course-level flags they relate to are strings.
        /// </summary>
        public bool EnablePrint { get; set; }
        public bool EnableSave { get; set; }
    }
}
