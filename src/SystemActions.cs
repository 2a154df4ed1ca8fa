using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace SentinelTrigger
{
    // The real Windows actions: lock, shut down and restart. Both stay behind the licence, so
    // without an activation nothing here reaches Windows.
    internal sealed class SystemActions : ISystemActions
    {
        private readonly Action beforePower;
        private readonly LicenseService license;

        internal SystemActions(Action beforePower, LicenseService license)
        {
            this.beforePower = beforePower;
            this.license = license;
        }

        public bool Lock(out string error)
        {
            if (!Licensed(out error)) return false;
            if (NativeMethods.LockWorkStation()) return true;
            error = WindowsError();
            return false;
        }

        public bool Power(bool restart, bool force, out string error)
        {
            if (!Licensed(out error)) return false;
            beforePower();
            uint flags = (restart ? NativeMethods.EwxReboot : NativeMethods.EwxPowerOff) | (force ? NativeMethods.EwxForce : 0);
            if (EnableShutdownPrivilege() && NativeMethods.ExitWindowsEx(flags, NativeMethods.ShutdownReasonPlanned)) return true;
            error = WindowsError();
            return false;
        }

        private bool Licensed(out string error)
        {
            if (license != null && license.CanRunRealActions) { error = null; return true; }
            error = license == null ? "Activation required for real system actions." : license.Status;
            return false;
        }

        private static bool EnableShutdownPrivilege()
        {
            IntPtr token;
            if (!NativeMethods.OpenProcessToken(NativeMethods.GetCurrentProcess(), NativeMethods.TokenAdjustPrivileges | NativeMethods.TokenQuery, out token)) return false;
            try
            {
                NativeMethods.TokenPrivileges state = new NativeMethods.TokenPrivileges { Count = 1, Attributes = NativeMethods.SePrivilegeEnabled };
                // An account without the privilege still gets a successful adjustment; ExitWindowsEx
                // then fails and its error names the missing privilege.
                return NativeMethods.LookupPrivilegeValue(null, NativeMethods.SeShutdownName, out state.Luid)
                    && NativeMethods.AdjustTokenPrivileges(token, false, ref state, 0, IntPtr.Zero, IntPtr.Zero);
            }
            // CloseHandle is declared without SetLastError, so the error read afterwards is still
            // the one from the call that failed.
            finally { NativeMethods.CloseHandle(token); }
        }

        private static string WindowsError()
        {
            return new Win32Exception(Marshal.GetLastWin32Error()).Message;
        }
    }
}
