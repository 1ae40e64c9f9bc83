// Serial line stand-in: a pseudo-terminal whose far end is linked as COM<n> in the working directory, so the code under
// test opens serial port n by that name while a stand-in device reads and writes this end.
// Mono's SerialPort opens it once Serial/ptyshim.c is preloaded (LD_PRELOAD) into its process.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Devices.Serial
{
    /// <summary>
    /// One serial line. The link COMn is unique (the first free n from 100 up) and removed by Dispose. With the shim, the
    /// port opens with an empty input queue, like a real one.
    /// </summary>
    public sealed class Pty : IDisposable
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100, POLLIN = 1, POLLHUP = 0x10, EEXIST = 17;

        private readonly object _lock = new object();
        private int _master;
        private bool _reading, _closed;

        public Pty()
        {
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
                throw new IOException("no pty, errno " + Marshal.GetLastWin32Error());
            var name = new byte[128];
            ptsname_r(_master, name, (UIntPtr)name.Length);
            var slave = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
            var termios = new byte[256];
            tcgetattr(_master, termios);
            cfmakeraw(termios);
            tcsetattr(_master, 0, termios);
            for (var number = 100; ; number++)
            {
                var link = Path.Combine(Environment.CurrentDirectory, "COM" + number);
                if (symlink(slave, link) == 0)
                {
                    PortNumber = number;
                    LinkPath = link;
                    return;
                }
                if (Marshal.GetLastWin32Error() != EEXIST)
                    throw new IOException("cannot link " + link + ", errno " + Marshal.GetLastWin32Error());
            }
        }

        /// <summary>The number n of the port name COMn that the code under test opens.</summary>
        public int PortNumber { get; }

        public string PortName => "COM" + PortNumber;

        public string LinkPath { get; }

        /// <summary>Waits for bytes from the code under test; returns 0 once disposed.</summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            var bytes = new byte[count];
            while (true)
            {
                lock (_lock)
                {
                    if (_closed)
                        return Close();
                    _reading = true;
                }
                var fds = new[] { new PollFd { fd = _master, events = POLLIN } };
                var ready = poll(fds, (UIntPtr)1, 100);
                var read = ready > 0 && (fds[0].revents & POLLIN) != 0 ? (long)Read(_master, bytes, (UIntPtr)count) : 0;
                lock (_lock)
                {
                    _reading = false;
                    if (_closed)
                        return Close();
                }
                if (read > 0)
                {
                    Array.Copy(bytes, 0, buffer, offset, (int)read);
                    return (int)read;
                }
                // poll reports POLLHUP at once while the code under test has the port closed.
                if (ready > 0 && (fds[0].revents & POLLHUP) != 0)
                    Thread.Sleep(50);
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            var bytes = new byte[count];
            Array.Copy(buffer, offset, bytes, 0, count);
            lock (_lock)
            {
                if (!_closed)
                    Write(_master, bytes, (UIntPtr)count);
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_closed)
                    return;
                _closed = true;
                File.Delete(LinkPath);
                if (!_reading)
                    Close();
            }
        }

        private int Close()
        {
            if (_master >= 0)
                close(_master);
            _master = -1;
            return 0;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events, revents;
        }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern int ptsname_r(int fd, [Out] byte[] name, UIntPtr length);
        [DllImport("libc")] private static extern int tcgetattr(int fd, [Out] byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw([In, Out] byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int symlink(string target, string link);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern int poll([In, Out] PollFd[] fds, UIntPtr count, int timeout);
        [DllImport("libc", EntryPoint = "read")] private static extern IntPtr Read(int fd, [Out] byte[] buffer, UIntPtr count);
        [DllImport("libc", EntryPoint = "write")] private static extern IntPtr Write(int fd, byte[] buffer, UIntPtr count);
    }
}
