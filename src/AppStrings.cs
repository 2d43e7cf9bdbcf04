public static partial class AppStrings
{
    public static readonly string ResourcePrefix = ResourceStrings.DecodeString(-1654728796);
    /// <summary>
    /// Taken from AppInfo.LanguageCode once, when AppStrings initializes.
    /// </summary>
    private static string resourceFileName = AppInfo.LanguageCode + ResourceStrings.DecodeString(-1654728810);
}
