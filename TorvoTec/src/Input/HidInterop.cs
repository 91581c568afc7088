using System.Runtime.InteropServices;

namespace TorvoTec.Input;

/// <summary>Raw Input and the HID report parser (user32, hid.dll).</summary>
internal static unsafe class HidInterop
{
    public const uint RIM_TYPEMOUSE = 0;
    public const uint RIM_TYPEKEYBOARD = 1;
    public const uint RIM_TYPEHID = 2;
    public const int HIDP_STATUS_SUCCESS = 0x00110000;
    public const int HIDP_REPORT_TYPE_INPUT = 0;
    public const int WM_INPUT = 0x00FF;
    public const int WM_INPUT_DEVICE_CHANGE = 0x00FE;
    public const int GIDC_REMOVAL = 2;
    public const uint RIDEV_INPUTSINK = 0x00000100;
    public const uint RIDEV_DEVNOTIFY = 0x00002000;
    private const uint RID_INPUT = 0x10000003;
    private const uint RIDI_PREPARSEDDATA = 0x20000005;
    private const uint RIDI_DEVICENAME = 0x20000007;
    private const uint RIDI_DEVICEINFO = 0x2000000b;

    [StructLayout(LayoutKind.Explicit, Size = 32)]
    public struct RidDeviceInfo
    {
        [FieldOffset(0)] public uint Size;
        [FieldOffset(4)] public uint Type;
        // The HID member of the union: vendor, product and version numbers, then usage page and usage.
        [FieldOffset(8)] public int VendorId;
        [FieldOffset(12)] public int ProductId;
        [FieldOffset(16)] public int VersionNumber;
        [FieldOffset(20)] public ushort UsagePage;
        [FieldOffset(22)] public ushort Usage;
    }

    public struct HIDP_CAPS
    {
        public ushort Usage, UsagePage, InputReportByteLength, OutputReportByteLength, FeatureReportByteLength;
        public fixed ushort Reserved[17];
        public ushort NumberLinkCollectionNodes, NumberInputButtonCaps, NumberInputValueCaps, NumberInputDataIndices;
        public ushort NumberOutputButtonCaps, NumberOutputValueCaps, NumberOutputDataIndices;
        public ushort NumberFeatureButtonCaps, NumberFeatureValueCaps, NumberFeatureDataIndices;
    }

    public struct HIDP_LINK_COLLECTION_NODE
    {
        public ushort LinkUsage, LinkUsagePage, Parent, NumberOfChildren, NextSibling, FirstChild;
        public uint Bits;
        public nint UserContext;
    }

    [StructLayout(LayoutKind.Explicit, Size = 72)]
    public struct HIDP_VALUE_CAPS
    {
        [FieldOffset(0)] public ushort UsagePage;
        [FieldOffset(2)] public byte ReportID;
        [FieldOffset(6)] public ushort LinkCollection;
        [FieldOffset(8)] public ushort LinkUsage;
        [FieldOffset(10)] public ushort LinkUsagePage;
        [FieldOffset(12)] public byte IsRange;
        [FieldOffset(18)] public ushort BitSize;
        [FieldOffset(20)] public ushort ReportCount;
        [FieldOffset(32)] public uint UnitsExp;
        [FieldOffset(36)] public uint Units;
        [FieldOffset(40)] public int LogicalMin;
        [FieldOffset(44)] public int LogicalMax;
        [FieldOffset(48)] public int PhysicalMin;
        [FieldOffset(52)] public int PhysicalMax;
        // Range.UsageMin shares its place with NotRange.Usage, DataIndexMin with DataIndex.
        [FieldOffset(56)] public ushort UsageMin;
        [FieldOffset(58)] public ushort UsageMax;
        [FieldOffset(68)] public ushort DataIndexMin;
        [FieldOffset(70)] public ushort DataIndexMax;
    }

    [StructLayout(LayoutKind.Explicit, Size = 72)]
    public struct HIDP_BUTTON_CAPS
    {
        [FieldOffset(0)] public ushort UsagePage;
        [FieldOffset(2)] public byte ReportID;
        [FieldOffset(6)] public ushort LinkCollection;
        [FieldOffset(8)] public ushort LinkUsage;
        [FieldOffset(10)] public ushort LinkUsagePage;
        [FieldOffset(12)] public byte IsRange;
        [FieldOffset(56)] public ushort UsageMin;
        [FieldOffset(58)] public ushort UsageMax;
        [FieldOffset(68)] public ushort DataIndexMin;
        [FieldOffset(70)] public ushort DataIndexMax;
    }

    /// <summary>One HidP_GetData entry: a data index and its value (1 for a button that is on).</summary>
    public struct HIDP_DATA
    {
        public ushort DataIndex;
        public ushort Reserved;
        public uint RawValue;
    }

    public struct RAWINPUTDEVICE
    {
        public ushort UsagePage;
        public ushort Usage;
        public uint Flags;
        public nint Target;
    }

    public struct RAWINPUTHEADER
    {
        public uint Type;
        public uint Size;
        public nint Device;
        public nint WParam;
    }

    public struct RAWMOUSE
    {
        public ushort Flags;
        public ushort ButtonFlags;
        public ushort ButtonData;
        public uint RawButtons;
        public int LastX;
        public int LastY;
        public uint ExtraInformation;
    }

    public struct RAWKEYBOARD
    {
        public ushort MakeCode;
        public ushort Flags;
        public ushort Reserved;
        public ushort VKey;
        public uint Message;
        public uint ExtraInformation;
    }

    public static bool TryDeviceInfo(nint hDevice, out RidDeviceInfo info)
    {
        info = new RidDeviceInfo { Size = (uint)sizeof(RidDeviceInfo) };
        var size = info.Size;
        fixed (RidDeviceInfo* p = &info)
            return GetRawInputDeviceInfoW(hDevice, RIDI_DEVICEINFO, p, ref size) > 0;
    }

    public static string? DeviceName(nint hDevice)
    {
        uint chars = 0;
        GetRawInputDeviceInfoW(hDevice, RIDI_DEVICENAME, null, ref chars);
        if (chars == 0) return null;
        var buffer = new char[chars];
        fixed (char* p = buffer)
            return GetRawInputDeviceInfoW(hDevice, RIDI_DEVICENAME, p, ref chars) > 0 ? new string(p).TrimEnd('\0') : null;
    }

    /// <summary>The device's preparsed HID data in a Marshal.AllocHGlobal buffer the caller frees; zero when none.</summary>
    public static nint ReadPreparsedData(nint hDevice, out int length)
    {
        uint size = 0;
        length = 0;
        GetRawInputDeviceInfoW(hDevice, RIDI_PREPARSEDDATA, null, ref size);
        if (size == 0) return 0;
        var buffer = Marshal.AllocHGlobal((int)size);
        if ((int)GetRawInputDeviceInfoW(hDevice, RIDI_PREPARSEDDATA, (void*)buffer, ref size) <= 0)
        {
            Marshal.FreeHGlobal(buffer);
            return 0;
        }
        length = (int)size;
        return buffer;
    }

    /// <summary>
    /// The header and payload of one WM_INPUT, read through the caller's buffer, which grows when a
    /// packet outsizes it; false when it could not be read.
    /// </summary>
    public static bool TryReadInput(nint hRawInput, ref byte[] buffer, out bool grew, out RAWINPUTHEADER header, out byte[] payload)
    {
        (header, payload, grew) = (default, [], false);
        uint size = 0;
        var headerSize = (uint)sizeof(RAWINPUTHEADER);
        if (GetRawInputData(hRawInput, RID_INPUT, null, ref size, headerSize) != 0 || size < headerSize) return false;
        if (buffer.Length < size) (buffer, grew) = (new byte[size], true);
        fixed (byte* p = buffer)
        {
            if (GetRawInputData(hRawInput, RID_INPUT, p, ref size, headerSize) != size) return false;
            header = *(RAWINPUTHEADER*)p;
        }
        payload = buffer[(int)headerSize..(int)size];
        return true;
    }

    public static bool Register(RAWINPUTDEVICE[] devices) =>
        RegisterRawInputDevices(devices, (uint)devices.Length, (uint)sizeof(RAWINPUTDEVICE));

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetRawInputDeviceInfoW(nint hDevice, uint command, void* data, ref uint size);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetRawInputData(nint hRawInput, uint command, void* data, ref uint size, uint headerSize);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devices, uint count, uint size);

    [DllImport("hid.dll")]
    public static extern int HidP_GetCaps(nint preparsed, out HIDP_CAPS caps);

    [DllImport("hid.dll")]
    public static extern int HidP_GetLinkCollectionNodes([Out] HIDP_LINK_COLLECTION_NODE[] nodes, ref uint count, nint preparsed);

    [DllImport("hid.dll")]
    public static extern int HidP_GetValueCaps(int reportType, [Out] HIDP_VALUE_CAPS[] caps, ref ushort count, nint preparsed);

    [DllImport("hid.dll")]
    public static extern int HidP_GetButtonCaps(int reportType, [Out] HIDP_BUTTON_CAPS[] caps, ref ushort count, nint preparsed);

    [DllImport("hid.dll")]
    public static extern uint HidP_MaxDataListLength(int reportType, nint preparsed);

    [DllImport("hid.dll")]
    public static extern int HidP_GetData(int reportType, [Out] HIDP_DATA[] data, ref uint count, nint preparsed, byte[] report, uint reportLength);
}
