/*
 * Exercises BtBarcode end to end against a driver that reads port files. Each test writes lines
 * such as SCAN, STORE, BATTERY or DISCONNECT into a file named COM plus the port number, inside a
 * fresh temporary folder exported as COMPORT_DIR. It then opens the port and checks result codes
 * and callback output. Callbacks push into BlockingCollections, so a test can wait on them through
 * Next with a five-second limit. xUnit builds a new instance for every test, so the constructor
 * sets up and Dispose deinitializes the module and deletes the folder afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using BI300SdkDllCS;
using Xunit;

// The driver module is one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BI300SdkDllCS.Tests
{
    /// <summary>
    /// Each job of BtBarcode against the driver's stand-in (stubs/driver.c), on port files written
    /// into a temporary folder.
    /// </summary>
    public class BtBarcodeTests : IDisposable
    {
        /// <summary>
        /// Milliseconds that Next waits for a callback before failing the test.
        /// </summary>
        const int TimeOut = 5000;

        string m_dir;
        BtBarcode m_barcode = new BtBarcode();
        /// <summary>
        /// Handle from the last Open, deinitialized in Dispose; it stays 0 in a test that never
        /// opens a port.
        /// </summary>
        int m_nHandle;

        BlockingCollection<string> m_scans = new BlockingCollection<string>();
        BlockingCollection<string> m_otherScans = new BlockingCollection<string>();
        BlockingCollection<int> m_disconnects = new BlockingCollection<int>();
        BlockingCollection<string> m_notifies = new BlockingCollection<string>();
        /// <summary>
        /// Delegates are held in fields so they stay referenced while the driver may still call
        /// them.
        /// </summary>
        DecodeCallbackFunc m_decode;
        DecodeCallbackFunc m_otherDecode;
        DisconnectCallbackFunc m_disconnect;
        CollectingNotifyCallbackFunc m_notify;

        public BtBarcodeTests()
        {
            m_dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(m_dir);
            Environment.SetEnvironmentVariable("COMPORT_DIR", m_dir);
            // Records each scan as text, size and the first three OffsetNTime bytes in hex, joined
            // by slashes, for example "ABC 12/6/00-00-" followed by the year byte.
            m_decode = (h, OffsetNTime, DecodeData, nSize) => { m_scans.Add(DecodeData + "/" + nSize + "/" + BitConverter.ToString(OffsetNTime, 0, 3)); return 0; };
            m_otherDecode = (h, OffsetNTime, DecodeData, nSize) => { m_otherScans.Add(DecodeData); return 0; };
            m_disconnect = h => { m_disconnects.Add(h); return 0; };
            m_notify = (nTotal, nPresent) => { m_notifies.Add(nPresent + " of " + nTotal); return 0; };
        }

        public void Dispose()
        {
            m_barcode.Deinitialize(m_nHandle, true);
            Directory.Delete(m_dir, true);
        }

        void Port(int nComPort, params string[] lines)
        {
            // Each argument becomes one line of the port file. With no lines the file is empty, so
            // the port opens but reports nothing.
            File.WriteAllLines(Path.Combine(m_dir, "COM" + nComPort), lines);
        }

        int Open(int nComPort, DecodeCallbackFunc decode)
        {
            int nErrorCode = -1;
            // The handle is stored before the assertion, so Dispose still deinitializes it when
            // the assertion fails.
            m_nHandle = m_barcode.Initialize(nComPort, ref nErrorCode, m_disconnect, decode);
            Assert.Equal(BtBarcode.SUCCESS, nErrorCode);
            return m_nHandle;
        }

        static T Next<T>(BlockingCollection<T> items)
        {
            T item;
            // TryTake returns false when nothing arrives within TimeOut, so a missing callback
            // fails the test instead of hanging it.
            Assert.True(items.TryTake(out item, TimeOut), "no call back in time");
            return item;
        }

        [Fact]
        public void Initialize_DeliversEachScanToDecodeDelegate()
        {
            // A failed Initialize first: it must leave no workers that keep the next one from starting its own.
            int nErrorCode = 0;
            // No COM9 file exists, so this attempt yields PORT_NOT_FOUND.
            m_barcode.Initialize(9, ref nErrorCode, m_disconnect, m_decode);
            Assert.Equal(BtBarcode.PORT_NOT_FOUND, nErrorCode);

            Port(1, "SCAN 4006381333931", "SCAN ABC 12");
            Open(1, m_decode);
            // The third OffsetNTime byte is expected to equal the current UTC year minus 2000,
            // shown as two hex digits.
            string year = (DateTime.UtcNow.Year - 2000).ToString("X2");
            // Scans arrive in file order. The first has 13 characters, hence size 13, and "ABC 12"
            // gives 6.
            Assert.Equal("4006381333931/13/00-00-" + year, Next(m_scans));
            Assert.Equal("ABC 12/6/00-00-" + year, Next(m_scans));
        }

        [Fact]
        public void Disconnect_CallsDisconnectDelegate()
        {
            Port(1, "SCAN 1");
            int h = Open(1, m_decode);
            Next(m_scans);
            // A 100 ms wait shows that no disconnect is reported before the DISCONNECT line is
            // appended.
            Assert.False(m_disconnects.TryTake(out _, 100));
            File.AppendAllText(Path.Combine(m_dir, "COM1"), "DISCONNECT\n");
            Assert.Equal(h, Next(m_disconnects));
        }

        [Fact]
        public void Deinitialize_ModuleDeinitStopsWorkers_AndInitializeStartsNewOnes()
        {
            Port(1, "SCAN first");
            int h = Open(1, m_decode);
            Next(m_scans);
            // The first module-level Deinitialize returns MODULE_DEINIT_SUCCESS; a second one on
            // the closed module returns NO_MODULE_INIT.
            Assert.Equal(BtBarcode.MODULE_DEINIT_SUCCESS, m_barcode.Deinitialize(h, true));
            Assert.Equal(BtBarcode.NO_MODULE_INIT, m_barcode.Deinitialize(h, true));

            Port(1, "SCAN second");
            Open(1, m_otherDecode);
            Assert.Equal("second", Next(m_otherScans));
            // The first decode delegate received nothing from the new session, which shows the
            // earlier workers stopped.
            Assert.Empty(m_scans);
        }

        [Fact]
        public void Deinitialize_OtherResultLeavesWorkersRunning()
        {
            Port(1);
            Port(2, "SCAN on port 2");
            int h = Open(1, m_decode);
            // With false the result is plain SUCCESS and the workers keep running.
            Assert.Equal(BtBarcode.SUCCESS, m_barcode.Deinitialize(h, false));

            // Reopening returns the same handle, and port 2's scans reach the first decode
            // delegate rather than the new one, because the running workers keep the callback from
            // the first Initialize.
            Assert.Equal(h, Open(2, m_otherDecode));
            Assert.StartsWith("on port 2/", Next(m_scans));
            Assert.Empty(m_otherScans);
        }

        [Fact]
        public void PrepareCollecting_NotifiesEachRecord_ThenCollectingOnceReadsIt()
        {
            Port(1, "STORE 3 261213093001 4006381333931", "STORE 5 261213093002 ABC-123", "STORE 3 261213093003 X");
            int h = Open(1, m_decode);
            int nSym = 0, nSize = 0, nNum = 0;
            Byte[] Time = new Byte[6];
            StringBuilder Data = new StringBuilder(1024);
            // Before PrepareCollecting, CollectingOnce refuses with NO_RUN_COLLECTING.
            Assert.Equal(BtBarcode.NO_RUN_COLLECTING, m_barcode.CollectingOnce(h, 0, ref nSym, Time, Data, ref nSize));

            Assert.Equal(BtBarcode.SUCCESS, m_barcode.PrepareCollecting(h, ref nNum, m_notify));
            Assert.Equal(3, nNum);
            // Gives the notifications time to arrive: one per record, with a 1-based present count
            // against the total.
            Thread.Sleep(100);
            Assert.Equal(new[] { "1 of 3", "2 of 3", "3 of 3" }, m_notifies.ToArray());
            // A second PrepareCollecting is accepted and reports the same three records.
            nNum = 0;
            Assert.Equal(BtBarcode.SUCCESS, m_barcode.PrepareCollecting(h, ref nNum, m_notify));
            Assert.Equal(3, nNum);

            // Index 1 is the second STORE line. Its digit string splits into decimal pairs 26, 12,
            // 13, 9, 30, 2, with symbology 5 and data "ABC-123" of size 7.
            Assert.Equal(BtBarcode.SUCCESS, m_barcode.CollectingOnce(h, 1, ref nSym, Time, Data, ref nSize));
            Assert.Equal(5, nSym);
            Assert.Equal(new Byte[] { 26, 12, 13, 9, 30, 2 }, Time);
            Assert.Equal("ABC-123", Data.ToString());
            Assert.Equal(7, nSize);
        }

        /// <summary>
        /// Scan mode, time-out, buzzer volume, sleep mode time, connect and disconnect beep delays
        /// and one symbology option, as read back.
        /// </summary>
        int[] Settings(int h)
        {
            // Getter results are not checked. The array order is what the expected arrays follow,
            // so the setters below give {1, 20, 3, 15, 4, 6, 1}.
            int a = 0, b = 0, c = 0, d = 0, e = 0, f = 0, g = 0;
            m_barcode.GetScanMode(h, ref a, ref b);
            m_barcode.GetBuzzerVolume(h, ref c);
            m_barcode.GetSleepModeTime(h, ref d);
            m_barcode.GetConnectBeepDelayTime(h, ref e);
            m_barcode.GetDisconnectBeepDelayTime(h, ref f);
            m_barcode.GetSymbologyOption(h, 2, 1, ref g);
            return new[] { a, b, c, d, e, f, g };
        }

        [Fact]
        public void Settings_SetAndReadBack_ThenSetDefaultRestores()
        {
            Port(1);
            int h = Open(1, m_decode);
            // Snapshot taken before any setter, compared again after SetDefault.
            int[] defaults = Settings(h);

            Assert.Equal(BtBarcode.SUCCESS, m_barcode.SetScanMode(h, 1, 20));
            Assert.Equal(BtBarcode.SUCCESS, m_barcode.SetBuzzerVolume(h, 3));
            Assert.Equal(BtBarcode.SUCCESS, m_barcode.SetSleepModeTime(h, 15));
            Assert.Equal(BtBarcode.SUCCESS, m_barcode.SetConnectBeepDelayTime(h, 4));
            Assert.Equal(BtBarcode.SUCCESS, m_barcode.SetDisconnectBeepDelayTime(h, 6));
            Assert.Equal(BtBarcode.SUCCESS, m_barcode.SetSymbologyOption(h, 2, 1, 1));
            Assert.Equal(BtBarcode.INVALID_SYMBOL, m_barcode.SetSymbologyOption(h, 99, 1, 1));
            Assert.Equal(new[] { 1, 20, 3, 15, 4, 6, 1 }, Settings(h));

            int nSize = 2;
            Byte[] Bytes = new Byte[16];
            // nSize carries the byte count in. GetPrefix and GetSuffix write the stored length
            // back into it, which then bounds the hex string.
            Assert.Equal(BtBarcode.SUCCESS, m_barcode.SetPrefix(h, new Byte[] { 0x02, 0x41 }, ref nSize));
            nSize = 1;
            Assert.Equal(BtBarcode.SUCCESS, m_barcode.SetSuffix(h, new Byte[] { 0x0D }, ref nSize));
            Assert.Equal(BtBarcode.SUCCESS, m_barcode.GetPrefix(h, Bytes, ref nSize));
            Assert.Equal("02-41", BitConverter.ToString(Bytes, 0, nSize));
            Assert.Equal(BtBarcode.SUCCESS, m_barcode.GetSuffix(h, Bytes, ref nSize));
            Assert.Equal("0D", BitConverter.ToString(Bytes, 0, nSize));

            // The PIN is passed with a trailing zero byte; only the first six bytes are compared
            // on read-back.
            Assert.Equal(BtBarcode.SUCCESS, m_barcode.SetBluetoothPin(h, Encoding.ASCII.GetBytes("123456\0")));
            Assert.Equal(BtBarcode.SUCCESS, m_barcode.GetBluetoothPin(h, Bytes));
            Assert.Equal("123456", Encoding.ASCII.GetString(Bytes, 0, 6));

            Byte[] Time = { 26, 12, 13, 9, 30, 0 };
            Assert.Equal(BtBarcode.SUCCESS, m_barcode.SetTime(h, Time));
            // Time is reused as the output buffer. Only five bytes are compared in hex, so 26
            // reads back as 1A and 30 as 1E.
            Assert.Equal(BtBarcode.SUCCESS, m_barcode.GetTime(h, Time));
            Assert.Equal("1A-0C-0D-09-1E", BitConverter.ToString(Time, 0, 5));

            Assert.Equal(BtBarcode.SUCCESS, m_barcode.SetDefault(h));
            Assert.Equal(defaults, Settings(h));
            m_barcode.GetPrefix(h, Bytes, ref nSize);
            // SetDefault also empties the prefix, whose length reads back as 0.
            Assert.Equal(0, nSize);
        }

        [Fact]
        public void GetBatteryStatus_GivesACLineAndLevel()
        {
            // The BATTERY line gives the AC line state and then the level, here 1 and 40.
            Port(1, "BATTERY 1 40");
            int h = Open(1, m_decode);
            int nACLine = 0, nBattery = 0;
            Assert.Equal(BtBarcode.SUCCESS, m_barcode.GetBatteryStatus(h, ref nACLine, ref nBattery));
            Assert.Equal(1, nACLine);
            Assert.Equal(40, nBattery);
        }

        [Fact]
        public void GetStorageStatus_CountsStoredRecords_UntilClearAllData()
        {
            Port(1, "STORE 1 261213093001 A", "STORE 1 261213093002 B", "STORE 1 261213093003 C");
            int h = Open(1, m_decode);
            int nPercent = 0;
            Assert.Equal(BtBarcode.SUCCESS, m_barcode.GetStorageStatus(h, ref nPercent));
            // The value equals the number of stored records here: three STORE lines give 3.
            Assert.Equal(3, nPercent);
            Assert.Equal(BtBarcode.SUCCESS, m_barcode.ClearAllData(h));
            m_barcode.GetStorageStatus(h, ref nPercent);
            Assert.Equal(0, nPercent);
        }

        [Fact]
        public void GetImageVersion_GivesVersionText()
        {
            Port(1);
            int h = Open(1, m_decode);
            Byte[] Version = new Byte[64];
            Assert.Equal(BtBarcode.SUCCESS, m_barcode.GetImageVersion(h, Version));
            // Only checks that the first byte of the version text is non-zero.
            Assert.NotEqual(0, Version[0]);
        }
    }
}
