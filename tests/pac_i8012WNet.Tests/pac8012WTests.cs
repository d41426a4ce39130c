/*
 * Checks the pac8012W wrapper with xUnit facts that compare its short return codes against
 * ErrorCode and its readings against the volts table. Slot 0 serves single reads and trigger
 * output, slots 7 and 8 answer ID_ERROR, and slots 1 to 4 each carry one scanning fact. For scans,
 * Init, ConfigMagicScan and StartMagicScan come first, as StartScan bundles them, then FIFO reads;
 * each scanning fact ends with StopMagicScan. Calibrated turns raw FIFO codes into volts so they
 * can be checked against the table.
 */
using System.Threading;
using pac8012WNet;
using static pac8012WNet.pac8012W;
using Xunit;

namespace pac_i8012WNet.Tests
{
    // Runs against the stand-in stubs/pac_i8012W.c; each test that scans has a slot of its own.
    public class pac8012WTests
    {
        // PAC_I8012W_AI of test.runsettings: 1.5,-2.25,3,12 V; 12 V clips at ±10 V
        private static readonly float[] volts = { 1.5f, -2.25f, 3f, 10f };

        /// <summary>
        /// Fails the fact unless CalibrationFloat returns 0, then gives back the volts for code raw
        /// on channel ch.
        /// </summary>
        private static float Calibrated(int slot, int ch, short raw)
        {
            float val = 0;
            Assert.Equal(0, CalibrationFloat(slot, ch, 0, raw, ref val));
            return val;
        }

        /// <summary>
        /// Scans channels 0 to chcnt - 1; the real rate is discarded and no return code is checked.
        /// </summary>
        private static void StartScan(int slot, int chcnt, uint rate)
        {
            uint real = 0;
            Init(slot);
            ConfigMagicScan(slot, 0, chcnt, 0, rate, ref real);
            StartMagicScan(slot);
        }

        [Fact]
        public void InitAnswersIdErrorWithoutModule()
        {
            Assert.Equal(0, Init(0));
            Assert.Equal((short)ErrorCode.ID_ERROR, Init(8));
            Assert.Equal((short)ErrorCode.ID_ERROR, FirmwareVersion(7));
        }

        [Fact]
        public void Information()
        {
            Init(0);
            Assert.True(LibVersion() > 0);
            // Expects a three-letter month, a space-padded day and a four-digit year, followed by
            // a NUL.
            Assert.Matches(@"^\w{3} [ \d]\d \d{4}\0", LibDate());
            Assert.True(FirmwareVersion(0) > 0);
        }

        [Fact]
        public void ReadAIGivesVoltsClippedAtFullScale()
        {
            Init(0);
            float val = 0;
            Assert.Equal(0, ReadAI(0, 1, 0, ref val));
            Assert.Equal(-2.25, val, 0.001);
            // With 3 as the third argument, channel 0's 1.5 V comes back as 1.25 V, the clipped
            // value this fact expects.
            ReadAI(0, 0, 3, ref val);
            Assert.Equal(1.25, val, 0.001);
        }

        [Fact]
        public void ReadAIALLGivesChannelsFromZero()
        {
            Init(0);
            float[] val = new float[4];
            Assert.Equal(0, ReadAIALL(0, 4, 0, val));
            for (int ch = 0; ch < 4; ch++)
            {
                Assert.Equal(volts[ch], val[ch], 0.001);
            }
        }

        [Fact]
        public void ReadAIHexGivesCalibratedCodes()
        {
            Init(0);
            short hex = 0;
            Assert.Equal(0, ReadAIHex(0, 0, 1, ref hex));
            // With 1 as the third argument, channel 0 gives 9830, twice the 4915 it gives in the
            // read below.
            Assert.Equal(9830, hex);
            short[] all = new short[4];
            Assert.Equal(0, ReadAIHex(0, 4, 0, all));
            // Codes are volts times 32768 / 10: 1.5 V gives 4915.2, so 4915, and -2.25 V gives
            // -7373; 10 V would give 32768, so it stops at 32767.
            Assert.Equal(new short[] { 4915, -7373, 9830, 32767 }, all);
        }

        [Fact]
        public void MagicScanFillsFIFOWithChannelsInTurn()
        {
            Init(2);
            uint real = 0;
            Assert.Equal(0, ConfigMagicScan(2, 0, 3, 0, 7000, ref real));
            // The rate set is reported back as 6997, not the 7000 requested.
            Assert.Equal(6997u, real);
            short[] fifo = new short[9];
            short n = 0;
            // Nothing is sampled before StartMagicScan, so a non-blocking read answers FIFO_EMPTY.
            Assert.Equal((short)ErrorCode.FIFO_EMPTY, ReadFIFONonBlock(2, fifo, 9, ref n));
            StartMagicScan(2);
            uint read = 0;
            Assert.Equal(0, ReadFIFOBlock(2, fifo, 9, ref read));
            Assert.Equal(9u, read);
            // The pause lets further samples gather, so the non-blocking read can return all 9.
            Thread.Sleep(20);
            Assert.Equal(0, ReadFIFONonBlock(2, fifo, 9, ref n));
            Assert.Equal(9, n);
            StopMagicScan(2);
            for (int i = 0; i < 9; i++)
            {
                // Index 4 is channel 4 % 3 = 1 of the second scan, checked against -2.25 V.
                Assert.Equal(volts[i % 3], Calibrated(2, i % 3, fifo[i]), 0.001);
            }
        }

        [Fact]
        public void FIFOOverrunAnswersFIFOFull()
        {
            // At 1000000 Hz for 20 ms with nothing read, the FIFO overflows, and the next read
            // reports FIFO_FULL.
            StartScan(3, 1, 1000000);
            Thread.Sleep(20);
            short n = 0;
            Assert.Equal((short)ErrorCode.FIFO_FULL, ReadFIFONonBlock(3, new short[1], 1, ref n));
            StopMagicScan(3);
        }

        [Fact]
        public void ISRFiresOnceUntilClearINT()
        {
            StartScan(4, 2, 1000);
            int calls = 0;
            short n = 0;
            short[] data = new short[8];
            // installed from a frame of its own: only the wrapper keeps the handler through the collection below
            void Install() => Assert.Equal(0, InstallMagicScanISR(4, slot =>
            {
                ReadFIFOISR(slot, data, ref n);
                Interlocked.Increment(ref calls);
            }, 8));
            Install();
            Thread.Sleep(100);
            // One call only: after firing, the ISR stays quiet until ClearINT.
            Assert.Equal(1, calls);
            Assert.Equal(8, n);
            // With 2 channels, data[7] holds channel 7 % 2 = 1, so -2.25 V.
            Assert.Equal(volts[1], Calibrated(4, 1, data[7]), 0.001);
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            // ClearINT re-arms the interrupt, so one more call is expected within 100 ms.
            ClearINT(4);
            Thread.Sleep(100);
            Assert.Equal(2, calls);
            UnInstallMagicScanISR(4);
            StopMagicScan(4);
        }

        [Fact]
        public void TrigOutEnablesOnceConfigured()
        {
            Init(0);
            uint real = 0;
            // Enabling before ConfigTrigOut is refused with ID_ERROR.
            Assert.Equal((short)ErrorCode.ID_ERROR, EnableTrigOut(0));
            Assert.Equal(0, ConfigTrigOut(0, 30000, ref real));
            Assert.Equal(30030u, real);
            Assert.Equal(0, EnableTrigOut(0));
            Assert.Equal(0, DisableTrigOut(0));
        }

        [Fact]
        public void CalibrationTurnsRawFIFOCodeBack()
        {
            StartScan(1, 1, 1000);
            short[] raw = new short[1];
            uint read = 0;
            ReadFIFOBlock(1, raw, 1, ref read);
            StopMagicScan(1);
            ushort gain = 0;
            short offset = 0, hex = 0;
            Assert.Equal(0, ReadGainOffset(1, 0, 0, ref gain, ref offset));
            Assert.Equal(0, CalibrationHEX(1, 0, 0, raw[0], ref hex));
            // A raw FIFO code is uncalibrated, so CalibrationHEX has to change it.
            Assert.NotEqual(raw[0], hex);
            // The result must match raw * gain / 32768 + offset to within 0.5, using the gain and
            // offset read above.
            Assert.Equal(raw[0] * gain / 32768.0 + offset, hex, 0.5);
            Assert.Equal(volts[0], Calibrated(1, 0, raw[0]), 0.001);
        }
    }
}
