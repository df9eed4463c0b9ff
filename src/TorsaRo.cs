/*
 * Drives a serial digital I/O module for a sorter. OpenComm opens the port, subscribes to
 * CoreManager's front-process-finished event, resets the outputs and starts a background loop that
 * reads the inputs about every 20 ms. Input bit 0 raises a one-shot trigger that turns on output
 * bit 1 and fires OnTrigger. Input bit 1, together with a result stored by OnProcessFinished,
 * writes a quality grade to output bits 4 and 5 and pulses output bit 2. All port traffic goes
 * through ReadDi, WriteDo and WriteDobit, which lock on the instance so that requests and replies
 * from the polling thread and the background tasks do not interleave.
 */
using System;
using System.ComponentModel.Composition;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using EasyAoi.Halcon;
using EasyAoi.Halcon.Framework;
using EasyAoi.Halcon.Framework.Comm;
using EasyAoi.Halcon.Utility.Logging;
namespace TorsaRo
{
    [Export(typeof(IComm))]
    public class TorsaRo : SerialMaster, IComm, IElement
    {
        /// <summary>
        /// The 200 ms ReadTimeout makes ReadByte throw TimeoutException when the device stops
        /// replying. In the polling loop this exception is caught and logged.
        /// </summary>
        private readonly SerialPort _port;
        private readonly object _trigger0 = new object();
        private readonly object _result0 = new object();
        private bool _isOpen = false;
        private Cell _cell;
        public string DisplayName { get; } = "TorsaRo";

        /// <summary>
        /// Set by OnProcessFinished and cleared by GrsResponse0 once the grade has been written, so
        /// each finished cell produces at most one grade output.
        /// </summary>
        private bool _resultOk = false;
        private bool _triggerLatched = false;
        private int _commandIndex = 0;
        /// <summary>
        /// Holds one reply from ReadDi up to, but not including, the terminating CR. _commandIndex
        /// is the next free position in it.
        /// </summary>
        private readonly byte[] _commandBytes = null;
        public TorsaRo()
        {
            _port = new SerialPort
            {
                PortName = "COM1",
                BaudRate = 115200,
                DataBits = 8,
                StopBits = StopBits.One,
                Parity = Parity.None,
                ReadTimeout = 200
            };
            _commandBytes = new byte[100];
        }

        /// <summary>
        /// The port must be open before Reset and Poll, because both write to it. A second call
        /// while the port is open changes nothing and returns false.
        /// </summary>
        public bool OpenComm()
        {
            if (!_isOpen)
            {
                _port.Open();
                _isOpen = true;
                // 监听CoreManager前处理完成事件
                CoreManager.Instance.OnFrontProcessFinished += OnProcessFinished;
                // 复位
                Reset();
                // 启动信号监听
                Thread.Sleep(10);
                Poll();
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// StopPoll runs before the port closes, so its write to output 0 still reaches the device.
        /// </summary>
        public bool CloseComm()
        {
            if (_isOpen)
            {
                _isOpen = false;
                // 停止监听信号
                StopPoll();
                _port.Close();
                // 取消前处理完成事件监听
                CoreManager.Instance.OnFrontProcessFinished -= OnProcessFinished;

                return true;
            }
            else
                return false;
        }

        public event GetTriggerEventHandler OnTrigger;
        /// <summary>
        /// Poll only starts the loop when this is false.
        /// </summary>
        public bool IsCommOn { get; set; }

        public void Init()
        {
        }

        private void GetTrigger0(bool s)
        {
            // _triggerLatched makes a held trigger input fire only once; it is cleared by the
            // background task only after the sorter leaves ByPass/ByPassing and GET0 is switched
            // off, or that write fails.
            if (!_triggerLatched)
                if (s)
                {
                    // 只允许一次触发
                    _triggerLatched = true;

                    Log.Debug("GetTrigger0 On");


                    System.Threading.Thread.Sleep(20);
                    // 发送GET0信号
                    WriteDobit(1, 1, 1);
                    System.Threading.Thread.Sleep(20);
                    // The loop spins without any delay, so output bit 1 stays on for as long as
                    // the sorter reports ByPass or ByPassing.
                    Task.Factory.StartNew(() =>
                    {
                        while (CoreManager.Instance.SorterStatus == SorterStatusType.ByPass ||
                               CoreManager.Instance.SorterStatus == SorterStatusType.ByPassing)
                        {
                        }

                        try
                        {
                            // 关闭GET0信号
                            System.Threading.Thread.Sleep(20);
                            WriteDobit(1, 1, 0);
                            System.Threading.Thread.Sleep(20);
                            Log.Debug("GetTrigger0 OFF");
                        }
                        finally
                        {
                            _triggerLatched = false;
                        }
                    });

                    // 复位GRS1,GRS2信号
                    WriteDobit(1, 4, 0);
                    WriteDobit(1, 5, 0);

                    // This is raised on the polling thread after the grade bits are cleared, so
                    // handlers finish before the next input read.
                    OnTrigger?.Invoke(SorterSender.AllCell, 0);
                }
        }

        // 处理GRS响应
        private void GrsResponse0(bool s)
        {
            // Nothing happens unless input bit 1 is high and a result is pending. While no result
            // is pending, a held input is ignored on every poll.
            if (s)
                if (_resultOk)
                {
                    Log.Debug("GRS Start0");
                    // 获取品质等级
                    var grade = _cell.Quality;
                    // Out-of-range grades are sent as 5; for example, a quality of 0 or 7 is
                    // written the same way as 5.
                    if (grade < 1 || grade > 5) grade = 5;
                    Log.Debug($"Quality :{grade};");

                    System.Threading.Thread.Sleep(20);
                    // 复位GRS1,GRS2信号
                    WriteDobit(1, 4, 0);
                    // Both grade bits are cleared first so that a previous grade cannot leak
                    // through. The encoding is then: grade 1 sets bit 4, grade 2 sets bit 5, and
                    // any other grade sets both.
                    WriteDobit(1, 5, 0);

                    // 写入GRS信号
                    if (grade == 1)
                    {
                        WriteDobit(1, 4, 1);
                    }
                    else if (grade == 2)
                    {
                        WriteDobit(1, 5, 1);
                    }
                    else
                    {
                        // Grades 3, 4 and 5 all produce the same pair of bits.
                        WriteDobit(1, 4, 1);
                        WriteDobit(1, 5, 1);
                    }


                    // 开启GRS0信号
                    WriteDobit(1, 2, 1);
                    Log.Debug("GRS On");
                    // GRS0信号保持复位
                    Task.Factory.StartNew(() =>
                    {
                        // The bit-2 pulse lasts about 20 ms plus one write round trip. It runs on
                        // its own task, so polling carries on meanwhile.
                        System.Threading.Thread.Sleep(20);
                        WriteDobit(1, 2, 0);
                        Log.Debug("GRS Off");
                    });
                    // 信号完成复位结果值，等待下个一比对产品到来
                    _resultOk = false;
                }
        }

        #region 私有成员

        /// <summary>
        /// The cell and flag are stored before resetEvent[index] is set, so the waiting caller
        /// resumes only once the result is visible to GrsResponse0 on the polling thread.
        /// </summary>
        private void OnProcessFinished(Cell e, AutoResetEvent[] resetEvent, int index)
        {
            _cell = e;
            _resultOk = true;
            resetEvent[index].Set();
        }

        public override void Poll()
        {
            if (!IsCommOn)
            {
                // This flag must be set before the task starts, or the loop would exit at once.
                // StopPoll clears it to end the loop after its current pass.
                IsOnPolling = true;
                Task.Factory.StartNew(SerialAsciiMasterPollingInputs);
                // Sends "#010001\r" (see WriteDo), turning on output 0 while polling runs.
                // StopPoll and Reset write it back to 0.
                this.WriteDo(1, 0, 1);
                Log.Debug("Lorvebex ListenAsync...");
            }
        }

        public override void StopPoll()
        {
            IsOnPolling = false;
            this.WriteDo(1, 0, 0);
            Log.Debug("Lorvebex StopListen!");
        }

        /// <summary>
        /// 轮询Di
        /// </summary>
        private void SerialAsciiMasterPollingInputs()
        {
            // Each pass reads the inputs once, then handles the trigger before the grade response.
            // An exception, such as a read timeout, only skips the rest of that pass.
            while (IsOnPolling)
                try
                {
                    int value = 0;
                    System.Threading.Thread.Sleep(20);
                    ReadDi(1, out value);
                    GetTrigger0((value & 1) == 1);
                    GrsResponse0((value & 2) == 2);
                }
                catch (Exception exp)
                {
                    Log.Debug(exp.Message);
                }
        }
        /// <summary>
        /// 复位
        /// </summary>
        public void Reset()
        {
            this.WriteDo(1, 0, 0);
        }

        public void ReadDi(int addr, out int value)
        {
            lock (this)
            {
                // Stale bytes are drained so that the reply read below belongs to this request.
                while (_port.BytesToRead > 0)
                {
                    var temp = new byte[_port.BytesToRead];
                    _port.Read(temp, 0, temp.Length);
                }
                // 发送数据到设备
                var WriteBytes = new byte[4];
                WriteBytes[0] = 0x40;
                WriteBytes[1] = 0x30;
                // Addresses must be 0 to 9 to stay an ASCII digit; for example, address 1 sends
                // "@01\r".
                WriteBytes[2] = (byte)(0x30 + addr);
                WriteBytes[3] = 0x0d;
                _port.Write(WriteBytes, 0, 4);

                try
                {
                    // 等待应答结果值
                    while (true)
                    {
                        var rbit = _port.ReadByte();
                        if (rbit == 0x0d)
                            break;
                        else
                            _commandBytes[_commandIndex++] = (byte)rbit;
                    }

                    // The input state is the fifth reply byte read as an ASCII digit. If that byte
                    // is '3', the value is 3 and both input bits count as high.
                    value = _commandBytes[4] - 0x30;
                }
                finally
                {
                    // Also after a reply that times out partway, so the next reply starts at index 0.
                    for (int i = 0; i < _commandIndex; i++)
                        _commandBytes[i] = 0x00;
                    _commandIndex = 0;
                }
            }


        }

        /// <summary>
        /// Sends an eight-byte ASCII frame: '#', '0', address digit, "00", high digit, low digit,
        /// CR. For example, WriteDo(1, 0, 1) sends "#010001\r". Every value must be 0 to 9.
        /// </summary>
        public void WriteDo(int addr, int highValue, int lowValue)
        {
            var commandBuffer = new byte[8];
            commandBuffer[0] = 0x23;
            commandBuffer[1] = 0x30;
            commandBuffer[2] = (byte)(0x30 + addr);
            commandBuffer[3] = 0x30;
            commandBuffer[4] = 0x30;
            commandBuffer[5] = (byte)(0x30 + highValue);
            commandBuffer[6] = (byte)(0x30 + lowValue);
            commandBuffer[7] = 0x0d;
            lock (this)
            {
                _port.Write(commandBuffer, 0, 8);
                // 等待应答
                System.Threading.Thread.Sleep(20);
                // Reply bytes are discarded up to the CR. If the device stays silent, ReadByte
                // throws after the 200 ms timeout and the lock is released.
                while (!(_port.ReadByte() == 0x0d))
                {
                    System.Threading.Thread.Sleep(5);
                }
            }
        }

        /// <summary>
        /// The frame sets a single output bit: '#', '0', address digit, '1', bit digit, '0', value
        /// digit, CR. For example, WriteDobit(1, 4, 1) sends "#011401\r".
        /// </summary>
        public void WriteDobit(int addr, int bit, int Value)
        {
            var commandBuffer = new byte[8];
            commandBuffer[0] = 0x23;
            commandBuffer[1] = 0x30;
            commandBuffer[2] = (byte)(0x30 + addr);
            commandBuffer[3] = 0x31;
            commandBuffer[4] = (byte)(0x30 + bit);
            commandBuffer[5] = 0x30;

            commandBuffer[6] = (byte)(0x30 + Value);
            commandBuffer[7] = 0x0d;
            lock (this)
            {
                _port.Write(commandBuffer, 0, 8);
                // 等待应答
                System.Threading.Thread.Sleep(20);
                while (!(_port.ReadByte() == 0x0d))
                {
                    System.Threading.Thread.Sleep(5);
                }
            }
        }

        public void SendPhotoCompletionSignal()
        {
        }

        #endregion
    }
}
