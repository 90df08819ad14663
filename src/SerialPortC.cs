using System;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Threading;

namespace Braratia.Impulse
{
    public class SerialPortC : IDisposable
    {
        public static int InfiniteTimeout = -1;

        string newLine;
        string portName;
        int readTimeout;
        Thread thread;
        bool isOpen;
        IntPtr threadEnd;
        IntPtr hCom;
        IntPtr ovHandle;
        IntPtr ov;
		public event System.IO.Ports.SerialDataReceivedEventHandler DataReceived;

        public SerialPortC(string portName, int baudRate, System.IO.Ports.Parity parity, int dataBits, System.IO.Ports.StopBits stopBits)
        {
			isOpen = false;
			// The Win32 device prefix lets names like COM10 and above open; the PortName getter
			// returns the prefixed form.
			this.portName = "\\\\.\\" + portName;
			newLine = "\r\n";
	
			// Unnamed manual-reset events, created unsignaled; Destruct closes them.
			ovHandle = NativeMethods.CreateEventW(IntPtr.Zero, 1, 0, null);
			threadEnd = NativeMethods.CreateEventW(IntPtr.Zero, 1, 0, null);
		}
        private void Destruct()
        {
			NativeMethods.CloseHandle(ovHandle);
			NativeMethods.CloseHandle(threadEnd);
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

        public void Close()
        {
            // Closing a port that is not open throws.
            if (!isOpen)
                throw new InvalidOperationException();
			// Freed once and zeroed so a later Close cannot free it twice.
			IntPtr o = ov;
			if (o != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(o);
				ov = IntPtr.Zero;
			}
			thread = null;
			// stäng com-porten:
			IntPtr h = hCom;
			// -1 marks no open handle; resetting to it afterwards makes a repeated Close skip
			// CloseHandle.
			if (h != new IntPtr(-1))
			{
				// CloseHandle returns 0 on failure, which leaves hCom unchanged.
				if (0==NativeMethods.CloseHandle(h))
					throw new InvalidOperationException();
				hCom = new IntPtr(-1);
			}
		}

        public void DiscardInBuffer()
        {}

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
        }

        private void listenerStop()
        {
            thread = null;
        }



		protected virtual void Dispose(bool dispose)
		{
			// Handles are closed only when called with true.
			if (dispose)
				Destruct();
		}
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

        private static class NativeMethods
        {
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public static extern IntPtr CreateEventW(IntPtr lpEventAttributes, int bManualReset, int bInitialState, string lpName);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern int CloseHandle(IntPtr hObject);
        }
    }
}
