// Stand-in for System.IO.Ports.SerialPort, compiled into the library off Windows only, where
// Mono's class can't be set up by serial_init nor opened on a pseudo-terminal. It keeps what
// serial_init sets, and Open opens PortName as a file path relative to the working folder, so that
// "COM5" reaches a pty linked there by socat. Only the members that the project calls.
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace System.IO.Ports
{
    public class SerialPort : IDisposable
    {
        private volatile FileStream stream;
        private Thread reader;
        private Queue<byte> received = new Queue<byte>();

        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public int DataBits { get; set; }
        public StopBits StopBits { get; set; }
        public Parity Parity { get; set; }
        public int ReceivedBytesThreshold { get; set; }
        public bool DtrEnable { get; set; }
        public int ReadBufferSize { get; set; }

        public event SerialDataReceivedEventHandler DataReceived;

        public bool IsOpen
        {
            get { return stream != null; }
        }

        public int BytesToRead
        {
            get { lock (received) return received.Count; }
        }

        public void Open()
        {
            stream = new FileStream(PortName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            reader = new Thread(read_loop);
            reader.IsBackground = true;
            reader.Start(stream);
        }

        private struct pollfd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int poll(ref pollfd fds, uint nfds, int timeout);

        // Takes what the device sends and raises DataReceived for each chunk that arrives. It waits
        // for bytes with poll, so that Close ends it without a read left blocked on the port.
        private void read_loop(object state)
        {
            FileStream input = (FileStream)state;
            pollfd wait = new pollfd { fd = (int)input.SafeFileHandle.DangerousGetHandle(), events = 1 };
            byte[] buffer = new byte[4096];
            SerialDataReceivedEventArgs args = (SerialDataReceivedEventArgs)Activator.CreateInstance(
                typeof(SerialDataReceivedEventArgs), BindingFlags.Instance | BindingFlags.NonPublic, null,
                new object[] { SerialData.Chars }, null);
            try
            {
                while (stream == input)
                {
                    if (poll(ref wait, 1, 100) <= 0) continue;
                    int n = input.Read(buffer, 0, buffer.Length);
                    if (n <= 0) break;
                    lock (received)
                    {
                        for (int i = 0; i < n; i++) received.Enqueue(buffer[i]);
                    }
                    if (DataReceived != null) DataReceived(this, args);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            lock (received)
            {
                int n = Math.Min(count, received.Count);
                for (int i = 0; i < n; i++) buffer[offset + i] = received.Dequeue();
                return n;
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            stream.Write(buffer, offset, count);
            stream.Flush();
        }

        public void Close()
        {
            FileStream open = stream;
            if (open != null)
            {
                stream = null;
                if (Thread.CurrentThread != reader) reader.Join();
                open.Dispose();
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
