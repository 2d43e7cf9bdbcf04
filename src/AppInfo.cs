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

    /// <summary>
    /// The chosen language code, kept in the user's settings so that it outlives a restart.
    /// </summary>
    public static string GetLanguage()
    {
        return XboxExt.Properties.Settings.Default.Language;
    }

    public static void SetLanguage(string code)
    {
        XboxExt.Properties.Settings.Default.Language = code;
        XboxExt.Properties.Settings.Default.Save();
    }

    public static void CheckForUpdates()
    {
        UpdateCheckForm form = new UpdateCheckForm();
        form.Show();
    }
}
