using System;
using System.Reflection;

internal static partial class AppInfo
{
    public static string BaseUrl = ResourceStrings.DecodeString(-1654728721);
    /// <summary>
    /// Appended to the update-check URL in UpdateCheckForm.
    /// </summary>
    public static string CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
    /// <summary>
    /// Evaluated once, at type initialization.
    /// </summary>
    public static string LanguageCode = GetLanguage();
}
