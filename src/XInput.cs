/*
 * Wraps XInput through P/Invoke for controller state, battery information, vibration and
 * power-off. SetState and GetState bind by name to xinput9_1_0.dll. The ordinal state call,
 * power-off and battery calls are imported twice, from xinput1_4.dll and xinput1_3.dll. Each
 * public wrapper probes with LoadLibrary, on every call, for the library named by
 * ResourceStrings.DecodeString and uses the 1.4 import if it loads, otherwise the 1.3 one. The
 * structs follow the native XInput layouts field for field.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

internal sealed partial class XInput
{
    public XInput()
    {
    }

    /// <summary>
    /// XInputGetState returns 0 (ERROR_SUCCESS) for a connected slot; any other code reports false.
    /// The state that was read is discarded.
    /// </summary>
    public static bool IsConnected(int index)
    {
        XInput.ControllerState state = default(XInput.ControllerState);

        return XInput.GetState(index, ref state) == 0;
    }

    /// <summary>
    /// These kernel32 imports serve IsLibraryAvailable's load-and-free probe.
    /// </summary>
    [DllImport("kernel32.dll")]
    extern static IntPtr LoadLibrary(string lpFileName);
    [DllImport("kernel32.dll")]
    extern static IntPtr LoadLibraryEx(string lpFileName, IntPtr hReservedNull, uint dwFlags);
    [DllImport("kernel32.dll")]
    extern static bool FreeLibrary(IntPtr hModule);
    [DllImport("kernel32.dll")]
    extern static uint GetLastError();

    /// <summary>
    /// Imports from xinput1_4.dll by ordinal; these entry points are bound by export number rather
    /// than by name.
    /// </summary>
    [DllImport("xinput1_4.dll", EntryPoint = "#103", CharSet = CharSet.Auto)]
    [SuppressUnmanagedCodeSecurity]
    public extern static void PowerOffControllerV14(int index);
    [DllImport("xinput1_4.dll", EntryPoint = "#100", CharSet = CharSet.Auto)]
    [SuppressUnmanagedCodeSecurity]
    public extern static int GetStateExV14(int index, ref XInput.ControllerState state);
    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetBatteryInformation", CharSet = CharSet.Auto)]
    [SuppressUnmanagedCodeSecurity]
    public extern static int GetBatteryInformationV14(int index, XInput.BatteryDeviceType deviceType, ref XInput.BatteryInformation information);

    /// <summary>
    /// The same imports from xinput1_3.dll, used when the library probe fails.
    /// </summary>
    [DllImport("xinput1_3.dll", EntryPoint = "#103", CharSet = CharSet.Auto)]
    [SuppressUnmanagedCodeSecurity]
    public extern static void PowerOffControllerV13(int index);
    [DllImport("xinput1_3.dll", EntryPoint = "#100", CharSet = CharSet.Auto)]
    [SuppressUnmanagedCodeSecurity]
    public extern static int GetStateExV13(int index, ref XInput.ControllerState state);
    [DllImport("xinput1_3.dll", EntryPoint = "XInputGetBatteryInformation", CharSet = CharSet.Auto)]
    [SuppressUnmanagedCodeSecurity]
    public extern static int GetBatteryInformationV13(int index, XInput.BatteryDeviceType deviceType, ref XInput.BatteryInformation information);

    /// <summary>
    /// Named exports from xinput9_1_0.dll, with no version fallback.
    /// </summary>
    [DllImport("xinput9_1_0.dll", EntryPoint = "XInputSetState", CharSet = CharSet.Auto)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int SetState(int dwUserIndex, ref XInput.Vibration pVibration);
    [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState", CharSet = CharSet.Auto)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static int GetState(int dwUserIndex, ref XInput.ControllerState pState);

    /// <summary>
    /// Loads and immediately frees the DLL. The result only says whether it loaded, and no handle
    /// is kept between calls.
    /// </summary>
    static bool IsLibraryAvailable(string fileName)
    {
        IntPtr module = XInput.LoadLibrary(fileName);
        bool result = module != IntPtr.Zero;

        XInput.FreeLibrary(module);
        return result;
    }

    /// <summary>
    /// The power-off import returns nothing, so the caller gets no success or failure report.
    /// </summary>
    public static void PowerOffController(int index)
    {
        if (XInput.IsLibraryAvailable(ResourceStrings.DecodeString(-1654729603)))
        {
            XInput.PowerOffControllerV14(index);
        }
        else
        {
            XInput.PowerOffControllerV13(index);
        }
    }

    /// <summary>
    /// Same library choice as PowerOffController. The return code is passed through unchanged,
    /// and 0 means success.
    /// </summary>
    public static int ReadState(int index, ref XInput.ControllerState state)
    {
        int result;
        if (XInput.IsLibraryAvailable(ResourceStrings.DecodeString(-1654729603)))
        {
            result = XInput.GetStateExV14(index, ref state);
        }
        else
        {
            result = XInput.GetStateExV13(index, ref state);
        }
        return result;
    }

    /// <summary>
    /// Uses the same library choice as the other wrappers; the native return code is passed
    /// through, with 0 meaning success.
    /// </summary>
    public static int ReadBatteryInformation(int index, XInput.BatteryDeviceType deviceType, ref XInput.BatteryInformation information)
    {
        int result;
        if (XInput.IsLibraryAvailable(ResourceStrings.DecodeString(-1654729603)))
        {
            result = XInput.GetBatteryInformationV14(index, deviceType, ref information);
        }
        else
        {
            result = XInput.GetBatteryInformationV13(index, deviceType, ref information);
        }
        return result;
    }

    /// <summary>
    /// Matches XINPUT_VIBRATION: two 16-bit motor speeds from 0 to 65535.
    /// </summary>
    internal struct Vibration
    {
        public Vibration(ushort leftMotor, ushort rightMotor) : this()
        {
            this.LeftMotor = leftMotor;
            this.RightMotor = rightMotor;
        }

        public ushort LeftMotor;
        public ushort RightMotor;
    }
    /// <summary>
    /// Matches XINPUT_BATTERY_INFORMATION: one byte for the battery type and one for its level.
    /// </summary>
    internal struct BatteryInformation
    {
        public byte BatteryType;
        public byte BatteryLevel;
    }
    /// <summary>
    /// Matches XINPUT_GAMEPAD field for field; the default sequential layout lets it pass by ref to
    /// native code.
    /// </summary>
    internal struct Gamepad
    {
        public XInput.GamepadButtons Buttons;
        public byte LeftTrigger;
        public byte RightTrigger;
        public short ThumbLX;
        public short ThumbLY;
        public short ThumbRX;
        public short ThumbRY;
    }

    /// <summary>
    /// Matches XINPUT_STATE; the native call changes PacketNumber when the controller's state
    /// changes.
    /// </summary>
    internal struct ControllerState
    {
        public uint PacketNumber;
        public XInput.Gamepad Gamepad;
    }

    /// <summary>
    /// The gamepad's button bits; Guide is only reported by the ordinal #100 state call.
    /// </summary>
    [Flags]
    internal enum GamepadButtons : ushort
    {
        /// <summary>
        /// Only these three bits are named; other button bits set by the native call still appear
        /// in the value.
        /// </summary>
        Guide = 0x0400,
        A = 0x1000,
        B = 0x2000
    }

    /// <summary>
    /// XInput's battery device type: which device of the slot the battery is read from.
    /// </summary>
    internal enum BatteryDeviceType : byte
    {
        /// <summary>
        /// 0 selects the gamepad itself.
        /// </summary>
        Gamepad = 0
    }
}
