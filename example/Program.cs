// Example of pac_i8012WNet: opens the i-8012W in the slot given, reads its 16 inputs, then scans a few channels.
using System;
using pac8012WNet;

int slot = int.Parse(args[0]);
short ret = pac8012W.Init(slot);
if (ret != (short)ErrorCode.NoError)
{
    Console.WriteLine((ErrorCode)ret);
    return 1;
}
// LibDate's text can end in NUL characters (the tests match one right after the year), so they are
// trimmed before printing.
Console.WriteLine($"LibVersion 0x{pac8012W.LibVersion():X4}, LibDate {pac8012W.LibDate().TrimEnd('\0')}, FirmwareVersion 0x{pac8012W.FirmwareVersion(slot):X4}");

float[] volts = new float[16];
pac8012W.ReadAIALL(slot, 16, 0, volts);
for (int ch = 0; ch < 16; ch++)
{
    Console.WriteLine($"AI{ch}: {volts[ch]:F3} V");
}

/***********************
 * MagicScan           *
 ***********************/
const int chcnt = 4, scans = 3;
uint realrate = 0;
// 1000 is only the requested rate; the rate actually set comes back in realrate, and that is what
// gets printed.
pac8012W.ConfigMagicScan(slot, 0, chcnt, 0, 1000, ref realrate);
Console.WriteLine($"MagicScan of AI0-AI{chcnt - 1} at {realrate} Hz");
// Room for 4 channels times 3 scans, so 12 codes.
short[] fifo = new short[chcnt * scans];
uint read = 0;
pac8012W.StartMagicScan(slot);
// Blocks until all 12 codes are read; the scan is stopped before ret is checked, so a failed read
// still stops it.
ret = pac8012W.ReadFIFOBlock(slot, fifo, (uint)fifo.Length, ref read);
pac8012W.StopMagicScan(slot);
if (ret != (short)ErrorCode.NoError)
{
    Console.WriteLine((ErrorCode)ret);
    return 1;
}
for (int i = 0; i < read; i++)
{
    float val = 0;
    // Codes arrive interleaved by channel, so i = 5 is scan 5 / 4 = 1 and channel 5 % 4 = 1;
    // CalibrationFloat turns each raw code into volts.
    pac8012W.CalibrationFloat(slot, i % chcnt, 0, fifo[i], ref val);
    Console.WriteLine($"scan {i / chcnt} AI{i % chcnt}: {val:F3} V");
}
return 0;
