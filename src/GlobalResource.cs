namespace Bee.Definition
{
    /// <summary>
    /// 界面文字：键为中文原文。Language 为唯一的语言设置（"Chinese"、"English" 或 "Japanese"），
    /// 目前只带中文文字，任何语言下 GetString 都返回键本身。
    /// </summary>
    public static class GlobalResource
    {
        public static string Language = "Chinese";

        public static string GetString(string key)
        {
            return key ?? "";
        }

        public static string GetLanguage()
        {
            return Language;
        }

        public static bool IsGlobalVersion()
        {
            return Language != "Chinese";
        }
    }
}
