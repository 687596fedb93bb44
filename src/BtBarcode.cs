/*
 * Wraps the native driver DLL: each public method forwards its arguments to one exported function
 * and returns the driver's status code, which callers compare with the constants declared here.
 * The handle returned by Initialize is not stored here; the caller passes it in on every call. The
 * class also owns three background workers. Initialize starts a decode worker and a disconnect
 * worker on the new handle, Deinitialize stops them through TerminateThread, and PrepareCollecting
 * runs a collect-progress worker only around its native call. Each worker is tracked by a handler
 * object, its Thread and a running flag.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace BI300SdkDllCS
{
    public class BtBarcode
    {
        /// <summary>
        /// SUCCESS is 0 and the driver's failure codes are negative; the workers treat any result
        /// other than SUCCESS as nothing to deliver.
        /// </summary>
        public const int SUCCESS = 0;
        public const int FAIL = -1;
        public const int PORT_PARAM_ERROR = -2;
        public const int PORT_NOT_FOUND = -3;
        public const int PORT_ACCESS_DENIED = -4;
        public const int PORT_NOT_CLOSED = -5;
        public const int NO_OPEN_PORT = -6;
        public const int ALREADY_CONNECTED = -7;
        public const int COMMUNICATION_PACKET_ERROR = -8;
        public const int COMMUNICATION_TIMEOUT_ERROR = -9;
        public const int UNREGISTER_DEVICE_NOTIFY = -10;
        public const int USER_DISCONNECTED = -12;
        public const int NO_RUN_COLLECTING = -13;
        public const int NO_READ_DATA = -14;
        public const int OTHER_FUNC_RUN = -15;
        public const int INVALID_BIHANDLE = -16;
        public const int PORT_DISCONNECTED = -17;
        public const int INVALID_ARGUMENT = -18;
        public const int RECV_PACKET_ERROR = -19;
        public const int INVALID_SYMBOL = -20;
        public const int INVALID_SYMBOL_OPTION = -21;
        public const int INVALID_SYMBOL_VALUE = -22;

        /// <summary>
        /// Result values of Deinitialize, outside the range of 0 and the negative codes; only
        /// MODULE_DEINIT_SUCCESS makes Deinitialize stop the workers.
        /// </summary>
        public const int MODULE_DEINIT_SUCCESS = 1;
        public const int NO_MODULE_INIT = 2;

        /// <summary>
        /// Both callbacks are marshalled as native function pointers; when Initialize succeeds, the
        /// same delegates are stored in the worker objects it creates.
        /// </summary>
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeInitialize")]
        public static extern int _BBBtBarcodeInitialize(int nComPort, ref int ErrorCode, [MarshalAs(UnmanagedType.FunctionPtr)] DisconnectCallbackFunc Closefunc, [MarshalAs(UnmanagedType.FunctionPtr)] DecodeCallbackFunc Decodefunc);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeDeinitialize")]
        static extern int _BBBtBarcodeDeinitialize(int BtBarcodeHandle, Boolean bModuleDeinit);
        /// <summary>
        /// The progress callback is passed as a function pointer here, and PrepareCollecting gives
        /// the same delegate to the CollectThread it runs.
        /// </summary>
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodePrepareCollecting")]
        static extern int _BBBtBarcodePrepareCollecting(int BtBarcodeHandle, ref int CollectingNum, [MarshalAs(UnmanagedType.FunctionPtr)] CollectingNotifyCallbackFunc CollectNotifunc);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeCollectingOnce")]
        static extern int _BBBtBarcodeCollectingOnce(int BtBarcodeHandle, int nIndex, ref int Symbology, Byte[] Time, StringBuilder DecodeData, ref int DecodeDataSize);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeSetScanMode")]
        static extern int _BBBtBarcodeSetScanMode(int BtBarcodeHandle, int nMode, int nContinuousTimeOut);
        /// <summary>
        /// The Get declarations return their values through ref parameters, so the caller's
        /// variables must be assigned before the call, as C# requires for ref.
        /// </summary>
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeGetScanMode")]
        static extern int _BBBtBarcodeGetScanMode(int BtBarcodeHandle, ref int nMode, ref int nContinuousTimeOut);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeSetBuzzerVolume")]
        static extern int _BBBtBarcodeSetBuzzerVolume(int BtBarcodeHandle, int nVolume);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeGetBuzzerVolume")]
        static extern int _BBBtBarcodeGetBuzzerVolume(int BtBarcodeHandle, ref int nVolume);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeGetBatteryStatus")]
        static extern int _BBBtBarcodeGetBatteryStatus(int BtBarcodeHandle, ref int nACLineStatus, ref int nBatteryStatus);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeGetStorageStatus")]
        static extern int _BBBtBarcodeGetStorageStatus(int BtBarcodeHandle, ref int nStoragePercent);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeSetTime")]
        static extern int _BBBtBarcodeSetTime(int BtBarcodeHandle, Byte[] Time);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeGetTime")]
        static extern int _BBBtBarcodeGetTime(int BtBarcodeHandle, Byte[] Time);
        /// <summary>
        /// The size is passed by ref on set as well as get, so the caller's length variable may be
        /// changed by either call.
        /// </summary>
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeSetPrefix")]
        static extern int _BBBtBarcodeSetPrefix(int BtBarcodeHandle, Byte[] Prefix, ref int nSize);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeGetPrefix")]
        static extern int _BBBtBarcodeGetPrefix(int BtBarcodeHandle, Byte[] Prefix, ref int nSize);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeSetSuffix")]
        static extern int _BBBtBarcodeSetSuffix(int BtBarcodeHandle, Byte[] Suffix, ref int nSize);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeGetSuffix")]
        static extern int _BBBtBarcodeGetSuffix(int BtBarcodeHandle, Byte[] Suffix, ref int nSize);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeSetSymbologyOption")]
        static extern int _BBBtBarcodeSetSymbologyOption(int BtBarcodeHandle, int nSym, int nOption, int nValue);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeGetSymbologyOption")]
        static extern int _BBBtBarcodeGetSymbologyOption(int BtBarcodeHandle, int nSym, int nOption, ref int nValue);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeSetBluetoothPin")]
        static extern int _BBBtBarcodeSetBluetoothPin(int BtBarcodeHandle, Byte[] BtPin);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeGetBluetoothPin")]
        static extern int _BBBtBarcodeGetBluetoothPin(int BtBarcodeHandle, Byte[] BtPin);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeGetImageVersion")]
        static extern int _BBBtBarcodeGetImageVersion(int BtBarcodeHandle, Byte[] ImageVersion);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeClearAllData")]
        static extern int _BBBtBarcodeClearAllData(int BtBarcodeHandle);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeSetSleepModeTime")]
        static extern int _BBBtBarcodeSetSleepModeTime(int BtBarcodeHandle, int nSleepModeTimeCount);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeGetSleepModeTime")]
        static extern int _BBBtBarcodeGetSleepModeTime(int BtBarcodeHandle, ref int nSleepModeTimeCount);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeSetConnectBeepDelayTime")]
        static extern int _BBBtBarcodeSetConnectBeepDelayTime(int BtBarcodeHandle, int nBeepDelayTime);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeGetConnectBeepDelayTime")]
        static extern int _BBBtBarcodeGetConnectBeepDelayTime(int BtBarcodeHandle, ref int nBeepDelayTime);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeSetDisconnectBeepDelayTime")]
        static extern int _BBBtBarcodeSetDisconnectBeepDelayTime(int BtBarcodeHandle, int nBeepDelayTime);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeGetDisconnectBeepDelayTime")]
        static extern int _BBBtBarcodeGetDisconnectBeepDelayTime(int BtBarcodeHandle, ref int nBeepDelayTime);
        [DllImport("bi300sdkdll.dll", EntryPoint = "BBBtBarcodeSetDefault")]
        static extern int _BBBtBarcodeSetDefault(int BtBarcodeHandle);

        /// <summary>
        /// Decode worker: its handler, the Thread running the handler's ThreadProc, and a flag that
        /// is true from just before Start until TerminateThread stops it.
        /// </summary>
        BarcodeThread m_barcodeThreadHandler;
        System.Threading.Thread m_barcodeThread;
        bool m_bBarcodeThreadIsRunning;

        /// <summary>
        /// Disconnect worker, tracked the same way and started and stopped together with the decode
        /// worker.
        /// </summary>
        DisconnectThread m_disconnectThreadHandler;
        System.Threading.Thread m_disconnectThread;
        bool m_bDisconnectThreadIsRunning;

        /// <summary>
        /// Collect-progress worker; only PrepareCollecting and TerminateThread2 use it, and neither
        /// takes m_lock.
        /// </summary>
        CollectThread m_collectThreadHandler;
        System.Threading.Thread m_collectThread;
        bool m_bCollectThreadIsRunning;

        // Held while the decode and disconnect workers are started or stopped.
        object m_lock = new object();

        /// <summary>
        /// All workers start out stopped, and the handler and Thread fields stay null until the
        /// first successful Initialize or the first PrepareCollecting.
        /// </summary>
        public BtBarcode()
        {
            m_bBarcodeThreadIsRunning = false;

            m_bDisconnectThreadIsRunning = false;

            m_bCollectThreadIsRunning = false;
        }
        /// <summary>
        /// Empty finalizer: running workers are stopped only by Deinitialize or a direct
        /// TerminateThread call.
        /// </summary>
        ~BtBarcode()
        {
        }

        /// <summary>
        /// Stops the decode and disconnect workers whose flags are set and clears those flags, so
        /// the next successful Initialize starts fresh workers on its handle; when neither flag is
        /// set it does nothing.
        /// </summary>
        public void TerminateThread()
        {
            // Under the lock, so a concurrent Initialize starts its new workers only once Kill and
            // Abort have reached the old ones.
            lock (m_lock)
            {
                if (m_bBarcodeThreadIsRunning)
                {
                    // Kill wakes the native wait before Abort.
                    m_bBarcodeThreadIsRunning = false;
                    m_barcodeThreadHandler.Kill();
                    m_barcodeThread.Abort();
                }

                if (m_bDisconnectThreadIsRunning)
                {
                    // Same sequence as the decode worker: clear the flag, signal through Kill,
                    // then Abort.
                    m_bDisconnectThreadIsRunning = false;
                    m_disconnectThreadHandler.Kill();
                    m_disconnectThread.Abort();
                }
            }
        }

        /// <summary>
        /// Collect-worker counterpart of TerminateThread; PrepareCollecting calls it once its
        /// native call returns.
        /// </summary>
        public void TerminateThread2()
        {
            if (m_bCollectThreadIsRunning)
            {
                m_bCollectThreadIsRunning = false;
                m_collectThreadHandler.Kill();
                m_collectThread.Abort();
            }
        }

        /// <summary>
        /// Returns the driver's handle and puts the status in ErrorCode. Example: a first
        /// successful call starts both workers on handle h; a second successful call while they
        /// still run starts nothing, so they keep waiting on h with the first call's callbacks.
        /// </summary>
        public int Initialize(int nComPort, ref int ErrorCode, DisconnectCallbackFunc Closefunc, DecodeCallbackFunc Decodefunc)
        {
            // Whether the workers start depends on ErrorCode, not on the returned handle value.
            int nBtBarcodeHandle = _BBBtBarcodeInitialize(nComPort, ref ErrorCode, Closefunc, Decodefunc);

            // The workers start only when the driver opened the port, so a failed Initialize
            // leaves none running on its invalid handle and the next one starts them.
            if (ErrorCode != SUCCESS)
                return nBtBarcodeHandle;

            lock (m_lock)
            {
                // Each flag is set before Start and inside the lock, so TerminateThread sees a
                // worker as running as soon as its thread can exist.
                if (m_bBarcodeThreadIsRunning == false)
                {
                    m_barcodeThreadHandler = new BarcodeThread(nBtBarcodeHandle, Decodefunc);
                    m_barcodeThread = new System.Threading.Thread(m_barcodeThreadHandler.ThreadProc);
                    m_bBarcodeThreadIsRunning = true;
                    m_barcodeThread.Start();
                }

                if (m_bDisconnectThreadIsRunning == false)
                {
                    m_disconnectThreadHandler = new DisconnectThread(nBtBarcodeHandle, Closefunc);
                    m_disconnectThread = new System.Threading.Thread(m_disconnectThreadHandler.ThreadProc);
                    m_bDisconnectThreadIsRunning = true;
                    m_disconnectThread.Start();
                }
            }

            return nBtBarcodeHandle;
        }

        /// <summary>
        /// Returns the driver's result unchanged and passes bModuleDeinit straight through. The
        /// workers stop only when the result equals MODULE_DEINIT_SUCCESS (1); SUCCESS (0) or any
        /// failure leaves both running.
        /// </summary>
        public int Deinitialize(int BtBarcodeHandle, Boolean bModuleDeinit)
        {
            int nRet;

            nRet = _BBBtBarcodeDeinitialize(BtBarcodeHandle, bModuleDeinit);
            if (nRet == BtBarcode.MODULE_DEINIT_SUCCESS)
            {
                TerminateThread();
            }

            return nRet;
        }
        /// <summary>
        /// Starts the collect worker before the native call, so the worker is already waiting when
        /// that call begins, and stops it once the call returns. If a collect worker is already
        /// flagged as running, the driver is not called and 0 is returned, which equals SUCCESS.
        /// </summary>
        public int PrepareCollecting(int BtBarcodeHandle, ref int CollectingNum, CollectingNotifyCallbackFunc CollectNotifunc)
        {
            int nRet = 0;
            if (m_bCollectThreadIsRunning == false)
            {
                m_collectThreadHandler = new CollectThread(BtBarcodeHandle, CollectNotifunc);
                m_collectThread = new System.Threading.Thread(m_collectThreadHandler.ThreadProc);
                m_bCollectThreadIsRunning = true;
                m_collectThread.Start();

                // CollectingNum is passed by ref, so the caller reads the result from the same
                // variable.
                nRet = _BBBtBarcodePrepareCollecting(BtBarcodeHandle, ref CollectingNum, CollectNotifunc);

                // Runs whatever nRet holds, so a failed call also stops the worker.
                TerminateThread2();
            }
            
            return nRet;
        }

        /// <summary>
        /// This method and the ones below are one-line pass-throughs with no checks of their own:
        /// the handle, buffers and sizes go straight to the driver, and its status is returned as
        /// is.
        /// </summary>
        public int CollectingOnce(int BtBarcodeHandle, int nIndex, ref int Symbology, Byte[] Time, StringBuilder DecodeData, ref int DecodeDataSize)
        {
            return _BBBtBarcodeCollectingOnce(BtBarcodeHandle, nIndex, ref Symbology, Time, DecodeData, ref DecodeDataSize);
        }
        public int SetScanMode(int BtBarcodeHandle, int nMode, int nContinuousTimeOut)
        {
            return _BBBtBarcodeSetScanMode(BtBarcodeHandle, nMode, nContinuousTimeOut);
        }
        /// <summary>
        /// Both values come back to the caller through ref on return.
        /// </summary>
        public int GetScanMode(int BtBarcodeHandle, ref int nMode, ref int nContinuousTimeOut)
        {
            return _BBBtBarcodeGetScanMode(BtBarcodeHandle, ref nMode, ref nContinuousTimeOut);
        }

        public int SetBuzzerVolume(int BtBarcodeHandle, int nVolume)
        {
            return _BBBtBarcodeSetBuzzerVolume(BtBarcodeHandle, nVolume);
        }
        public int GetBuzzerVolume(int BtBarcodeHandle, ref int nVolume)
        {
            return _BBBtBarcodeGetBuzzerVolume(BtBarcodeHandle, ref nVolume);
        }
        /// <summary>
        /// Line-power and battery state come back in two ref ints; their value ranges are defined
        /// by the driver.
        /// </summary>
        public int GetBatteryStatus(int BtBarcodeHandle, ref int nACLineStatus, ref int nBatteryStatus)
        {
            return _BBBtBarcodeGetBatteryStatus(BtBarcodeHandle, ref nACLineStatus, ref nBatteryStatus);
        }
        public int GetStorageStatus(int BtBarcodeHandle, ref int nStoragePercent)
        {
            return _BBBtBarcodeGetStorageStatus(BtBarcodeHandle, ref nStoragePercent);
        }
        /// <summary>
        /// Time is a caller-supplied byte array handed over as is, with no length argument, so its
        /// layout and size are not checked here.
        /// </summary>
        public int SetTime(int BtBarcodeHandle, Byte[] Time)
        {
            return _BBBtBarcodeSetTime(BtBarcodeHandle, Time);
        }
        public int GetTime(int BtBarcodeHandle, Byte[] Time)
        {
            return _BBBtBarcodeGetTime(BtBarcodeHandle, Time);
        }
        public int SetPrefix(int BtBarcodeHandle, Byte[] Prefix, ref int nSize)
        {
            return _BBBtBarcodeSetPrefix(BtBarcodeHandle, Prefix, ref nSize);
        }
        public int GetPrefix(int BtBarcodeHandle, Byte[] Prefix, ref int nSize)
        {
            return _BBBtBarcodeGetPrefix(BtBarcodeHandle, Prefix, ref nSize);
        }
        public int SetSuffix(int BtBarcodeHandle, Byte[] Suffix, ref int nSize)
        {
            return _BBBtBarcodeSetSuffix(BtBarcodeHandle, Suffix, ref nSize);
        }
        public int GetSuffix(int BtBarcodeHandle, Byte[] Suffix, ref int nSize)
        {
            return _BBBtBarcodeGetSuffix(BtBarcodeHandle, Suffix, ref nSize);
        }
        /// <summary>
        /// Options are addressed by the pair nSym and nOption; the value goes in by value here and
        /// comes back by ref in GetSymbologyOption.
        /// </summary>
        public int SetSymbologyOption(int BtBarcodeHandle, int nSym, int nOption, int nValue)
        {
            return _BBBtBarcodeSetSymbologyOption(BtBarcodeHandle, nSym, nOption, nValue);
        }
        public int GetSymbologyOption(int BtBarcodeHandle, int nSym, int nOption, ref int nValue)
        {
            return _BBBtBarcodeGetSymbologyOption(BtBarcodeHandle, nSym, nOption, ref nValue);
        }
        /// <summary>
        /// PIN and image-version calls also take caller-allocated byte arrays without a length
        /// argument, so the array must already be the size the driver works with.
        /// </summary>
        public int SetBluetoothPin(int BtBarcodeHandle, Byte[] BtPin)
        {
            return _BBBtBarcodeSetBluetoothPin(BtBarcodeHandle, BtPin);
        }
        public int GetBluetoothPin(int BtBarcodeHandle, Byte[] BtPin)
        {
            return _BBBtBarcodeGetBluetoothPin(BtBarcodeHandle, BtPin);
        }
        public int GetImageVersion(int BtBarcodeHandle, Byte[] ImageVersion)
        {
            return _BBBtBarcodeGetImageVersion(BtBarcodeHandle, ImageVersion);
        }
        /// <summary>
        /// Only a status code comes back; no managed state or worker is reset.
        /// </summary>
        public int ClearAllData(int BtBarcodeHandle)
        {
            return _BBBtBarcodeClearAllData(BtBarcodeHandle);
        }
        /// <summary>
        /// Sleep-mode and beep-delay settings follow one pattern: Set passes an int by value and
        /// the matching Get returns it by ref.
        /// </summary>
        public int SetSleepModeTime(int BtBarcodeHandle, int nSleepModeTimeCount)
        {
            return _BBBtBarcodeSetSleepModeTime(BtBarcodeHandle, nSleepModeTimeCount);
        }
        public int GetSleepModeTime(int BtBarcodeHandle, ref int nSleepModeTimeCount)
        {
            return _BBBtBarcodeGetSleepModeTime(BtBarcodeHandle, ref nSleepModeTimeCount);
        }
        public int SetConnectBeepDelayTime(int BtBarcodeHandle, int nBeepDelayTime)
        {
            return _BBBtBarcodeSetConnectBeepDelayTime(BtBarcodeHandle, nBeepDelayTime);
        }
        public int GetConnectBeepDelayTime(int BtBarcodeHandle, ref int nBeepDelayTime)
        {
            return _BBBtBarcodeGetConnectBeepDelayTime(BtBarcodeHandle, ref nBeepDelayTime);
        }
        public int SetDisconnectBeepDelayTime(int BtBarcodeHandle, int nBeepDelayTime)
        {
            return _BBBtBarcodeSetDisconnectBeepDelayTime(BtBarcodeHandle, nBeepDelayTime);
        }
        public int GetDisconnectBeepDelayTime(int BtBarcodeHandle, ref int nBeepDelayTime)
        {
            return _BBBtBarcodeGetDisconnectBeepDelayTime(BtBarcodeHandle, ref nBeepDelayTime);
        }
        /// <summary>
        /// Like ClearAllData, it passes only the handle and returns the driver's status.
        /// </summary>
        public int SetDefault(int BtBarcodeHandle)
        {
            return _BBBtBarcodeSetDefault(BtBarcodeHandle);
        }
    }

}
