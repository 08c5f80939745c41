// Stand-in plumbing for the scanner's serial ports: a pseudo-terminal whose slave side is linked as ./COMn
// in the working directory, where Mono's SerialPort("COMn") opens it. A device stand-in reads and writes
// the master side; the slave's modem-line ioctls are served by ptyshim.so (LD_PRELOAD). Like a UART's line,
// the pty is raw (no echo, no line editing) from the start, what is sent while nobody has the port open is lost,
// and a device that is switched off (disposed) leaves a port that is still open silent, not hung up.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Alrinor.Scanning.Devices
{
    public sealed class PseudoTerminal : IDisposable
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800, POLLIN = 1, POLLHUP = 0x10, TCSANOW = 0;
        private readonly int master;
        private readonly string link;
        private bool closed;

        public PseudoTerminal(string portName)
        {
            master = posix_openpt(O_RDWR | O_NOCTTY | O_NONBLOCK);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("No pseudo-terminal for " + portName);
            SlavePath = Marshal.PtrToStringAnsi(ptsname(master));
            int slave = open(SlavePath, O_RDWR | O_NOCTTY);
            var termios = new byte[256];   // struct termios, with room to spare
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, TCSANOW, termios);
            close(slave);
            link = Path.Combine(Directory.GetCurrentDirectory(), portName);
            File.Delete(link);
            if (symlink(SlavePath, link) != 0)
                throw new IOException("Cannot link " + link);
        }

        public string SlavePath { get; private set; }

        /// <summary>Whether a port user has the slave open: while nobody has, the master sees a hang-up.</summary>
        private bool PortOpen
        {
            get
            {
                var fds = new PollFd { fd = master };
                poll(ref fds, 1, 0);
                return (fds.revents & POLLHUP) == 0;
            }
        }

        /// <summary>Reads what the port's user wrote; 0 when nothing came within the timeout.</summary>
        public int Read(byte[] buffer, int timeoutMs)
        {
            var fds = new PollFd { fd = master, events = POLLIN };
            if (poll(ref fds, 1, timeoutMs) <= 0 || (fds.revents & POLLIN) == 0)
            {
                if (fds.revents != 0) Thread.Sleep(timeoutMs);
                return 0;
            }
            int n = (int)read(master, buffer, (IntPtr)buffer.Length);
            return Math.Max(n, 0);
        }

        public void Write(string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            lock (this)
            {
                if (!closed && PortOpen) write(master, bytes, (IntPtr)bytes.Length);
            }
        }

        public void Dispose()
        {
            lock (this)
            {
                if (closed) return;
                closed = true;
                File.Delete(link);
                if (!PortOpen) close(master);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd { public int fd; public short events; public short revents; }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern int symlink(string target, string linkPath);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc")] private static extern int poll(ref PollFd fds, uint nfds, int timeout);
        [DllImport("libc")] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
    }

    /// <summary>A device stand-in on a pseudo-terminal that reads lines ending in CR or LF and answers them.</summary>
    public abstract class SerialDevice : IDisposable
    {
        private readonly Thread reader;
        private readonly List<string> received = new List<string>();
        private volatile bool stopped;

        protected SerialDevice(string portName)
        {
            Port = new PseudoTerminal(portName);
            reader = new Thread(ReadLines) { IsBackground = true, Name = portName };
            reader.Start();
        }

        protected PseudoTerminal Port { get; private set; }

        /// <summary>The lines (frames, requests, commands) the device received, in order.</summary>
        public IList<string> Received
        {
            get { lock (received) return received.ToList(); }
        }

        /// <summary>Adds a line received to <see cref="Received"/>, which keeps the last <paramref name="kept"/>.</summary>
        protected void Record(string line, int kept = int.MaxValue)
        {
            lock (received)
            {
                received.Add(line);
                if (received.Count > kept) received.RemoveAt(0);
            }
        }

        /// <summary>Called on the reader thread for each line received (without its line end).</summary>
        protected abstract void OnLine(string line);

        /// <summary>Called for raw bytes; the default splits them into lines.</summary>
        protected virtual void OnBytes(byte[] buffer, int count, StringBuilder pending)
        {
            for (int i = 0; i < count; i++)
            {
                char c = (char)buffer[i];
                if (c != '\r' && c != '\n') { pending.Append(c); continue; }
                if (pending.Length == 0) continue;
                string line = pending.ToString();
                pending.Clear();
                OnLine(line);
            }
        }

        private void ReadLines()
        {
            var buffer = new byte[4096];
            var pending = new StringBuilder();
            while (!stopped)
            {
                int n = Port.Read(buffer, 100);
                try
                {
                    if (n > 0) OnBytes(buffer, n, pending);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("{0} stand-in: {1}", reader.Name, e.Message);
                }
            }
        }

        public virtual void Dispose()
        {
            stopped = true;
            reader.Join();
            Port.Dispose();
        }
    }
}
