// Stand-in for the serial digital I/O module on COM1: socat makes the pair COM1 / COM1.io in the
// current folder, and this class answers the plug-in's ASCII frames on COM1.io from its own state.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace IoModule
{
    public sealed class IoModule : IDisposable
    {
        private readonly Process _socat;
        private readonly SerialPort _port;
        private readonly Thread _server;
        private volatile bool _running = true;
        private volatile int _di;
        private volatile int _do;
        private volatile bool _cutReplies;

        /// <summary>Input lines: bit 0 trigger, bit 1 grade request.</summary>
        public int Di { get => _di; set => _di = value; }

        /// <summary>Output lines as last written by the plug-in.</summary>
        public int Do => _do;

        /// <summary>While set, each reply is sent without its closing CR, as by a module that stalls mid-reply.</summary>
        public bool CutReplies { get => _cutReplies; set => _cutReplies = value; }

        /// <summary>Raised with the whole output word after each write frame.</summary>
        public event Action<int> DoWritten;

        public IoModule()
        {
            File.Delete("COM1");
            File.Delete("COM1.io");
            _socat = Process.Start("socat", "pty,raw,echo=0,link=COM1 pty,raw,echo=0,link=COM1.io");
            var deadline = DateTime.Now.AddSeconds(10);
            while (!(File.Exists("COM1") && File.Exists("COM1.io")))
            {
                if (DateTime.Now > deadline || _socat.HasExited)
                    throw new IOException("socat made no COM1 / COM1.io");
                Thread.Sleep(10);
            }
            _port = new SerialPort("COM1.io", 115200) { ReadTimeout = 100 };
            _port.Open();
            _server = new Thread(Serve) { IsBackground = true };
            _server.Start();
        }

        private void Serve()
        {
            var frame = new StringBuilder();
            while (_running)
            {
                int b;
                try { b = _port.ReadByte(); }
                catch (TimeoutException) { continue; }
                catch (Exception) when (!_running) { return; }
                if (b != 0x0d)
                {
                    frame.Append((char)b);
                    continue;
                }
                var reply = Answer(frame.ToString());
                frame.Clear();
                if (reply != null)
                    _port.Write(_cutReplies ? reply.TrimEnd('\r') : reply);
            }
        }

        private string Answer(string frame)
        {
            // @0a: read; reply > + DO + DI, two hex digits each
            if (frame.Length == 3 && frame[0] == '@')
                return $">{_do:X2}{_di:X2}\r";
            if (frame.Length != 7 || frame[0] != '#')
                return null;
            if (frame[3] == '1')
            {
                // #0a1n0v: output line n set to v
                var mask = 1 << (frame[4] - '0');
                _do = frame[6] == '0' ? _do & ~mask : _do | mask;
            }
            else if (frame[3] == '0' && frame[4] == '0')
                // #0a00hh: the whole output word
                _do = Convert.ToInt32(frame.Substring(5, 2), 16);
            else
                return null;
            DoWritten?.Invoke(_do);
            return ">\r";
        }

        public void Dispose()
        {
            _running = false;
            _server.Join();
            _port.Close();
            _socat.Kill();
            _socat.WaitForExit();
        }

        public static void Main()
        {
            using var module = new IoModule();
            module.DoWritten += value => Console.WriteLine($"DO {value:X2}");
            Console.WriteLine("I/O module on COM1; type a DI value in hex (1 trigger, 2 grade request, 0 off), an empty line ends");
            string line;
            while (!string.IsNullOrEmpty(line = Console.ReadLine()))
                module.Di = Convert.ToInt32(line.Trim(), 16);
        }
    }
}
