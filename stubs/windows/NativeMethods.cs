// Stands in for Windows on machines without it: the Windows calls of src/NativeMethods.cs as
// plain managed code over a small model of one session (its lock, input, power and devices),
// which the lines of the WINDOWS_STANDIN_EVENTS file change (see StandInEvents.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace SentinelTrigger
{
    internal static partial class NativeMethods
    {
        const int WmQuit = 0x0012;
        const int PmRemove = 0x1;
        const uint SessionId = 1;
        static readonly object Sync = new object();
        static readonly MethodInfo WindowProcedure = typeof(NativeWindow).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
        // Each thread's queue holds posted messages and pending low-level hook calls.
        static readonly Dictionary<uint, Queue<object>> Queues = new Dictionary<uint, Queue<object>>();
        static readonly Dictionary<IntPtr, Hook> Hooks = new Dictionary<IntPtr, Hook>();
        // A window that registered for notices, and the control that runs code on its thread.
        static readonly Dictionary<IntPtr, Control> Windows = new Dictionary<IntPtr, Control>();
        static readonly List<IntPtr> SessionWindows = new List<IntPtr>();
        // Device-interface and power-setting registrations: handle to window and GUID.
        static readonly Dictionary<IntPtr, KeyValuePair<IntPtr, Guid>> Registrations = new Dictionary<IntPtr, KeyValuePair<IntPtr, Guid>>();
        [ThreadStatic] static Control threadMarshaller;
        static int lastHandle;
        static bool locked, screensaver, fullscreen, displayRequired;
        static int powerSource = PowerSourceAc, lid = LidSwitchOpen;
        static int lastInput = Environment.TickCount;
        static Point cursor;

        sealed class Hook
        {
            public int Kind;
            public HookProc Callback;
            public uint Thread;
        }

        static NativeMethods()
        {
            StartEvents();
        }

        internal static IntPtr SetWindowsHookEx(int hook, HookProc callback, IntPtr module, uint threadId)
        {
            // Only low-level keyboard and mouse hooks installed for all threads are accepted here;
            // any other hook kind, or a given thread id, gives zero, where Windows installs those
            // too.
            if ((hook != WhKeyboardLl && hook != WhMouseLl) || threadId != 0) return IntPtr.Zero;
            ThreadQueue();
            lock (Sync)
            {
                IntPtr handle = new IntPtr(++lastHandle);
                Hooks[handle] = new Hook { Kind = hook, Callback = callback, Thread = GetCurrentThreadId() };
                return handle;
            }
        }

        internal static bool UnhookWindowsHookEx(IntPtr hook)
        {
            lock (Sync) return Hooks.Remove(hook);
        }

        internal static IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam)
        {
            // Calls no further hook and always returns zero. Windows instead passes the event on
            // along the hook chain and returns that hook's result.
            return IntPtr.Zero;
        }

        internal static int GetMessage(out Message message, IntPtr window, uint filterMin, uint filterMax)
        {
            // The window and message-range filters are ignored here, unlike Windows, which
            // retrieves only matching messages.
            NextMessage(true, true, out message);
            return message.Msg == WmQuit ? 0 : 1;
        }

        internal static bool PeekMessage(out Message message, IntPtr window, uint filterMin, uint filterMax, uint remove)
        {
            return NextMessage(false, (remove & PmRemove) != 0, out message);
        }

        // Hook calls waiting in the queue run here, on the installing thread, the way Windows
        // calls low-level hooks from inside that thread's message retrieval.
        static bool NextMessage(bool wait, bool remove, out Message message)
        {
            Queue<object> queue = ThreadQueue();
            while (true)
            {
                object item;
                lock (Sync)
                {
                    while (wait && queue.Count == 0) Monitor.Wait(Sync);
                    message = default(Message);
                    if (queue.Count == 0) return false;
                    item = queue.Peek();
                    if (remove || item is Action) queue.Dequeue();
                }
                Action hookCall = item as Action;
                if (hookCall == null)
                {
                    message = (Message)item;
                    return true;
                }
                hookCall();
            }
        }

        static Queue<object> ThreadQueue()
        {
            lock (Sync)
            {
                Queue<object> queue;
                if (!Queues.TryGetValue(GetCurrentThreadId(), out queue)) Queues[GetCurrentThreadId()] = queue = new Queue<object>();
                return queue;
            }
        }

        internal static bool TranslateMessage(ref Message message)
        {
            // Always false, and no character messages are produced, unlike Windows, which posts
            // WM_CHAR for translated key messages.
            return false;
        }

        internal static IntPtr DispatchMessage(ref Message message)
        {
            // Thread messages have no window to dispatch to.
            return IntPtr.Zero;
        }

        internal static bool PostThreadMessage(uint threadId, int message, IntPtr wParam, IntPtr lParam)
        {
            lock (Sync)
            {
                Queue<object> queue;
                if (!Queues.TryGetValue(threadId, out queue)) return false;
                queue.Enqueue(new Message { Msg = message, WParam = wParam, LParam = lParam, Time = GetTickCount() });
                Monitor.PulseAll(Sync);
                return true;
            }
        }

        internal static bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam)
        {
            // Unlike Windows, the message never enters the thread's queue, so GetMessage and
            // PeekMessage never see it. It goes straight to the window procedure, and false comes
            // back when no thread for the window is known.
            return Send(window, message, wParam, lParam, null);
        }

        // Queues the window's own WndProc on the thread that created it. data, when given, is
        // copied to native memory that lParam points at while the window handles it.
        static bool Send(IntPtr window, int message, IntPtr wParam, IntPtr lParam, byte[] data)
        {
            NativeWindow target = NativeWindow.FromHandle(window);
            Control marshaller;
            lock (Sync) Windows.TryGetValue(window, out marshaller);
            // A control's window, such as the controller window, needs no registration: the
            // control itself runs code on its thread.
            if (marshaller == null && target != null && target.GetType().DeclaringType == typeof(Control)) marshaller = Control.FromHandle(window);
            if (target == null || marshaller == null) return false;
            try
            {
                marshaller.BeginInvoke(new Action(() => Deliver(target, window, message, wParam, lParam, data)));
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        static void Deliver(NativeWindow target, IntPtr window, int message, IntPtr wParam, IntPtr lParam, byte[] data)
        {
            IntPtr buffer = IntPtr.Zero;
            // Mono drops exceptions thrown here, so they are reported instead.
            try
            {
                if (data != null)
                {
                    buffer = Marshal.AllocHGlobal(data.Length);
                    Marshal.Copy(data, 0, buffer, data.Length);
                    lParam = buffer;
                }
                // A window released since the post takes no more messages.
                if (NativeWindow.FromHandle(window) == target)
                    WindowProcedure.Invoke(target, new object[] { System.Windows.Forms.Message.Create(window, message, wParam, lParam) });
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Windows stand-in: message 0x" + message.ToString("X4") + " failed: " + (ex.InnerException ?? ex).Message);
            }
            finally
            {
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            }
        }

        // Windows broadcasts to every top-level window of the process. Mono lists the process's
        // windows in its internal Hwnd table; a top-level one has no parent there.
        static void Broadcast(int message, IntPtr wParam)
        {
            Type hwnd = typeof(NativeWindow).Assembly.GetType("System.Windows.Forms.Hwnd");
            Hashtable table = (Hashtable)hwnd.GetField("windows", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            PropertyInfo parent = hwnd.GetProperty("Parent", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            PropertyInfo handle = hwnd.GetProperty("Handle", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            List<IntPtr> windows = new List<IntPtr>();
            lock (table)
            {
                foreach (object entry in table.Values)
                {
                    IntPtr window = (IntPtr)handle.GetValue(entry);
                    if (parent.GetValue(entry) == null && !windows.Contains(window)) windows.Add(window);
                }
            }
            foreach (IntPtr window in windows) Send(window, message, wParam, IntPtr.Zero, null);
        }

        // Notices go to the window on the thread that registered it, which is the thread that
        // created it; one hidden control per such thread carries them there.
        static void Remember(IntPtr window)
        {
            if (threadMarshaller == null)
            {
                threadMarshaller = new Control();
                _ = threadMarshaller.Handle;
            }
            lock (Sync) Windows[window] = threadMarshaller;
        }

        static IntPtr Register(IntPtr window, Guid guid)
        {
            Remember(window);
            lock (Sync)
            {
                IntPtr handle = new IntPtr(++lastHandle);
                Registrations[handle] = new KeyValuePair<IntPtr, Guid>(window, guid);
                return handle;
            }
        }

        static List<IntPtr> Registered(Guid guid)
        {
            List<IntPtr> windows = new List<IntPtr>();
            lock (Sync)
                foreach (KeyValuePair<IntPtr, Guid> registration in Registrations.Values)
                    if (registration.Value == guid) windows.Add(registration.Key);
            return windows;
        }

        internal static IntPtr RegisterDeviceNotification(IntPtr recipient, ref DeviceInterface filter, int flags)
        {
            return filter.DeviceType == DbtDevtypDeviceInterface ? Register(recipient, filter.ClassGuid) : IntPtr.Zero;
        }

        internal static bool UnregisterDeviceNotification(IntPtr notification)
        {
            lock (Sync) return Registrations.Remove(notification);
        }

        // As on Windows, the current value follows at once.
        internal static IntPtr RegisterPowerSettingNotification(IntPtr recipient, ref Guid setting, int flags)
        {
            IntPtr handle = Register(recipient, setting);
            int? value = setting == AcDcPowerSource ? powerSource : setting == LidSwitchStateChange ? lid : (int?)null;
            if (value != null) Send(recipient, WmPowerBroadcast, new IntPtr(PbtPowerSettingChange), IntPtr.Zero, PowerSetting(setting, value.Value));
            return handle;
        }

        internal static bool UnregisterPowerSettingNotification(IntPtr notification)
        {
            lock (Sync) return Registrations.Remove(notification);
        }

        internal static bool WTSRegisterSessionNotification(IntPtr window, int flags)
        {
            Remember(window);
            lock (Sync) SessionWindows.Add(window);
            return true;
        }

        internal static bool WTSUnRegisterSessionNotification(IntPtr window)
        {
            lock (Sync) return SessionWindows.Remove(window);
        }

        static void SessionChange(int change)
        {
            List<IntPtr> windows;
            lock (Sync) windows = new List<IntPtr>(SessionWindows);
            foreach (IntPtr window in windows) Send(window, WmWtsSessionChange, new IntPtr(change), new IntPtr(SessionId), null);
        }

        internal static bool WTSQuerySessionInformation(IntPtr server, uint sessionId, int infoClass, out IntPtr buffer, out uint bytes)
        {
            buffer = IntPtr.Zero;
            bytes = 0;
            // Only the extended information of the one modelled session is answered, where Windows
            // also answers other classes and sessions.
            if (infoClass != WtsSessionInfoEx || sessionId != SessionId) return false;
            WtsInfoEx info = new WtsInfoEx { Level = WtsSessionInfoExLevel1 };
            info.Data = new WtsInfoExLevel1
            {
                SessionId = (int)SessionId,
                SessionFlags = locked ? WtsSessionLocked : WtsSessionUnlocked,
                WinStationName = "Console",
                UserName = Environment.UserName,
                DomainName = Environment.UserDomainName,
                CurrentTime = DateTime.Now.ToFileTime()
            };
            bytes = (uint)Marshal.SizeOf(typeof(WtsInfoEx));
            buffer = Marshal.AllocHGlobal((int)bytes);
            Marshal.StructureToPtr(info, buffer, false);
            return true;
        }

        internal static void WTSFreeMemory(IntPtr memory)
        {
            Marshal.FreeHGlobal(memory);
        }

        internal static bool LockWorkStation()
        {
            locked = true;
            SessionChange(WtsSessionLock);
            return true;
        }

        internal static bool ExitWindowsEx(uint flags, uint reason)
        {
            // Only prints the request; unlike Windows, the session does not end.
            Console.WriteLine("Windows stand-in: " + ((flags & EwxReboot) != 0 ? "restart" : "shut down") + " requested (" + ((flags & EwxForce) != 0 ? "forced" : "not forced") + ").");
            return true;
        }

        // The stand-in keeps no access tokens; every process may shut it down.
        internal static IntPtr GetCurrentProcess() { return new IntPtr(-1); }
        internal static bool OpenProcessToken(IntPtr process, uint access, out IntPtr token) { token = process; return true; }
        /// <summary>
        /// A fixed LUID, and false for any name but the shutdown privilege, unlike Windows, which
        /// looks up every privilege name.
        /// </summary>
        internal static bool LookupPrivilegeValue(string system, string name, out long luid) { luid = 19; return name == SeShutdownName; }
        internal static bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivileges state, int length, IntPtr previous, IntPtr returnLength) { return true; }
        internal static bool CloseHandle(IntPtr handle) { return true; }

        internal static uint GetCurrentProcessId() { return (uint)Process.GetCurrentProcess().Id; }
        /// <summary>
        /// Every process id reports the one modelled session, where Windows looks up that process's
        /// own session.
        /// </summary>
        internal static bool ProcessIdToSessionId(uint processId, out uint sessionId) { sessionId = SessionId; return true; }
        /// <summary>
        /// The managed thread id, not the operating system's thread id that Windows returns.
        /// </summary>
        internal static uint GetCurrentThreadId() { return (uint)Thread.CurrentThread.ManagedThreadId; }
        /// <summary>
        /// The name is ignored: this module's handle comes back for any name.
        /// </summary>
        internal static IntPtr GetModuleHandle(string name) { return Marshal.GetHINSTANCE(typeof(NativeMethods).Module); }
        internal static uint GetTickCount() { return (uint)Environment.TickCount; }

        internal static bool GetCursorPos(out Point point)
        {
            lock (Sync) point = cursor;
            return true;
        }

        internal static bool GetLastInputInfo(ref LastInputInfo info)
        {
            info.Time = (uint)lastInput;
            return true;
        }

        internal static bool SystemParametersInfo(uint action, uint param, out bool value, uint winIni)
        {
            value = action == SpiGetScreenSaverRunning && screensaver;
            // Only the screensaver-running query is answered; every other action fails here,
            // whereas Windows handles many.
            return action == SpiGetScreenSaverRunning;
        }

        internal static int SHQueryUserNotificationState(out int state)
        {
            // 5 is QUNS_ACCEPTS_NOTIFICATIONS: nobody is presenting.
            state = fullscreen ? QunsRunningD3DFullScreen : 5;
            return 0;
        }

        internal static uint CallNtPowerInformation(int level, IntPtr input, uint inputLength, out uint output, uint outputLength)
        {
            output = displayRequired ? EsDisplayRequired : 0;
            // STATUS_NOT_SUPPORTED for any other information level.
            return level == SystemExecutionState ? 0 : 0xC00000BB;
        }
    }
}
