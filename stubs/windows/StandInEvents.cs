// Stands in for Windows: the events that Windows would see (input, devices, power, session,
// shutdown) come as lines appended to the file named by WINDOWS_STANDIN_EVENTS.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SentinelTrigger
{
    internal static partial class NativeMethods
    {
        const int WmKeyUp = 0x0101;
        const int WmLeftButtonUp = 0x0202;
        const int KeyReleased = 0x80;
        const int PbtApmResumeAutomatic = 0x12;
        const int WtsConsoleConnect = 0x1;
        const int WtsRemoteConnect = 0x3;
        // The device-interface classes and power settings that Windows announces here.
        static readonly Guid UsbDevice = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");
        static readonly Guid MonitorDevice = new Guid("E6F07B5F-EE97-4A90-B076-33F57BF4EAA7");
        static readonly Guid AcDcPowerSource = new Guid("5D3E9A59-E9D5-4B00-A6BD-FF34FF516548");
        static readonly Guid LidSwitchStateChange = new Guid("BA3E0F4D-B817-4094-A2D1-D56379E6A0F3");

        // KBDLLHOOKSTRUCT.
        [StructLayout(LayoutKind.Sequential)]
        struct KeyboardInput
        {
            public int VirtualKey;
            public int ScanCode;
            public int Flags;
            public uint Time;
            public UIntPtr ExtraInfo;
        }

        // MSLLHOOKSTRUCT.
        [StructLayout(LayoutKind.Sequential)]
        struct MouseInput
        {
            public Point Point;
            public int MouseData;
            public int Flags;
            public uint Time;
            public UIntPtr ExtraInfo;
        }

        static void StartEvents()
        {
            string path = Environment.GetEnvironmentVariable("WINDOWS_STANDIN_EVENTS");
            if (String.IsNullOrEmpty(path)) return;
            Thread reader = new Thread(() => ReadEvents(path));
            reader.Name = "Windows stand-in events";
            reader.IsBackground = true;
            reader.Start();
        }

        // Only lines appended after the program started are events; a line counts once its
        // newline is written.
        static void ReadEvents(string path)
        {
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete))
                {
                    stream.Seek(0, SeekOrigin.End);
                    byte[] chunk = new byte[4096];
                    string pending = "";
                    while (true)
                    {
                        // A file emptied by its writer is read again from its start.
                        if (stream.Length < stream.Position) stream.Seek(0, SeekOrigin.Begin);
                        int read = stream.Read(chunk, 0, chunk.Length);
                        if (read == 0)
                        {
                            Thread.Sleep(100);
                            continue;
                        }
                        pending += Encoding.UTF8.GetString(chunk, 0, read);
                        int end;
                        while ((end = pending.IndexOf('\n')) >= 0)
                        {
                            ApplyStandInEvent(pending.Substring(0, end));
                            pending = pending.Substring(end + 1);
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // Mono aborts this background reader when the program exits.
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Windows stand-in: the events file " + path + " could not be read: " + ex.Message);
            }
        }

        internal static void ApplyStandInEvent(string line)
        {
            string[] words = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            Keys key;
            int x, y;
            if (words[0] == "key" && words.Length == 2 && Enum.TryParse(words[1], true, out key))
            {
                // Only the virtual key is set; unlike Windows hook data, the scan code and extra
                // info stay zero.
                KeyboardInput input = new KeyboardInput { VirtualKey = (int)(key & Keys.KeyCode), Time = GetTickCount() };
                Input(WhKeyboardLl, WmKeyDown, input);
                input.Flags = KeyReleased;
                Input(WhKeyboardLl, WmKeyUp, input);
                return;
            }
            if (words[0] == "move" && words.Length == 3 && Int32.TryParse(words[1], out x) && Int32.TryParse(words[2], out y))
            {
                lock (Sync) cursor = new Point { X = x, Y = y };
                Input(WhMouseLl, WmMouseMove, new MouseInput { Point = cursor, Time = GetTickCount() });
                return;
            }
            switch (String.Join(" ", words))
            {
                case "click":
                    Input(WhMouseLl, WmLeftButtonDown, new MouseInput { Point = cursor, Time = GetTickCount() });
                    Input(WhMouseLl, WmLeftButtonUp, new MouseInput { Point = cursor, Time = GetTickCount() });
                    break;
                case "usb arrival": DeviceChange(UsbDevice, DbtDeviceArrival); break;
                case "usb removal": DeviceChange(UsbDevice, DbtDeviceRemoveComplete); break;
                case "monitor connected": DeviceChange(MonitorDevice, DbtDeviceArrival); break;
                case "monitor disconnected": DeviceChange(MonitorDevice, DbtDeviceRemoveComplete); break;
                // Windows sends the colour depth in wParam and the resolution in lParam; both are
                // zero here.
                case "display change": Broadcast(WmDisplayChange, IntPtr.Zero); break;
                case "resume": Broadcast(WmPowerBroadcast, new IntPtr(PbtApmResumeAutomatic)); break;
                case "power ac": PowerSettingChange(AcDcPowerSource, powerSource = PowerSourceAc); break;
                case "power battery": PowerSettingChange(AcDcPowerSource, powerSource = PowerSourceBattery); break;
                case "lid open": PowerSettingChange(LidSwitchStateChange, lid = LidSwitchOpen); break;
                case "lid closed": PowerSettingChange(LidSwitchStateChange, lid = LidSwitchClosed); break;
                case "lock": LockWorkStation(); break;
                case "unlock": locked = false; SessionChange(WtsSessionUnlock); break;
                case "remote connect": SessionChange(WtsRemoteConnect); break;
                case "console connect": SessionChange(WtsConsoleConnect); break;
                case "screensaver on": screensaver = true; break;
                case "screensaver off": screensaver = false; break;
                case "fullscreen on": fullscreen = true; break;
                case "fullscreen off": fullscreen = false; break;
                case "display-required on": displayRequired = true; break;
                case "display-required off": displayRequired = false; break;
                // The end of the Windows session, and its cancellation (WM_ENDSESSION, wParam 0).
                case "shutdown query": Broadcast(WmQueryEndSession, IntPtr.Zero); break;
                case "shutdown cancel": Broadcast(WmEndSession, IntPtr.Zero); break;
                default: Console.Error.WriteLine("Windows stand-in: unknown event line skipped: " + line); break;
            }
        }

        // Each low-level hook of the kind is called on its own thread, the next time that
        // thread retrieves a message, with the input structure in lParam.
        static void Input(int kind, int message, object input)
        {
            lastInput = Environment.TickCount;
            lock (Sync)
            {
                foreach (KeyValuePair<IntPtr, Hook> hook in Hooks)
                {
                    Queue<object> queue;
                    if (hook.Value.Kind != kind || !Queues.TryGetValue(hook.Value.Thread, out queue)) continue;
                    IntPtr handle = hook.Key;
                    HookProc callback = hook.Value.Callback;
                    queue.Enqueue(new Action(() =>
                    {
                        lock (Sync) if (!Hooks.ContainsKey(handle)) return;
                        IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(input));
                        try
                        {
                            Marshal.StructureToPtr(input, buffer, false);
                            // The hook's return value is ignored here, while on Windows a nonzero
                            // return from a low-level hook keeps the input from going further.
                            callback(0, new IntPtr(message), buffer);
                        }
                        finally { Marshal.FreeHGlobal(buffer); }
                    }));
                }
                Monitor.PulseAll(Sync);
            }
        }

        // DEV_BROADCAST_DEVICEINTERFACE_W with the device's name after the class GUID.
        static void DeviceChange(Guid deviceClass, int change)
        {
            // Every device of a class gets this same made-up path, unlike Windows, which names the
            // actual device.
            byte[] name = Encoding.Unicode.GetBytes(@"\\?\STANDIN#DEVICE#1#" + deviceClass.ToString("B") + "\0");
            byte[] data = new byte[28 + name.Length];
            BitConverter.GetBytes(data.Length).CopyTo(data, 0);
            BitConverter.GetBytes(DbtDevtypDeviceInterface).CopyTo(data, 4);
            deviceClass.ToByteArray().CopyTo(data, 12);
            name.CopyTo(data, 28);
            foreach (IntPtr window in Registered(deviceClass)) Send(window, WmDeviceChange, new IntPtr(change), IntPtr.Zero, data);
        }

        static void PowerSettingChange(Guid setting, int value)
        {
            foreach (IntPtr window in Registered(setting)) Send(window, WmPowerBroadcast, new IntPtr(PbtPowerSettingChange), IntPtr.Zero, PowerSetting(setting, value));
        }

        // POWERBROADCAST_SETTING: the setting GUID, the data length, then a 4-byte value.
        static byte[] PowerSetting(Guid setting, int value)
        {
            byte[] data = new byte[24];
            setting.ToByteArray().CopyTo(data, 0);
            BitConverter.GetBytes(4).CopyTo(data, 16);
            BitConverter.GetBytes(value).CopyTo(data, 20);
            return data;
        }
    }
}
