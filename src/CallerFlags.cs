using System;

internal static partial class ResourceStrings
{
    /// <summary>
    /// What the static constructor found about the frame that first touched the type; DecodeString
    /// serves the real text only when OwnAssembly is set.
    /// </summary>
    [Flags]
    private enum CallerFlags
    {
        RuntimeHandle = 1,
        Unknown = 2,
        OtherAssembly = 4,
        OwnAssembly = 8
    }
}
