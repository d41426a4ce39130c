/*
 * Wraps the native pac_i8012W.dll as static calls that take a slot number. The calls initialize
 * the module, read analog channels as float or raw 16-bit values, run a MagicScan acquisition
 * whose samples come back through FIFO reads or an interrupt callback, control trigger output and
 * apply calibration. Each wrapper passes its arguments to the driver unchanged and returns the
 * driver's short status. Callers compare that status with ErrorCode. The wrappers enforce no call
 * order themselves, and the only managed state is the table of interrupt callbacks, keyed by slot,
 * that InstallMagicScanISR and UnInstallMagicScanISR maintain.
 */
namespace pac8012WNet
{
    /// <summary>
    /// Every member is static, so the class is used by name and is never instantiated.
    /// </summary>
    public class pac8012W
    {
        /*************
         * DLLImport *
         *************/
        private class NativeMethods
        {
        //------  Standard library functions ------
        [System.Runtime.InteropServices.DllImport("pac_i8012W.dll")]
        public static extern System.Int16 pac_i8012W_Init(int slot);
        [System.Runtime.InteropServices.DllImport("pac_i8012W.dll")]
        public static extern System.Int16 pac_i8012W_GetLibVersion();
        [System.Runtime.InteropServices.DllImport("pac_i8012W.dll")]
        public static extern void pac_i8012W_GetLibDate(byte[] libDate);
        [System.Runtime.InteropServices.DllImport("pac_i8012W.dll")]
        public static extern System.Int16 pac_i8012W_GetFirmwareVersion(int slot);
        [System.Runtime.InteropServices.DllImport("pac_i8012W.dll")]
        public static extern System.Int16 pac_i8012W_Read_AI(int slot, int ch, int gain, ref float val);
        [System.Runtime.InteropServices.DllImport("pac_i8012W.dll")]
        public static extern System.Int16 pac_i8012W_Read_AIALL(int slot, int chcnt, int gain, float[] val);
        [System.Runtime.InteropServices.DllImport("pac_i8012W.dll")]
        public static extern System.Int16 pac_i8012W_Read_AIHex(int slot, int ch, int gain, ref System.Int16 val);
        [System.Runtime.InteropServices.DllImport("pac_i8012W.dll")]
        public static extern System.Int16 pac_i8012W_Read_AIHexALL(int slot, int chcnt, int gain, System.Int16[] val);

        //------  MagicScan library functions ------
        [System.Runtime.InteropServices.DllImport("pac_i8012W.dll")]
        public static extern System.Int16 pac_i8012W_ConfigMagicScan(int slot, int gain, int chcnt, int type, uint samplerate, ref uint realrate);
        [System.Runtime.InteropServices.DllImport("pac_i8012W.dll")]
        public static extern System.Int16 pac_i8012W_StartMagicScan(int slot);
        [System.Runtime.InteropServices.DllImport("pac_i8012W.dll")]
        public static extern System.Int16 pac_i8012W_StopMagicScan(int slot);
        [System.Runtime.InteropServices.DllImport("pac_i8012W.dll")]
        public static extern System.Int16 pac_i8012W_Read_FIFO_Block(int slot, System.Int16[] FIFOData, uint cnt, ref uint readFIFOcnt);
        [System.Runtime.InteropServices.DllImport("pac_i8012W.dll")]
        public static extern System.Int16 pac_i8012W_Read_FIFO_NonBlock(int slot, System.Int16[] FIFOData, uint cnt, ref System.Int16 readFIFOcnt);
        [System.Runtime.InteropServices.DllImport("pac_i8012W.dll")]
        public static extern System.Int16 pac_i8012W_ReadFIFO_ISR(int slot, System.Int16[] hexData, ref System.Int16 readFIFOcnt);

        /// <summary>
        /// The delegate becomes a native function pointer only for the duration of this call, and
        /// the marshaler does not keep the delegate alive afterwards.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("pac_i8012W.dll")]
        public static extern System.Int16 pac_i8012W_InstallMagicScanISR(int slot, pac8012W.IsrFunction isr, System.Int16 leveltype);
        [System.Runtime.InteropServices.DllImport("pac_i8012W.dll")]
        public static extern System.Int16 pac_i8012W_UnInstallMagicScanISR(int slot);
        [System.Runtime.InteropServices.DllImport("pac_i8012W.dll")]
        public static extern System.Int16 pac_i8012W_ClearINT(int slot);
        [System.Runtime.InteropServices.DllImport("pac_i8012W.dll")]
        public static extern System.Int16 pac_i8012W_ConfigTrigOut(int slot, uint samplerate, ref uint realrate);
        [System.Runtime.InteropServices.DllImport("pac_i8012W.dll")]
        public static extern System.Int16 pac_i8012W_Enable_TrigOut(int slot);
        [System.Runtime.InteropServices.DllImport("pac_i8012W.dll")]
        public static extern System.Int16 pac_i8012W_Disable_TrigOut(int slot);

        [System.Runtime.InteropServices.DllImport("pac_i8012W.dll")]
        public static extern System.Int16 pac_i8012W_ReadGainOffset(int slot, int ch, int gain, ref ushort GainValue, ref System.Int16 offsetValue);
        [System.Runtime.InteropServices.DllImport("pac_i8012W.dll")]
        public static extern System.Int16 pac_i8012W_CalibrationHEX(int slot, int ch, int gain, System.Int16 raw, ref System.Int16 hval);
        [System.Runtime.InteropServices.DllImport("pac_i8012W.dll")]
        public static extern System.Int16 pac_i8012W_CalibrationFloat(int slot, int ch, int gain, System.Int16 raw, ref float fval);
    }


        /***********************
         * Common functions ... *
         ***********************/

        public static short Init(int slot)
        {
            return NativeMethods.pac_i8012W_Init(slot);
        }

        public static short LibVersion()
        {
            return NativeMethods.pac_i8012W_GetLibVersion();
        }

        public static string LibDate()
        {
            // The buffer starts zeroed, so any bytes the driver leaves unwritten stay zero.
            byte[] date = new byte[32];
            NativeMethods.pac_i8012W_GetLibDate(date);
            // All 32 bytes are converted, so trailing zero bytes become '\0' characters at the end
            // of the returned string rather than being trimmed.
            return AscArr2Str(date);
        }

        private static string AscArr2Str(byte[] b)
        {
            // The ASCII decoder turns any byte above 0x7F into '?', then the text is re-encoded as
            // UTF-16 so that the Unicode decoder below can read it.
            byte[] unicode = System.Text.Encoding.Convert(System.Text.Encoding.ASCII, System.Text.Encoding.Unicode, b);
            return System.Text.Encoding.Unicode.GetString(unicode, 0, unicode.Length);
        }

        public static short FirmwareVersion(int slot)
        {
            return NativeMethods.pac_i8012W_GetFirmwareVersion(slot);
        }

        public static short ReadAI(int slot, int ch, int gain, ref float val)
        {
            // The converted reading is written into val only through the ref parameter, and the
            // return value is just the status.
            return NativeMethods.pac_i8012W_Read_AI(slot, ch, gain, ref val);
        }

        public static short ReadAIALL(int slot, int chcnt, int gain, float[] val)
        {
            return NativeMethods.pac_i8012W_Read_AIALL(slot, chcnt, gain, val);
        }

        /// <summary>
        /// This overload reads one channel into a single ref value, and the overload below with an
        /// array reads chcnt channels through the ALL entry point.
        /// </summary>
        public static short ReadAIHex(int slot, int ch, int gain, ref System.Int16 val)
        {
            return NativeMethods.pac_i8012W_Read_AIHex(slot, ch, gain, ref val);
        }

        public static short ReadAIHex(int slot, int chcnt, int gain, System.Int16[] val)
        {
            // The short array is pinned like the float array in ReadAIALL, so the driver's raw
            // values land directly in val.
            return NativeMethods.pac_i8012W_Read_AIHexALL(slot, chcnt, gain, val);
        }

        /***********************
         * MagicScan functions *
         ***********************/

        public delegate void IsrFunction(int slot);

        // installed ISRs, kept from collection while the driver may call them
        private static System.Collections.Concurrent.ConcurrentDictionary<int, IsrFunction> isrFunctions = new System.Collections.Concurrent.ConcurrentDictionary<int, IsrFunction>();

        public static short ConfigMagicScan(int slot, int gain, int chcnt, int type, uint samplerate, ref uint realrate)
        {
            return NativeMethods.pac_i8012W_ConfigMagicScan(slot, gain, chcnt, type, samplerate, ref realrate);
        }

        public static short StartMagicScan(int slot)
        {
            return NativeMethods.pac_i8012W_StartMagicScan(slot);
        }

        public static short StopMagicScan(int slot)
        {
            return NativeMethods.pac_i8012W_StopMagicScan(slot);
        }

        /// <summary>
        /// The blocking read reports the number of samples read as a uint, while the non-blocking
        /// read below reports it as an Int16.
        /// </summary>
        public static short ReadFIFOBlock(int slot, System.Int16[] FIFOData, uint cnt, ref uint readFIFOcnt)
        {
            return NativeMethods.pac_i8012W_Read_FIFO_Block(slot, FIFOData, cnt, ref readFIFOcnt);
        }

        /// <summary>
        /// The count read comes back through readFIFOcnt, and FIFOData must have room for cnt
        /// samples.
        /// </summary>
        public static short ReadFIFONonBlock(int slot, System.Int16[] FIFOData, uint cnt, ref System.Int16 readFIFOcnt)
        {
            return NativeMethods.pac_i8012W_Read_FIFO_NonBlock(slot, FIFOData, cnt, ref readFIFOcnt);
        }

        /// <summary>
        /// No count is passed in here, so the caller's hexData must be large enough for whatever
        /// the driver reports in readFIFOcnt.
        /// </summary>
        public static short ReadFIFOISR(int slot, System.Int16[] hexData, ref System.Int16 readFIFOcnt)
        {
            return NativeMethods.pac_i8012W_ReadFIFO_ISR(slot, hexData, ref readFIFOcnt);
        }

        public static short InstallMagicScanISR(int slot, IsrFunction isr, System.Int16 leveltype)
        {
            short ret = NativeMethods.pac_i8012W_InstallMagicScanISR(slot, isr, leveltype);
            // ErrorCode is int-based, so it is cast to short to match the driver's status, and
            // only NoError records the callback.
            if (ret == (short)ErrorCode.NoError)
            {
                // Recording the delegate only after a successful install means a failed install
                // holds nothing. The indexer replaces any earlier delegate for the same slot,
                // which lets that old delegate be collected.
                isrFunctions[slot] = isr;
            }
            return ret;
        }

        public static short UnInstallMagicScanISR(int slot)
        {
            short ret = NativeMethods.pac_i8012W_UnInstallMagicScanISR(slot);
            if (ret == (short)ErrorCode.NoError)
            {
                // The callback is dropped only once the driver confirms the uninstall, so it stays
                // reachable for as long as it may still be called. TryRemove returns quietly if
                // the slot was never recorded.
                isrFunctions.TryRemove(slot, out _);
            }
            return ret;
        }

        public static short ClearINT(int slot)
        {
            return NativeMethods.pac_i8012W_ClearINT(slot);
        }

        public static short ConfigTrigOut(int slot, uint samplerate, ref uint realrate)
        {
            // As with ConfigMagicScan, the driver writes the rate it actually set back through
            // realrate.
            return NativeMethods.pac_i8012W_ConfigTrigOut(slot, samplerate, ref realrate);
        }

        public static short EnableTrigOut(int slot)
        {
            return NativeMethods.pac_i8012W_Enable_TrigOut(slot);
        }

        public static short DisableTrigOut(int slot)
        {
            return NativeMethods.pac_i8012W_Disable_TrigOut(slot);
        }

        public static short ReadGainOffset(int slot, int ch, int gain, ref ushort GainValue, ref System.Int16 offsetValue)
        {
            // The gain comes back unsigned and the offset signed, both through ref parameters for
            // the given channel and gain.
            return NativeMethods.pac_i8012W_ReadGainOffset(slot, ch, gain, ref GainValue, ref offsetValue);
        }

        public static short CalibrationHEX(int slot, int ch, int gain, System.Int16 raw, ref System.Int16 hval)
        {
            // The raw sample is passed by value, and the corrected raw value is written to hval.
            return NativeMethods.pac_i8012W_CalibrationHEX(slot, ch, gain, raw, ref hval);
        }

        public static short CalibrationFloat(int slot, int ch, int gain, System.Int16 raw, ref float fval)
        {
            // This does the same correction as CalibrationHEX but returns the result as a float
            // through fval.
            return NativeMethods.pac_i8012W_CalibrationFloat(slot, ch, gain, raw, ref fval);
        }
    }

    // 錯誤碼
    public enum ErrorCode : int
    {
        /// <summary>
        /// The wrappers compare driver status against this value as a short to decide whether a
        /// call succeeded.
        /// </summary>
        NoError = 0,   // 無錯誤

        ID_ERROR = -1,   // ID 錯誤.
        FIFO_FULL = -2,   // FIFO 快取滿, 表示有資料新入卻無法存入.
        FIFO_EMPTY = -3    // FIFO 快取空.
    };
}
