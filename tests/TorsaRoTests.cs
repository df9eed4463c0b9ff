/*
 * Runs the TorsaRo plug-in, taken from MEF by its IComm export, against the simulated serial I/O
 * module. The tests check both the output word the module now holds and every word it recorded
 * being written. Each test builds a fresh module and plug-in in the constructor, and Dispose tears
 * them down in a fixed order. Assertions on module state poll through Until, because the module
 * updates that state on its own server thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Threading;
using EasyAoi.Halcon;
using EasyAoi.Halcon.Framework;
using EasyAoi.Halcon.Framework.Comm;
using Xunit;

namespace Tests
{
    public class TorsaRoTests : IDisposable
    {
        /// <summary>
        /// xUnit creates one class instance per test, so each test gets its own socat pair; the
        /// constructor throws IOException if socat makes no ports within ten seconds.
        /// </summary>
        private readonly IoModule.IoModule _io = new IoModule.IoModule();
        /// <summary>
        /// DoWritten fires on the module's server thread, so every access to this list takes its
        /// lock.
        /// </summary>
        private readonly List<int> _written = new List<int>();
        private readonly IComm _comm;

        public TorsaRoTests()
        {
            _io.DoWritten += value => { lock (_written) _written.Add(value); };
            // As the host does: the plug-in comes out of MEF by its export.
            var container = new CompositionContainer(new AssemblyCatalog(typeof(global::TorsaRo.TorsaRo).Assembly));
            _comm = container.GetExportedValue<IComm>();
        }

        public void Dispose()
        {
            _comm.CloseComm();
            // SorterStatus lives on the CoreManager singleton shared by all tests, so it is put
            // back to Normal here or a later test would start in bypass.
            CoreManager.Instance.SorterStatus = SorterStatusType.Normal;
            // The module is disposed last, after CloseComm has had the chance to write to it.
            _io.Dispose();
        }

        /// <summary>
        /// Checks the condition every 5 ms for up to 5 seconds and returns false on timeout, so the
        /// calling Assert.True fails instead of hanging.
        /// </summary>
        private static bool Until(Func<bool> condition)
        {
            var deadline = DateTime.Now.AddSeconds(5);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                    return false;
                Thread.Sleep(5);
            }
            return true;
        }

        private int[] Written()
        {
            // Returns a copy taken under the lock, so callers can enumerate it while the server
            // thread keeps adding.
            lock (_written) return _written.ToArray();
        }

        [Fact]
        public void OpenAndCloseSwitchTheReadyLine()
        {
            Assert.True(_comm.OpenComm());
            // A second open, like the second close below, returns false when the plug-in is
            // already in that state.
            Assert.False(_comm.OpenComm());
            Assert.True(Until(() => _io.Do == 0x01));
            Assert.True(_comm.CloseComm());
            Assert.False(_comm.CloseComm());
            Assert.Equal(0x00, _io.Do);
        }

        [Fact]
        public void TriggerRaisesOnTriggerAndAnswersGet0()
        {
            var triggers = new List<(SorterSender, int)>();
            _comm.OnTrigger += (sender, index) => { lock (triggers) triggers.Add((sender, index)); };
            _comm.OpenComm();
            ((global::TorsaRo.TorsaRo)_comm).WriteDo(1, 3, 1);

            _io.Di = 1;
            Assert.True(Until(() => { lock (triggers) return triggers.Count > 0; }));
            _io.Di = 0;
            lock (triggers) Assert.Equal((SorterSender.AllCell, 0), triggers[0]);
            // Bit 1 may be off again by the time Do is read, so the recorded writes are searched
            // instead.
            Assert.Contains(Written(), value => (value & 0x02) != 0);
            Assert.True(Until(() => _io.Do == 0x01));
        }

        [Fact]
        public void TriggerDuringBypassFiresOnceAndHoldsGet0()
        {
            var triggers = 0;
            _comm.OnTrigger += (sender, index) => Interlocked.Increment(ref triggers);
            CoreManager.Instance.SorterStatus = SorterStatusType.ByPass;
            _comm.OpenComm();

            _io.Di = 1;
            Assert.True(Until(() => (_io.Do & 0x02) != 0));
            // The pause gives any repeat trigger time to appear before checking that bypass yields
            // one trigger while the word holds bits 0 and 1 (0x03).
            Thread.Sleep(300);
            Assert.Equal(1, triggers);
            Assert.Equal(0x03, _io.Do);

            _io.Di = 0;
            CoreManager.Instance.SorterStatus = SorterStatusType.Normal;
            Assert.True(Until(() => _io.Do == 0x01));
            Assert.Equal(1, triggers);

            // A GET0-off write whose reply times out still frees the next trigger.
            CoreManager.Instance.SorterStatus = SorterStatusType.ByPass;
            _io.Di = 1;
            Assert.True(Until(() => triggers == 2));
            _io.Di = 0;
            // With replies cut, the module sends the reply to the bit-1-off write without its
            // closing CR.
            _io.CutReplies = true;
            CoreManager.Instance.SorterStatus = SorterStatusType.Normal;
            Assert.True(Until(() => _io.Do == 0x01));
            // Waits past the plug-in's reply timeout before replies are made whole again.
            Thread.Sleep(400);
            _io.CutReplies = false;
            _io.Di = 1;
            Assert.True(Until(() => triggers == 3));
        }

        [Theory]
        [InlineData(1, 0x10)]
        [InlineData(2, 0x20)]
        [InlineData(9, 0x30)]
        public void GradeRequestSetsGradeLinesAndPulsesGrs0(int quality, int gradeLines)
        {
            _comm.OpenComm();
            var resetEvent = new[] { new AutoResetEvent(false) };
            CoreManager.Instance.RaiseFrontProcessFinished(new Cell { Quality = quality }, resetEvent, 0);
            // WaitOne(0) does not block, so it passes only if the handler signalled the event
            // during the raise.
            Assert.True(resetEvent[0].WaitOne(0));

            _io.Di = 2;
            // The pulse word is the grade lines with bits 0 and 2; for quality 2 that is 0x25, and
            // the word then settles to 0x21.
            Assert.True(Until(() => Written().Any(value => value == (gradeLines | 0x05))));
            Assert.True(Until(() => _io.Do == (gradeLines | 0x01)));
        }

        [Fact]
        public void GradeRequestWithoutNewResultGivesNoPulse()
        {
            _comm.OpenComm();
            CoreManager.Instance.RaiseFrontProcessFinished(new Cell { Quality = 1 }, new[] { new AutoResetEvent(false) }, 0);
            _io.Di = 2;
            Assert.True(Until(() => Written().Any(value => (value & 0x04) != 0)));
            // Clearing here leaves only the writes made while the request is still held.
            lock (_written) _written.Clear();

            // The request is held, but the one result is spent.
            Thread.Sleep(300);
            Assert.DoesNotContain(Written(), value => (value & 0x04) != 0);
        }

        [Fact]
        public void DirectCallsReachTheModuleWithoutPolling()
        {
            _comm.IsCommOn = true;
            _comm.OpenComm();
            var module = (global::TorsaRo.TorsaRo)_comm;
            // Unlike after OpenComm in the other tests, Do stays 0x00 here, so the writes below
            // come only from the direct calls.
            Assert.Equal(0x00, _io.Do);

            module.WriteDo(1, 2, 1);
            module.WriteDobit(1, 4, 1);
            Assert.Equal(0x31, _io.Do);
            module.WriteDobit(1, 5, 0);
            Assert.Equal(0x11, _io.Do);
            _io.Di = 3;
            module.ReadDi(1, out var value);
            Assert.Equal(3, value);
            // A reply cut short times out, and the next read decodes its own reply.
            _io.CutReplies = true;
            Assert.Throws<TimeoutException>(() => module.ReadDi(1, out value));
            _io.CutReplies = false;
            _io.Di = 0;
            module.ReadDi(1, out value);
            Assert.Equal(0, value);
            module.Reset();
            Assert.Equal(0x00, _io.Do);
        }
    }
}
