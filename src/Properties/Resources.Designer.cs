namespace CoursePlayer.Properties
{
    using System.Drawing;
    using System.Resources;

    /// <summary>
    /// 强类型资源类（Properties/Resources.resx）。
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("CoursePlayer.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static Bitmap comment => (Bitmap)ResourceManager.GetObject("comment");

        internal static Bitmap database_gear => (Bitmap)ResourceManager.GetObject("database_gear");

        internal static Bitmap wand => (Bitmap)ResourceManager.GetObject("wand");
    }
}
