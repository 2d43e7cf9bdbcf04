using System;
using System.IO;
using System.Reflection;
using Xunit;

// WinForms under Mono is not for parallel tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Puts ResourceStrings into the state in which it refuses a caller: from then on every
/// DecodeString call returns the code's own placeholder. It sets nothing else.
/// </summary>
internal static class BehindTheCheck
{
    public static void Enter()
    {
        Type type = typeof(ResourceStrings);
        Type readerType = type.GetNestedType("BinaryStreamReader", BindingFlags.NonPublic);
        object reader = Activator.CreateInstance(readerType, new object[] { new MemoryStream() });
        type.GetField("reader", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, reader);
        type.GetField("state", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 43962);
    }
}

/// <summary>
/// The file that the stand-in XInput library reads the four slots from, one line a slot:
/// "connected buttons battery"; a slot without a line is not connected.
/// </summary>
internal static class Controllers
{
    private static readonly string filePath = Path.Combine(Path.GetTempPath(), "xinput-stub-" + Guid.NewGuid().ToString("N") + ".txt");

    public static void Set(params string[] slots)
    {
        Environment.SetEnvironmentVariable("XINPUT_STUB_FILE", filePath);
        File.WriteAllLines(filePath, slots);
    }
}
