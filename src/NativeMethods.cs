using System;
using System.Runtime.InteropServices;

namespace SentinelTrigger
{
    // The Windows API the program reaches. Constants, structures and the hook delegate serve
    // every build; the declarations themselves are left out of a non-Windows build, where
    // stubs/windows supplies the same members.
    internal static partial class NativeMethods
    {
        internal const int WhKeyboardLl = 13;
        internal const int WhMouseLl = 14;
        internal const int WmKeyDown = 0x0100;
        internal const int WmSysKeyDown = 0x0104;
        internal const int WmMouseMove = 0x0200;
        internal const int WmLeftButtonDown = 0x0201;
        internal const int WmRightButtonDown = 0x0204;
        internal const int WmMiddleButtonDown = 0x0207;
        internal const int WmMouseWheel = 0x020A;
        internal const int WmXButtonDown = 0x020B;
        internal const int WmMouseHorizontalWheel = 0x020E;
        internal const int VkEscape = 0x1B;
        internal const int WmQueryEndSession = 0x0011;
        internal const int WmEndSession = 0x0016;
        internal const int WmDisplayChange = 0x007E;
        internal const int WmPowerBroadcast = 0x0218;
        internal const int WmDeviceChange = 0x0219;
        internal const int WmWtsSessionChange = 0x02B1;
        internal const int DbtDeviceArrival = 0x8000;
        internal const int DbtDeviceRemoveComplete = 0x8004;
        internal const int DbtDevtypDeviceInterface = 5;
        // DEVICE_NOTIFY_WINDOW_HANDLE: notices go to a window.
        internal const int DeviceNotifyWindowHandle = 0;
        internal const int PbtPowerSettingChange = 0x8013;
        // TRUE answers both a power broadcast and an end-session query with consent.
        internal const int BroadcastRequestGranted = 1;
        internal const int PowerSourceAc = 0;
        internal const int PowerSourceBattery = 1;
        internal const int LidSwitchClosed = 0;
        internal const int LidSwitchOpen = 1;
        internal const int WtsSessionLock = 0x7;
        internal const int WtsSessionUnlock = 0x8;
        internal const int WtsSessionInfoEx = 25;
        internal const int WtsSessionInfoExLevel1 = 1;
        internal const int WtsSessionLocked = 0;
        internal const int WtsSessionUnlocked = 1;
        internal const uint SpiGetScreenSaverRunning = 0x0072;
        internal const int QunsBusy = 2, QunsRunningD3DFullScreen = 3, QunsPresentationMode = 4;
        internal const int SystemExecutionState = 16;
        internal const uint EsDisplayRequired = 0x2;
        internal const uint EwxReboot = 0x2;
        internal const uint EwxForce = 0x4;
        internal const uint EwxPowerOff = 0x8;
        // SHTDN_REASON_MAJOR_OTHER | SHTDN_REASON_FLAG_PLANNED.
        internal const uint ShutdownReasonPlanned = 0x80000000;
        internal const uint TokenAdjustPrivileges = 0x20;
        internal const uint TokenQuery = 0x8;
        internal const uint SePrivilegeEnabled = 0x2;
        internal const string SeShutdownName = "SeShutdownPrivilege";

        internal delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

        // DEV_BROADCAST_DEVICEINTERFACE_W: the class GUID sits at offset 12.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct DeviceInterface
        {
            public int Size;
            public int DeviceType;
            public int Reserved;
            public Guid ClassGuid;
            public char Name;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct Point
        {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct Message
        {
            public IntPtr Window;
            public int Msg;
            public IntPtr WParam;
            public IntPtr LParam;
            public uint Time;
            public Point Point;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct LastInputInfo
        {
            public uint Size;
            public uint Time;
        }

        // WTSINFOEXW: the level-1 data follows the level number, aligned to its 64-bit times.
        [StructLayout(LayoutKind.Sequential)]
        internal struct WtsInfoEx
        {
            public int Level;
            public WtsInfoExLevel1 Data;
        }

        // WTSINFOEX_LEVEL1_W.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct WtsInfoExLevel1
        {
            public int SessionId;
            public int SessionState;
            public int SessionFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string WinStationName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)] public string UserName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 18)] public string DomainName;
            public long LogonTime;
            public long ConnectTime;
            public long DisconnectTime;
            public long LastInputTime;
            public long CurrentTime;
            public int IncomingBytes;
            public int OutgoingBytes;
            public int IncomingFrames;
            public int OutgoingFrames;
            public int IncomingCompressedBytes;
            public int OutgoingCompressedBytes;
        }

        // TOKEN_PRIVILEGES with its one LUID_AND_ATTRIBUTES entry.
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        internal struct TokenPrivileges
        {
            public int Count;
            public long Luid;
            public uint Attributes;
        }

#if !WINDOWS_STANDIN
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern IntPtr SetWindowsHookEx(int hook, HookProc callback, IntPtr module, uint threadId);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")]
        internal static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern int GetMessage(out Message message, IntPtr window, uint filterMin, uint filterMax);
        [DllImport("user32.dll")]
        internal static extern bool PeekMessage(out Message message, IntPtr window, uint filterMin, uint filterMax, uint remove);
        [DllImport("user32.dll")]
        internal static extern bool TranslateMessage(ref Message message);
        [DllImport("user32.dll")]
        internal static extern IntPtr DispatchMessage(ref Message message);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool PostThreadMessage(uint threadId, int message, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool GetCursorPos(out Point point);
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr RegisterDeviceNotification(IntPtr recipient, ref DeviceInterface filter, int flags);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool UnregisterDeviceNotification(IntPtr notification);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern IntPtr RegisterPowerSettingNotification(IntPtr recipient, ref Guid setting, int flags);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool UnregisterPowerSettingNotification(IntPtr notification);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool LockWorkStation();
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool ExitWindowsEx(uint flags, uint reason);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool SystemParametersInfo(uint action, uint param, out bool value, uint winIni);
        [DllImport("user32.dll")]
        internal static extern bool GetLastInputInfo(ref LastInputInfo info);

        [DllImport("kernel32.dll")]
        internal static extern uint GetCurrentProcessId();
        [DllImport("kernel32.dll")]
        internal static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);
        [DllImport("kernel32.dll")]
        internal static extern uint GetCurrentThreadId();
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr GetModuleHandle(string name);
        [DllImport("kernel32.dll")]
        internal static extern uint GetTickCount();
        [DllImport("kernel32.dll")]
        internal static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool LookupPrivilegeValue(string system, string name, out long luid);
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivileges state, int length, IntPtr previous, IntPtr returnLength);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        internal static extern bool WTSRegisterSessionNotification(IntPtr window, int flags);
        [DllImport("wtsapi32.dll", SetLastError = true)]
        internal static extern bool WTSUnRegisterSessionNotification(IntPtr window);
        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WTSQuerySessionInformationW")]
        internal static extern bool WTSQuerySessionInformation(IntPtr server, uint sessionId, int infoClass, out IntPtr buffer, out uint bytes);
        [DllImport("wtsapi32.dll")]
        internal static extern void WTSFreeMemory(IntPtr memory);

        [DllImport("shell32.dll")]
        internal static extern int SHQueryUserNotificationState(out int state);
        [DllImport("powrprof.dll")]
        internal static extern uint CallNtPowerInformation(int level, IntPtr input, uint inputLength, out uint output, uint outputLength);
#endif
    }
}
