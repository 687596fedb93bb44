/*
 * Watches one handle for a disconnect event from the driver and calls the DisconnectCallbackFunc
 * with that handle each time the wait succeeds. It uses the same wait, flag-check and sleep loop
 * as the decode worker, and Kill stops it by clearing m_bThisState, setting the timeout to 1 and
 * signalling the disconnect event.
 */
using System;
using System.Runtime.InteropServices;

using System.Threading;

namespace BI300SdkDllCS
{
    public delegate int DisconnectCallbackFunc(int BtBarcodeHandle);

    public class DisconnectThread
    {
        public bool m_bThisState;       // thread state(running or stop)

        private int m_nHandle;
        private DisconnectCallbackFunc m_callback;

        public UInt32 m_TimeOut;

        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeWaitDisconnectEvent")]
        static extern int _BBBtBarcodeWaitDisconnectEvent(int BtBarcodeHandle, UInt32 TimeOut);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeSetDisconnectEvent")]
        static extern int _BBBtBarcodeSetDisconnectEvent(int BtBarcodeHandle);


        public DisconnectThread(int barcodeHandle, DisconnectCallbackFunc func)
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
            _BBBtBarcodeSetDisconnectEvent(m_nHandle);
        }

        public void ThreadProc()
        {
            int nRet = 0;

            while (m_bThisState)
            {
                nRet = _BBBtBarcodeWaitDisconnectEvent(m_nHandle, m_TimeOut);
                if (m_bThisState == false)
                    return;

                // Any other result is ignored, and the loop waits again after 10 ms for as long as
                // the flag stays set.
                if (nRet == BtBarcode.SUCCESS)
                {
                    m_callback(m_nHandle);
                }

                if (m_bThisState == false)
                    return;

                System.Threading.Thread.Sleep(10);
            }

        }


    }
}
