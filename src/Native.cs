/*
 * Declares the Win32 and shell calls used elsewhere: display enumeration, locking the workstation,
 * searching the path, shell images and icon extraction, file association lookup, app bar messages
 * and global hot keys. The structs use sequential layout so the marshaller passes them field by
 * field. Size fields such as cb and cbSize must be set before a call. Bitmaps and icons handed
 * back by the image and icon calls belong to the caller, who releases them through DeleteObject or
 * DestroyIcon.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace JumpKeys;

// Win32 declarations shared by the monitor, action, icon and bar code.
static class Native
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DISPLAY_DEVICE
    {
        /// <summary>
        /// Must hold the marshalled size of the struct (Marshal.SizeOf) before EnumDisplayDevices
        /// is called, or the call fails without filling the fields.
        /// </summary>
        public int cb;
        /// <summary>
        /// ByValTStr fields are fixed inline character arrays, so each SizeConst has to match the
        /// native layout or every later field is read at the wrong offset.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool EnumDisplayDevices(string? device, uint devNum, ref DISPLAY_DEVICE dd, uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool LockWorkStation();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int SearchPath(string? path, string fileName, string? extension, int bufferLength, StringBuilder buffer, IntPtr filePart);

    [StructLayout(LayoutKind.Sequential)]
    public struct SIZE
    {
        public int cx, cy;
        public SIZE(int x, int y) { cx = x; cy = y; }
    }

    [Flags]
    public enum SIIGBF
    {
        SIIGBF_RESIZETOFIT = 0x00,
        SIIGBF_BIGGERSIZEOK = 0x01,
        SIIGBF_MEMORYONLY = 0x02,
        SIIGBF_ICONONLY = 0x04,
        SIIGBF_THUMBNAILONLY = 0x08,
        SIIGBF_INCACHEONLY = 0x10,
    }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellItemImageFactory
    {
        /// <summary>
        /// PreserveSig keeps the HRESULT as the return value rather than turning failures into
        /// exceptions, so callers check it. On success phbm is a bitmap handle that must be freed
        /// with DeleteObject.
        /// </summary>
        [PreserveSig] int GetImage(SIZE size, SIIGBF flags, out IntPtr phbm);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    public static extern int SHCreateItemFromParsingName(string path, IntPtr pbc, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory? factory);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(IntPtr obj);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern uint PrivateExtractIcons(string file, int index, int cx, int cy, IntPtr[] icons, int[]? ids, uint count, uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool DestroyIcon(IntPtr icon);

    [Flags]
    public enum ASSOCF : uint
    {
        ASSOCF_NONE = 0,
        ASSOCF_NOTRUNCATE = 0x20,
        ASSOCF_IS_PROTOCOL = 0x1000,
    }

    public enum ASSOCSTR
    {
        ASSOCSTR_COMMAND = 1,
        ASSOCSTR_EXECUTABLE = 2,
        ASSOCSTR_FRIENDLYDOCNAME = 3,
        ASSOCSTR_FRIENDLYAPPNAME = 4,
    }

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    public static extern int AssocQueryString(ASSOCF flags, ASSOCSTR str, string assoc, string? extra, StringBuilder? result, ref uint length);

    /// <summary>The COM class registered under a ProgID; null where there is none, or no COM at all (Mono says NotImplementedException).</summary>
    public static Type? ProgIdType(string progId)
    {
        // For an unregistered ProgID, GetTypeFromProgID returns null rather than throwing, so both
        // kinds of absence reach the caller as null.
        try { return Type.GetTypeFromProgID(progId); }
        catch (NotImplementedException) { return null; }
    }

    // App bar: reserves a screen edge so other windows keep out of it.
    public const uint ABM_NEW = 0, ABM_REMOVE = 1, ABM_QUERYPOS = 2, ABM_SETPOS = 3;

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    public struct APPBARDATA
    {
        /// <summary>
        /// Set to the marshalled size of the struct before every SHAppBarMessage call.
        /// </summary>
        public int cbSize;
        public IntPtr hWnd;
        public uint uCallbackMessage;
        public uint uEdge;
        public RECT rc;
        public IntPtr lParam;
    }

    [DllImport("shell32.dll")]
    public static extern UIntPtr SHAppBarMessage(uint message, ref APPBARDATA data);

    /// <summary>
    /// The modifier bits combine with |, so Ctrl+Alt is 2 | 1 = 3.
    /// </summary>
    public const uint MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_WIN = 8;
    /// <summary>
    /// Posted to the registering window, with wParam carrying the id that was passed to
    /// RegisterHotKey.
    /// </summary>
    public const int WM_HOTKEY = 0x0312;

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnregisterHotKey(IntPtr hWnd, int id);
}
