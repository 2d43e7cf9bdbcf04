using System.IO;

public static partial class AppStrings
{
    public static readonly string ResourcePrefix = ResourceStrings.DecodeString(-1654728796);
    /// <summary>
    /// Taken from AppInfo.LanguageCode once, when AppStrings initializes.
    /// </summary>
    private static string resourceFileName = AppInfo.LanguageCode + ResourceStrings.DecodeString(-1654728810);

    public static string GetString(string key)
    {
        return GetString(key, resourceFileName);
    }

    /// <summary>
    /// Reads the embedded language file ResourcePrefix + fileName, written as key=value lines.
    /// Where the file or the key is not there, the key itself is the text.
    /// </summary>
    public static string GetString(string key, string fileName)
    {
        Stream stream = typeof(AppStrings).Assembly.GetManifestResourceStream(ResourcePrefix + fileName);
        if (stream == null)
        {
            return key;
        }

        using (StreamReader reader = new StreamReader(stream))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                int separator = line.IndexOf('=');
                if (separator > 0 && line.Substring(0, separator) == key)
                {
                    return line.Substring(separator + 1);
                }
            }
        }
        return key;
    }
}
