/*
 * Holds shared constants: service endpoints and download locations, with China and global edition
 * variants where they differ. It also holds the registry subkey paths and executable names of
 * companion apps, the authorization key, a trial flag and icon index values. Everything is const
 * except IS_TRIAL, a static field whose value can change at run time.
 */
using Bee.Definition;

namespace CoursePlayer
{
    /// <summary>
    /// Declared without an access modifier, so it is internal to this assembly.
    /// </summary>
    class CommonConst
    {
        ///////////////////////////////////////////////////////////////////////////
        /// 链接
        ///////////////////////////////////////////////////////////////////////////
        public const string URL_CHECK_LOGIN_INFO = "https://www.coursehub.example/COS2Z/m_IntegratedMenu/CosApp.aspx?method=login";
        /// <summary>
        /// Contains a {0} placeholder inside the path, so it must be filled in, for example with
        /// string.Format, before it is a usable address.
        /// </summary>
        public const string URL_CHECK_LOGIN_INFO_SENDY = "https://partner.coursehub.example/COS{0}/m_IntegratedMenu/CosApp.aspx?method=login";
        public const string URL_CHECK_LOGIN_INFO_ISNEW = "https://www.coursehub.example/COS2E/m_IntegratedMenu/CosApp.aspx?method=isNewUser";

        public const string URL_QRCODE_LOGIN_GETUUID = "https://www.coursehub.example/COSCenter/CosCenter.aspx?method=getUUID";
        public const string URL_QRCODE_LOGIN_CHECKUUID = "https://www.coursehub.example/COSCenter/CosCenter.aspx?method=checkUUID";

        public const string URL_CHECK_VELRAVO_LOGIN_INFO = "https://school.partnerschool.example/COS/m_IntegratedMenu/CosApp.aspx?method=login";

        /// <summary>
        /// The CMS login, web page and course-list endpoints come in pairs, one for the China
        /// edition and one for the global edition.
        /// </summary>
        public const string URL_CHECK_CMS_LOGIN_INFO_CHINA = "http://203.0.113.10:8088/CosClass.aspx?method=loginJP"; // 中国版
        public const string URL_CHECK_CMS_LOGIN_INFO_GLOBAL = "http://203.0.113.20:9099/CosClass.aspx?method=loginJP"; // 全球版

        public const string URL_CMS_URL_CHINA = "http://203.0.113.20:97/#/login"; // 中国版web界面
        public const string URL_CMS_URL_GLOBAL = "http://203.0.113.20:9097/#/login"; // 全球版web界面

        public const string URL_COS_LOGIN_REAL_TIME_INFO = "http://center.coursehub.example/CosCenter.aspx?method=addCourseLoginInfo"; // 课程测试，教师进行登录
        public const string URL_CMS_LOGIN_REAL_TIME_INFO = "http://203.0.113.10:9096/CosCenter.aspx?method=addCourseLoginInfo"; // CMS课程测试，教师进行登录


        public const string URL_GET_COURSE_LIST_TODAY = "https://www.coursehub.example/COSCenter/CosCenter.aspx?method=getCourseLicenseForTv";
        public const string URL_GET_COURSE_LIST_TODAY_CMS_CHINA = "http://203.0.113.10:8099/CosCenter.aspx?method=getCourseLicenseForTv"; // CMS课程测试，教师进行登录 中国版
        public const string URL_GET_COURSE_LIST_TODAY_CMS_GLOBAL = "http://203.0.113.10:9096/CosCenter.aspx?method=getCourseLicenseForTv"; // CMS课程测试，教师进行登录 全球版

        public const string URL_CHECK_PLATFORM_NEW_VERSION = "http://center.coursehub.example/CosCenter.aspx?method=getCoursePlatformVersion";
        public const string URL_CHECK_CURRICULUM_NEW_VERSION = "http://center.coursehub.example/CosCenter.aspx?method=getCoursePlatformCurriculumVersion";


        public const string URL_LORRITIX_LEARNING_CARD = "https://www.coursehub.example/#/office/wlswCardPage";
        public const string URL_LORRITIX_CES = "https://www.coursehub.example/#/wlswpcxt";
        public const string URL_LORRITIX_ADT = "https://www.coursehub.example/#/activityManagementRateH5";


        public const string URL_ALICLOUD_OSS_COURSE_DOWNLOAD = "http://downloads.example/Courses";

        public const string URL_LORRITIX_COURSE_PLATFORM_CH_DOWNLOAD = "http://downloads.example/course_platform_installer_ch.zip";
        public const string URL_LORRITIX_COURSE_PLATFORM_EN_DOWNLOAD = "http://downloads.example/course_platform_installer_en.zip";
        public const string URL_LORRITIX_COURSE_PLATFORM_JP_DOWNLOAD = "http://downloads.example/course_platform_installer_jp.zip";

        public const string URL_LORRITIX_GAME_DOWNLOAD = "http://games.example/gameDownload/game.zip";

        public const string URL_LORRITIX_CLOUD_DISK_DOWNLOAD = "https://files.example/cloud_disk_installer.zip";
        /// <summary>
        /// The file name in this path is already percent-encoded, so it must not be encoded a
        /// second time.
        /// </summary>
        public const string URL_LORRITIX_SHIBA_ASSISTANT_DOWNLOAD = "https://downloads.example/%E5%A4%A7%E7%A7%8B%E5%8A%A9%E6%95%99%E5%AE%89%E8%A3%85%E7%A8%8B%E5%BA%8F.zip";


        /// <summary>
        /// Ends with "method=", so the method name is appended directly to the string; the QR
        /// address below likewise ends with "courseID=" awaiting an id.
        /// </summary>
        public const string URL_NORMEROROOM_COS = "http://203.0.113.10/NormeRoRoom/CosClass.aspx?method=";
        public const string URL_NORMEROROOM_CMS = "http://203.0.113.20:9099/CosClass.aspx?method=";

        public const string NORMEROROOM = "https://www.coursehub.example/#/loginfbwl";
        public const string NORMEROROOM_QRURL = "https://www.coursehub.example/COSCenter/CosCenter.aspx?method=getQRURL&courseID=";


        /// <summary>
        /// Unlike every other member, this is a mutable static field: it starts false and holds
        /// whatever value was last assigned.
        /// </summary>
        public static bool IS_TRIAL = false;




        // 授权
        // 核心算法密钥 - 必须与生成器保持一致
        public const string AUTHORIZATION_CORE_SECRET_KEY = "YOUR_CORE_SECRET_KEY_HERE";




        ///////////////////////////////////////////////////////////////////////////
        /// 注册表
        ///////////////////////////////////////////////////////////////////////////
        public const string REGISTRY_KEY_CHINA = "Software\\Jallatra\\蜂堡课程平台";
        /// <summary>
        /// AuthVerifyHelper opens the China or global subkey under HKEY_CURRENT_USER depending on
        /// GlobalResource.IsGlobalVersion, and the authorization value lives in whichever one
        /// applies.
        /// </summary>
        public const string REGISTRY_KEY_GLOBAL = "Software\\Jallatra\\CoursePlayer";
        public const string REGISTRY_KEY_SHIBA_ASSISTANT = "Software\\Jallatra\\大秋助教";
        public const string REGISTRY_KEY_CLOUDDISK = "Software\\Jallatra\\CloudDisk";

        public const string APP_NAME_KEY_SHIBA_ASSISTANT = "ShibaAssistantWPF.exe";
        public const string APP_NAME_CLOUDDISK = "云盘.exe";


        ///////////////////////////////////////////////////////////////////////////
        /// 图标
        ///////////////////////////////////////////////////////////////////////////
        public const int ICON_FROG = 0;
        public const int ICON_COMPUTER = 1;
        public const int ICON_FOLDER = 2;
        public const int ICON_VIDEO = 3;
        public const int ICON_PDF = 4;
        public const int ICON_PICLIST = 5;
        public const int ICON_PIC = 6;
        public const int ICON_WORD = 7;
        public const int ICON_PPT = 8;
        public const int ICON_EXCEL = 9;
        public const int ICON_TXT = 10;
        public const int ICON_URL = 11;
        public const int ICON_NONE = 12;
        public const int ICON_ADTQRCODE = 13;
        public const int ICON_EXCLAMATION = 14;

        /// <summary>
        /// This second group restarts at 0 and its values coincide with those of the first group,
        /// so values from the two groups are not interchangeable.
        /// </summary>
        public const int ICON_FILE_PLATFORM = 0;
        /// <summary>
        /// The separator entries take indices 1 and 4, so the numbers of the entries after them
        /// count those separators.
        /// </summary>
        public const int ICON_SEPERATOR_1 = 1;
        public const int ICON_WLSW_CARD = 2;
        public const int ICON_WLSW_CES = 3;
        public const int ICON_SEPERATOR_2 = 4;
        public const int ICON_TOOL_CMS = 5;
        public const int ICON_TOOL_OPTION = 6;
    }
}
