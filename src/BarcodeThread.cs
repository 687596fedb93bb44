/*
 * Runs a worker loop that blocks in the native driver until a decode event arrives for one handle,
 * fetches the decoded text and an 8-byte offset/time block, and passes both to the caller's
 * DecodeCallbackFunc. BtBarcode starts ThreadProc on its own thread in Initialize and stops it
 * through Kill, which clears m_bThisState, shortens the timeout and signals the same event.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace BI300SdkDllCS
{
    public delegate int DecodeCallbackFunc(int BtBarcodeHandle, byte[] OffsetNTime, string DecodeData, int nSize);

    public class BarcodeThread
    {
        public bool m_bThisState;       // thread state(running or stop)

        private int m_nHandle;
        private DecodeCallbackFunc m_callback;


        public StringBuilder DecodeData;
        public Byte[] OffsetNTime;
        /// <summary>
        /// Read again by every wait call, so the value 1 set by Kill applies to the next wait.
        /// </summary>
        public UInt32 m_TimeOut;

        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeWaitDecodeEvent")]
        static extern int _BBBtBarcodeWaitDecodeEvent(int BtBarcodeHandle, UInt32 TimeOut);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeSetDecodeEvent")]
        static extern int _BBBtBarcodeSetDecodeEvent(int BtBarcodeHandle);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeGetDecodeData")]
        static extern int _BBBtBarcodeGetDecodeData(int BtBarcodeHandle, Byte[] OffsetNTime, [Out] StringBuilder DecodeData, ref int nSize);

        public BarcodeThread(int barcodeHandle, DecodeCallbackFunc func)
        {
            m_nHandle = barcodeHandle;
            m_callback = func;
            m_bThisState = true;
            m_TimeOut = UInt32.MaxValue;
        }

        public void Kill()
        {
            m_bThisState = false;
            m_TimeOut = 1;
            _BBBtBarcodeSetDecodeEvent(m_nHandle);
        }

        public void ThreadProc()
        {
            int nRet = 0;

            while (m_bThisState)
            {
                nRet = _BBBtBarcodeWaitDecodeEvent(m_nHandle, m_TimeOut);
                // Checked right after the wait, so a wake-up caused by Kill returns without
                // fetching data or calling back.
                if (m_bThisState == false)
                    return;

                if (nRet == BtBarcode.SUCCESS)
                {
                    DecodeData = new StringBuilder("", 1024);
                    OffsetNTime = new Byte[8];
                    int nSize = 0;

                    // On failure the loop goes straight back to waiting and skips the 10 ms sleep;
                    // nSize goes in as 0 by ref and is what the callback receives.
                    if (_BBBtBarcodeGetDecodeData(m_nHandle, OffsetNTime, DecodeData, ref nSize) != BtBarcode.SUCCESS)
                        continue;

                    m_callback(m_nHandle, OffsetNTime, DecodeData.ToString(), nSize);
                    DecodeData = null;
                    // After the callback the buffer reference is dropped and a full garbage
                    // collection is forced before the next wait.
                    System.GC.Collect();
                }

                if (m_bThisState == false)
                    return;

                System.Threading.Thread.Sleep(10);
            }

        }
    }
}
