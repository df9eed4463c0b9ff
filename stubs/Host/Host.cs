// Stand-in for the host program's framework: only what the plug-in and the example host call.
using System;
using System.Threading;

namespace EasyAoi.Halcon
{
    /// <summary>
    /// One inspected product; Quality is its grade.
    /// </summary>
    public class Cell
    {
        public int Quality { get; set; }
    }
}

namespace EasyAoi.Halcon.Framework
{
    public enum SorterStatusType { Normal, ByPass, ByPassing }

    public interface IElement
    {
        string DisplayName { get; }
    }

    public delegate void FrontProcessFinishedEventHandler(Cell e, AutoResetEvent[] resetEvent, int index);

    public class CoreManager
    {
        public static CoreManager Instance { get; } = new CoreManager();

        private int _sorterStatus;

        // Read afresh on every access, since a plug-in may wait in a loop for it to change.
        public SorterStatusType SorterStatus
        {
            get => (SorterStatusType)Volatile.Read(ref _sorterStatus);
            set => Volatile.Write(ref _sorterStatus, (int)value);
        }

        public event FrontProcessFinishedEventHandler OnFrontProcessFinished;

        /// <summary>
        /// The host hands a finished inspection result to the comm plug-ins.
        /// </summary>
        public void RaiseFrontProcessFinished(Cell cell, AutoResetEvent[] resetEvent, int index)
        {
            OnFrontProcessFinished?.Invoke(cell, resetEvent, index);
        }
    }
}

namespace EasyAoi.Halcon.Framework.Comm
{
    public enum SorterSender { AllCell }

    public delegate void GetTriggerEventHandler(SorterSender sender, int index);

    public interface IComm
    {
        event GetTriggerEventHandler OnTrigger;
        bool IsCommOn { get; set; }
        void Init();
        bool OpenComm();
        bool CloseComm();
        void SendPhotoCompletionSignal();
    }

    public abstract class SerialMaster
    {
        public bool IsOnPolling { get; set; }
        public abstract void Poll();
        public abstract void StopPoll();
    }
}

namespace EasyAoi.Halcon.Utility.Logging
{
    public static class Log
    {
        public static void Debug(string message)
        {
            Console.WriteLine(message);
        }
    }
}
