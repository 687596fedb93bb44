/*
 * Opens a barcode scanner through BtBarcode on the COM port number given as the first argument and
 * echoes each live scan from the decode callback. After a successful Initialize, it asks
 * PrepareCollecting for the stored record count and reads each record with CollectingOnce. A
 * ManualResetEvent is shared between the disconnect callback and Main, and it is the only thing
 * that lets Main reach its final Deinitialize.
 */
using System;
using System.Text;
using System.Threading;
using BI300SdkDllCS;

namespace BtBarcodeExample
{
    /// <summary>
    /// Connects the scanner on the COM port given as the argument, prints its live scans, collects
    /// and prints its stored records, and closes once it disconnects.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Starts unsignaled and is set only in OnDisconnect, so Main's final wait lasts until the
        /// driver reports the scanner gone.
        /// </summary>
        static ManualResetEvent m_disconnected = new ManualResetEvent(false);

        // Kept referenced in fields while the driver may use them.
        static DecodeCallbackFunc m_decode = OnDecode;
        static DisconnectCallbackFunc m_disconnect = OnDisconnect;
        static CollectingNotifyCallbackFunc m_notify = OnCollectingNotify;

        /// <summary>
        /// Prints the decoded text and its size, ignores OffsetNTime, and returns 0 to the driver.
        /// </summary>
        static int OnDecode(int BtBarcodeHandle, byte[] OffsetNTime, string DecodeData, int nSize)
        {
            Console.WriteLine("scan: {0} ({1} bytes)", DecodeData, nSize);
            return 0;
        }

        static int OnDisconnect(int BtBarcodeHandle)
        {
            Console.WriteLine("disconnected");
            m_disconnected.Set();
            return 0;
        }

        static int OnCollectingNotify(int nTotalCollectSize, int nPresentCollectCnt)
        {
            Console.WriteLine("collecting {0} of {1}", nPresentCollectCnt, nTotalCollectSize);
            return 0;
        }

        /// <summary>
        /// int.Parse throws when there is no argument or it is not an integer, before the driver is
        /// touched.
        /// </summary>
        static int Main(string[] args)
        {
            BtBarcode barcode = new BtBarcode();
            int nErrorCode = 0;
            int nHandle = barcode.Initialize(int.Parse(args[0]), ref nErrorCode, m_disconnect, m_decode);
            if (nErrorCode != BtBarcode.SUCCESS)
            {
                Console.WriteLine("Initialize failed: {0}", nErrorCode);
                // Deinitialize still runs on failure, with whatever handle Initialize returned.
                barcode.Deinitialize(nHandle, true);
                return 1;
            }

            int nNum = 0;
            // The result code is only printed; if nNum stays 0, the loop below is skipped.
            Console.WriteLine("PrepareCollecting: {0}", barcode.PrepareCollecting(nHandle, ref nNum, m_notify));
            for (int i = 0; i < nNum; i++)
            {
                int nSymbology = 0, nSize = 0;
                // Six time bytes, printed below as year digits after 20, then month, day, hour,
                // minute and second.
                Byte[] Time = new Byte[6];
                StringBuilder DecodeData = new StringBuilder(1024);
                // A record that fails to read is skipped without a message.
                if (barcode.CollectingOnce(nHandle, i, ref nSymbology, Time, DecodeData, ref nSize) == BtBarcode.SUCCESS)
                    Console.WriteLine("record {0}: symbology {1}, 20{2:00}-{3:00}-{4:00} {5:00}:{6:00}:{7:00}, {8}",
                        i, nSymbology, Time[0], Time[1], Time[2], Time[3], Time[4], Time[5], DecodeData);
            }

            // Blocks for good if the scanner never disconnects.
            m_disconnected.WaitOne();
            Console.WriteLine("Deinitialize: {0}", barcode.Deinitialize(nHandle, true));
            return 0;
        }
    }
}
