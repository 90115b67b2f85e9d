namespace CoursePlayer
{
    /// <summary>
    /// 登录信息帮助类（授权流程中创建）。
    /// </summary>
    public class LoginInfoHelper
    {
    }
}
