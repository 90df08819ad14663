/*
 * Wraps a Windows COM port opened through kernel32 in overlapped mode and raises DataReceived when
 * characters arrive. Open creates the handle, limits comm events to received characters, copies an
 * OVERLAPPED carrying ovHandle into unmanaged memory and starts a listener thread. That thread
 * loops on WaitCommEvent and waits on ovHandle or threadEnd. Close signals threadEnd, joins the
 * thread, then frees the OVERLAPPED and closes the port. The two events are created once in the
 * constructor and released by Dispose, so the port can be opened and closed repeatedly in between.
 */
using System;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Threading;

namespace Braratia.Impulse
{
    public class SerialPortC : IDisposable
    {
        /// <summary>
        /// Passed to WaitForMultipleObjects, where -1 means wait with no time limit.
        /// </summary>
        public static int InfiniteTimeout = -1;

        string newLine;
        string portName;
        int readTimeout;
        Thread thread;
        bool isOpen;
        /// <summary>
        /// Manual-reset event that makes the listener return once it is set.
        /// </summary>
        IntPtr threadEnd;
        IntPtr hCom;
        IntPtr ovHandle;
        /// <summary>
        /// Unmanaged copy of the OVERLAPPED, so its address stays fixed while a pending
        /// WaitCommEvent refers to it.
        /// </summary>
        IntPtr ov;
        const uint GENERIC_READ = 0x80000000, GENERIC_WRITE = 0x40000000, OPEN_EXISTING = 3, FILE_FLAG_OVERLAPPED = 0x40000000,
            EV_RXCHAR = 1, PURGE_RXCLEAR = 8;
		public event System.IO.Ports.SerialDataReceivedEventHandler DataReceived;

        public SerialPortC(string portName, int baudRate, System.IO.Ports.Parity parity, int dataBits, System.IO.Ports.StopBits stopBits)
        {
			isOpen = false;
			// The \\.\ device prefix lets CreateFileW open ports above COM9 by name.
			this.portName = "\\\\.\\" + portName;
			newLine = "\r\n";
	
			// Both events are manual-reset, start unsignaled and outlive each Open/Close cycle.
			ovHandle = NativeMethods.CreateEventW(IntPtr.Zero, 1, 0, null);
			threadEnd = NativeMethods.CreateEventW(IntPtr.Zero, 1, 0, null);
		}
        private void Destruct()
        {
			// Closing first stops the listener before the events it waits on are closed.
			if (isOpen)
				Close();
			NativeMethods.CloseHandle(ovHandle);
			NativeMethods.CloseHandle(threadEnd);
			ovHandle = threadEnd = IntPtr.Zero;
		}

        public bool IsOpen
        {
            get { return isOpen; }
        }
        public String NewLine
        {
            get
            {
                return newLine;
            }
            set
            {
                newLine = value;
            }
        }
		public string PortName
		{
			get
			{
				return portName;
			}
			set
			{
				portName = value;
			}
		}

        public void Open()
        {
			// Share mode 0 opens the port exclusively, and the overlapped flag lets WaitCommEvent
			// return while the wait continues.
			hCom = NativeMethods.CreateFileW(portName, GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, IntPtr.Zero);
			if (hCom == new IntPtr(-1))
				throw new System.IO.IOException();
			NativeMethods.SetCommMask(hCom, EV_RXCHAR);
			NativeOverlapped o = new NativeOverlapped { EventHandle = ovHandle };
			ov = Marshal.AllocHGlobal(Marshal.SizeOf(o));
			Marshal.StructureToPtr(o, ov, false);
			isOpen = true;
			listenerStart();
		}

        public void Close()
        {
            if (!isOpen)
                throw new InvalidOperationException();
			// The listener uses ov, freed next.
			listenerStop();
			if (ov != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(ov);
				ov = IntPtr.Zero;
			}
			// stäng com-porten:
			// -1 marks no open handle.
			if (hCom != new IntPtr(-1))
			{
				if (0==NativeMethods.CloseHandle(hCom))
					throw new InvalidOperationException();
				hCom = new IntPtr(-1);
			}
			isOpen = false;
		}

        public void DiscardInBuffer()
        {
			NativeMethods.PurgeComm(hCom, PURGE_RXCLEAR);
		}

        public int ReadTimeout
        {
            get
            {
                return readTimeout;
            }
            set
            {
                readTimeout = value;
            }
        }

        private void listenerStart()
        {
			// Clears the signal left by an earlier Close, or a restarted listener would exit on
			// its first wait.
			NativeMethods.ResetEvent(threadEnd);
			thread = new Thread(listen);
			thread.Start();
        }

		private void listen()
		{
			IntPtr[] handles = { ovHandle, threadEnd };
			while (true)
			{
				NativeMethods.WaitCommEvent(hCom, out uint mask, ov);
				// Index 0 means ovHandle fired, while index 1 (threadEnd) or a failed wait ends
				// the thread.
				if (NativeMethods.WaitForMultipleObjects(2, handles, 0, InfiniteTimeout) != 0)
					return;
				// Runs on the listener thread with null event args.
				DataReceived?.Invoke(this, null);
			}
		}

        private void listenerStop()
        {
			NativeMethods.SetEvent(threadEnd);
			// Close blocks here until the listener has returned.
			thread.Join();
            thread = null;
        }



		protected virtual void Dispose(bool dispose)
		{
			if (dispose)
				Destruct();
		}
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

        /// <summary>
        /// Win32 BOOL results come back as int, with zero meaning failure.
        /// </summary>
        private static class NativeMethods
        {
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern IntPtr CreateEventW(IntPtr lpEventAttributes, int bManualReset, int bInitialState, string lpName);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern int CloseHandle(IntPtr hObject);

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
            public static extern IntPtr CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

            [DllImport("kernel32.dll")]
            public static extern int SetCommMask(IntPtr hFile, uint dwEvtMask);

            [DllImport("kernel32.dll")]
            public static extern int WaitCommEvent(IntPtr hFile, out uint lpEvtMask, IntPtr lpOverlapped);

            [DllImport("kernel32.dll")]
            public static extern uint WaitForMultipleObjects(uint nCount, IntPtr[] lpHandles, int bWaitAll, int dwMilliseconds);

            [DllImport("kernel32.dll")]
            public static extern int SetEvent(IntPtr hEvent);

            [DllImport("kernel32.dll")]
            public static extern int ResetEvent(IntPtr hEvent);

            [DllImport("kernel32.dll")]
            public static extern int PurgeComm(IntPtr hFile, uint dwFlags);
        }
    }
}
