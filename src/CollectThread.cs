/*
 * Reports collecting progress: a worker loop waits in the driver for a collect notification on one
 * handle, reads the total size and present count, and passes both to a
 * CollectingNotifyCallbackFunc. BtBarcode.PrepareCollecting starts the worker just before its
 * native collecting call and stops it with Kill right after, so the worker listens only for the
 * length of that call.
 */
using System;
using System.Runtime.InteropServices;

using System.Threading;

namespace BI300SdkDllCS
{
    public delegate int CollectingNotifyCallbackFunc(int nTotalCollectSize, int nPresentCollectCnt);

    public class CollectThread
    {
        public bool m_bThisState;       // thread state(running or stop)

        private int m_nHandle;
        private CollectingNotifyCallbackFunc m_callback;


        /// <summary>
        /// These public fields are overwritten by each successful GetCollectData and keep the last
        /// reported values after the loop ends.
        /// </summary>
        public int m_nTotalCollectSize;
        public int m_nPresentCollectCnt;
        public UInt32 m_TimeOut;

        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeWaitCollectNotiEvent")]
        static extern int _BBBtBarcodeWaitCollectNotiEvent(int BtBarcodeHandle, UInt32 TimeOut);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeSetCollectNotiEvent")]
        static extern int _BBBtBarcodeSetCollectNotiEvent(int BtBarcodeHandle);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeGetCollectData")]
        static extern int _BBBtBarcodeGetCollectData(int BtBarcodeHandle, ref int nTotalCollectSize, ref int nPresentCollectCnt);

        public CollectThread(int barcodeHandle, CollectingNotifyCallbackFunc func)
        {
            m_nHandle = barcodeHandle;
            m_callback = func;
            m_bThisState = true;
            m_nTotalCollectSize = 0;
            m_nPresentCollectCnt = 0;
            m_TimeOut = UInt32.MaxValue;
        }

        public void Kill()
        {
            m_bThisState = false;
            // The signal wakes a blocked wait. If Kill lands after the loop's flag check but
            // before the wait begins, the timeout of 1 makes that wait return almost at once as
            // well.
            m_TimeOut = 1;
            _BBBtBarcodeSetCollectNotiEvent(m_nHandle);
        }

        public void ThreadProc()
        {
            int nRet = 0;

            while (m_bThisState)
            {
                nRet = _BBBtBarcodeWaitCollectNotiEvent(m_nHandle, m_TimeOut);
                // A wake-up caused by Kill returns here, before any data is read.
                if (m_bThisState == false)
                    return;

                if (nRet == BtBarcode.SUCCESS)
                {
                    // A failed read skips the callback and goes back to waiting without the 10 ms
                    // sleep.
                    if (_BBBtBarcodeGetCollectData(m_nHandle, ref m_nTotalCollectSize, ref m_nPresentCollectCnt) != BtBarcode.SUCCESS)
                        continue;

                    m_callback(m_nTotalCollectSize, m_nPresentCollectCnt);
                }

                if (m_bThisState == false)
                    return;

                System.Threading.Thread.Sleep(10);
            }

        }


    }
}
