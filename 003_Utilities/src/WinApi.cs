using System.Runtime.InteropServices;
using System.Text;

namespace Utilities;
internal class WinApi
{
    public struct Point(int x, int y)
    {
        public int X = x;
        public int Y = y;
    }

    public enum WindowLongFlags
    {
        GWLP_HINSTANCE = -6,
        GWLP_HWNDPARENT = -8,
        GWL_STYLE = (-16),
        GWL_EXSTYLE = (-20),
        GWL_USERDATA = (-21),
        GWL_ID = (-12),
        GWL_WNDPROC = (-4),
        DWLP_MSGRESULT = 0,
        DWLP_DLGPROC = 4,
        DWLP_USER = 8
    }

    public enum WindowStyles : uint
    {
        WS_OVERLAPPED = 0,
        WS_POPUP = 0x80000000,
        WS_CHILD = 0x40000000,
        WS_MINIMIZE = 0x20000000,
        WS_VISIBLE = 0x10000000,
        WS_DISABLED = 0x08000000,
        WS_CLIPSIBLINGS = 0x04000000,
        WS_CLIPCHILDREN = 0x02000000,
        WS_MAXIMIZE = 0x01000000,
        WS_BORDER = 0x00800000,
        WS_DLGFRAME = 0x00400000,
        WS_VSCROLL = 0x00200000,
        WS_HSCROLL = 0x00100000,
        WS_SYSMENU = 0x00080000,
        WS_THICKFRAME = 0x00040000,
        WS_GROUP = 0x00020000,
        WS_TABSTOP = 0x00010000,
        WS_MINIMIZEBOX = 0x00020000,
        WS_MAXIMIZEBOX = 0x00010000,
        WS_CAPTION = WS_BORDER | WS_DLGFRAME,
        WS_TILED = WS_OVERLAPPED,
        WS_ICONIC = WS_MINIMIZE,
        WS_SIZEBOX = WS_THICKFRAME,
        WS_TILEDWINDOW = WS_OVERLAPPEDWINDOW,
        WS_OVERLAPPEDWINDOW = WS_OVERLAPPED | WS_CAPTION | WS_SYSMENU | WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX,
        WS_POPUPWINDOW = WS_POPUP | WS_BORDER | WS_SYSMENU,
        WS_CHILDWINDOW = WS_CHILD,

        //Extended Window Styles
        WS_EX_DLGMODALFRAME = 0x00000001,
        WS_EX_NOPARENTNOTIFY = 0x00000004,
        WS_EX_TOPMOST = 0x00000008,
        WS_EX_ACCEPTFILES = 0x00000010,
        WS_EX_TRANSPARENT = 0x00000020,
        WS_EX_MDICHILD = 0x00000040,
        WS_EX_TOOLWINDOW = 0x00000080,
        WS_EX_WINDOWEDGE = 0x00000100,
        WS_EX_CLIENTEDGE = 0x00000200,
        WS_EX_CONTEXTHELP = 0x00000400,

        WS_EX_RIGHT = 0x00001000,
        WS_EX_LEFT = 0x00000000,
        WS_EX_RTLREADING = 0x00002000,
        WS_EX_LTRREADING = 0x00000000,
        WS_EX_LEFTSCROLLBAR = 0x00004000,
        WS_EX_RIGHTSCROLLBAR = 0x00000000,

        WS_EX_CONTROLPARENT = 0x00010000,
        WS_EX_STATICEDGE = 0x00020000,
        WS_EX_APPWINDOW = 0x00040000,

        WS_EX_OVERLAPPEDWINDOW = WS_EX_WINDOWEDGE | WS_EX_CLIENTEDGE,
        WS_EX_PALETTEWINDOW = WS_EX_WINDOWEDGE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST,

        WS_EX_LAYERED = 0x00080000,

        WS_EX_NOINHERITLAYOUT = 0x00100000, // Disable inheritence of mirroring by children
        WS_EX_LAYOUTRTL = 0x00400000, // Right to left mirroring

        WS_EX_COMPOSITED = 0x02000000,
        WS_EX_NOACTIVATE = 0x08000000
    }

    public enum WindowMessages
    {
        WM_CHAR = 0x0102,
        WM_CLEAR = 0x0303,
        WM_CLOSE = 0x0010,
        WM_COMMAND = 0x0111,
        WM_DESTROY = 2,
        WM_GETMINMAXINFO = 0x0024,
        WM_GETTEXT = 0x000D,
        WM_GETTEXTLENGTH = 0x000E,
        WM_HOTKEY = 0x0312,
        WM_KEYDOWN = 0x0100,
        WM_KEYUP = 0x0101,
        WM_LBUTTONDBLCLK = 0x0203,
        WM_LBUTTONDOWN = 0x0201,
        WM_LBUTTONUP = 0x0202,
        WM_SETTEXT = 0x000C,
        WM_SIZE = 0x5
    }

    public enum ShowCommands
    {
        SW_HIDE = 0,
        SW_MINIMIZE = 6,
        SW_FORCEMINIMIZE = 11,
        SW_MAX = 11,
        SW_MAXIMIZE = 3,
        SW_NORMAL = SW_SHOWNORMAL,
        SW_RESTORE = 9,
        SW_SHOW = 5,
        SW_SHOWDEFAULT = 10,
        SW_SHOWMAXIMIZED = 3,
        SW_SHOWMINIMIZED = 2,
        SW_SHOWMINNOACTIVE = 7,
        SW_SHOWNA = 8,
        SW_SHOWNOACTIVATE = 4,
        SW_SHOWNORMAL = 1,
    }

    public struct MinMaxInfo
    {
        public Point ptReserved;
        public Point ptMaxSize;
        public Point ptMaxPosition;
        public Point ptMinTrackSize;
        public Point ptMaxTrackSize;
    };

    [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern void OutputDebugString(string message);

    [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern nint ShellExecute(nint hwnd, string lpOperation, string lpFile, string lpParameters, string lpDirectory, ShowCommands nShowCmd);

    [DllImport("User32.dll", SetLastError = true)]
    public static extern bool FlashWindow(nint hwnd, bool bInvert);

    [DllImport("User32.dll", SetLastError = true)]
    public static extern nint GetActiveWindow();

    [DllImport("User32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern nint FindWindow(string lpClassName, string lpWindowName);

    [DllImport("User32.dll", SetLastError = true)]
    public static extern nint GetWindow(nint hwnd, int nCmd);

    [DllImport("User32.dll", SetLastError = true)]
    public static extern int GetDlgCtrlID(nint hwndCtl);

    [DllImport("User32.dll", SetLastError = true)]
    public static extern nint SetParent(nint hwndChild, nint hwndParent);

    [DllImport("User32.dll", SetLastError = true)]
    public static extern nint GetParent(nint hwndChild);

    [DllImport("User32.dll", SetLastError = true)]
    public static extern int SetWindowLong(nint hwnd, WindowLongFlags nIndex, nint dwNewLong);

    [DllImport("User32.dll", SetLastError = true)]
    public static extern int GetWindowLong(nint hwnd, WindowLongFlags nIndex);

    [DllImport("User32.dll", SetLastError = true)]
    public static extern bool IsWindowVisible(nint hwnd);

    [DllImport("User32.dll", SetLastError = true)]
    public static extern int SendMessage(nint hwnd, uint msg, int wParam, int lParam);

    [DllImport("User32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern int SendMessage(nint hwnd, uint msg, int wParam, StringBuilder lParam);

    [DllImport("User32.dll", SetLastError = true)]
    public static extern int PostMessage(nint hwnd, uint msg, int wParam, int lParam);

    [DllImport("User32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern int PostMessage(nint hwnd, uint msg, int wParam, StringBuilder lParam);

    [DllImport("User32.dll", SetLastError = true)]
    public static extern int MoveWindow(nint hwnd, int x, int y, int nWidth, int nHeight, bool bRePaint);

    [DllImport("User32.dll", SetLastError = true)]
    public static extern bool ShowWindow(nint hwnd, ShowCommands nShowCmd);

    [DllImport("User32.dll", SetLastError = true)]
    public static extern bool UpdateWindow(nint hwnd);

    [DllImport("User32.dll", SetLastError = true)]
    public static extern bool RedrawWindow(nint hwnd, nint lpRect, bool bErase);

    [DllImport("User32.dll", SetLastError = true)]
    public static extern nint SetFocus(nint hwnd);

    [DllImport("User32.dll", SetLastError = true)]
    public static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("User32.dll", SetLastError = true)]
    public static extern bool ClientToScreen([In] nint hwnd, ref Point point);

    [DllImport("Kernel32.dll", SetLastError = true)]
    public static extern bool SetProcessWorkingSetSize(nint process, int minSize, int maxSize);

    [DllImport("User32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(nint hwnd, int id, uint controlKey, uint virtualKey);

    [DllImport("User32.dll", SetLastError = true)]
    public static extern bool UnregisterHotKey(nint hwnd, int id);

    [DllImport("Kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(nint hObject);

    [DllImport("Kernel32.dll", SetLastError = true)]
    public static extern nint OpenEvent(uint dwDesiredAccess, bool bInheritHandle, string lpName);

    [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern nint CreateEvent(nint lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

    [DllImport("Kernel32.dll", SetLastError = true)]
    public static extern bool SetEvent(nint hEvent);

    [DllImport("Kernel32.dll", SetLastError = true)]
    public static extern bool ResetEvent(nint hEvent);

    [DllImport("Kernel32.dll", SetLastError = true)]
    public static extern bool Wow64DisableWow64FsRedirection(ref nint ptr);

    [DllImport("Kernel32.dll", SetLastError = true)]
    public static extern bool Wow64RevertWow64FsRedirection(nint ptr);

    [DllImport("Kernel32.Dll", EntryPoint = "Wow64EnableWow64FsRedirection", SetLastError = true)]
    public static extern bool EnableWow64FSRedirection(bool enable);

    [DllImport("User32.dll", SetLastError = true)]
    public static extern uint GetSysColor(int nIndex);
}
