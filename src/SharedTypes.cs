using System;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace SentinelTrigger
{
    // One bit per monitored event. AppSettings.LockedEventMask gathers the device, power and
    // session bits.
    [Flags]
    internal enum TriggerEvents
    {
        None = 0,
        MouseMove = 1,
        MouseButton = 2,
        Keyboard = 4,
        UsbArrival = 8,
        UsbRemoval = 16,
        Resume = 64,
        DisplayChange = 128,
        MonitorConnected = 256,
        MonitorDisconnected = 512,
        PowerUnplugged = 1024,
        LidOpened = 2048,
        RemoteConnected = 4096,
        RemoteDisconnected = 8192,
        AllConfigurable = MouseMove | MouseButton | Keyboard | UsbArrival | UsbRemoval | Resume |
            DisplayChange | MonitorConnected | MonitorDisconnected | PowerUnplugged | LidOpened |
            RemoteConnected | RemoteDisconnected,
        All = AllConfigurable
    }

    // LockWindows through Ignore are the normal responses (AppSettings.IsNormalResponse), and
    // LockWindows is 0 so a rule left at its default locks.
    internal enum ResponseKind
    {
        LockWindows = 0,
        Shutdown,
        Restart,
        LockThenRestart,
        Ignore,
        Inherit
    }

    internal enum RunPhase
    {
        Disabled = 0,
        Countdown,
        Armed,
        LockedMonitoring,
        WaitingForLock,
        WaitingForRestartLock,
        WaitingForPower,
        Failed
    }

    // NativeMonitor's gate of 0 reads as Disarmed.
    internal enum MonitorMode
    {
        Disarmed = 0,
        Armed,
        Capturing
    }

    internal interface ISystemActions
    {
        bool Lock(out string error);
        bool Power(bool restart, bool force, out string error);
    }

    internal interface IProductTransport
    {
        // A null body sends a GET; the answer is read up to maximumBytes.
        Task<byte[]> SendAsync(Uri address, byte[] body, int maximumBytes, CancellationToken cancellation);
    }

    internal interface ILicenseStore
    {
        SignedLicense Load();
        void Save(SignedLicense signed);
        void Clear();
    }

    [DataContract]
    internal sealed class HistoryEntry
    {
        [DataMember] public string TimeUtc;
        [DataMember] public string Event;
        [DataMember] public string Profile;
        [DataMember] public string Action;
        [DataMember] public string Outcome;
        [DataMember] public bool DryRun;
    }
}
