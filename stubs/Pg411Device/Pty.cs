using System.Runtime.InteropServices;

namespace Pg411Device;

/// <summary>
/// A pseudo-terminal opened through libc. The master is non-blocking and is where the stand-in
/// reads requests and writes replies. The slave is opened once, set raw and kept open (never
/// read) so that the master does not fail with EIO while the program has the port closed.
/// </summary>
internal sealed unsafe class Pty : IDisposable
{
    const int O_RDWR = 2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800, TCSANOW = 0;
    public const short POLLIN = 1, POLLOUT = 4;

    [StructLayout(LayoutKind.Sequential)]
    struct PollFd { public int Fd; public short Events; public short Revents; }

    [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
    [DllImport("libc", SetLastError = true)] static extern int ptsname_r(int fd, byte* buf, nuint len);
    [DllImport("libc", SetLastError = true)] static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);
    [DllImport("libc", SetLastError = true)] static extern int close(int fd);
    [DllImport("libc", SetLastError = true)] static extern nint read(int fd, byte* buf, nint count);
    [DllImport("libc", SetLastError = true)] static extern nint write(int fd, byte* buf, nint count);
    [DllImport("libc", SetLastError = true)] static extern int poll(PollFd* fds, nuint nfds, int timeout);
    [DllImport("libc", SetLastError = true)] static extern int tcgetattr(int fd, byte* termios);
    [DllImport("libc")] static extern void cfmakeraw(byte* termios);
    [DllImport("libc", SetLastError = true)] static extern int tcsetattr(int fd, int action, byte* termios);
    [DllImport("libc", SetLastError = true)] static extern int tcflush(int fd, int queue);

    int _master = -1, _slave = -1;
    public string SlavePath { get; }

    Pty(int master, int slave, string path) { _master = master; _slave = slave; SlavePath = path; }

    public static Pty Open()
    {
        int m = posix_openpt(O_RDWR | O_NOCTTY | O_NONBLOCK);
        if (m < 0) throw Error("posix_openpt");
        int s = -1;
        try
        {
            if (grantpt(m) != 0) throw Error("grantpt");
            if (unlockpt(m) != 0) throw Error("unlockpt");
            byte* name = stackalloc byte[256];
            if (ptsname_r(m, name, 256) != 0) throw Error("ptsname_r");
            string path = Marshal.PtrToStringUTF8((nint)name)!;
            s = open(path, O_RDWR | O_NOCTTY);
            if (s < 0) throw Error("open " + path);
            // Raw: no echo, no CR/NL mapping, no signals. 256 bytes is more than struct termios.
            byte* t = stackalloc byte[256];
            if (tcgetattr(s, t) != 0) throw Error("tcgetattr");
            cfmakeraw(t);
            if (tcsetattr(s, TCSANOW, t) != 0) throw Error("tcsetattr");
            return new Pty(m, s, path);
        }
        catch
        {
            if (s >= 0) close(s);
            close(m);
            throw;
        }
    }

    static IOException Error(string what) => new($"{what} failed: errno {Marshal.GetLastPInvokeError()}");

    /// <summary>Waits until the master is readable (POLLIN) or writable (POLLOUT).</summary>
    public bool Wait(short events, int timeoutMs)
    {
        var p = new PollFd { Fd = _master, Events = events };
        if (poll(&p, 1, timeoutMs) <= 0) return false;
        if ((p.Revents & events) != 0) return true;
        Thread.Sleep(10);   // only HUP/ERR: transient, do not spin
        return false;
    }

    /// <summary>Bytes read, or 0 when nothing is there or the error is transient (EIO, EAGAIN).</summary>
    public int Read(Span<byte> buf)
    {
        fixed (byte* p = buf)
        {
            nint n = read(_master, p, buf.Length);
            return n > 0 ? (int)n : 0;
        }
    }

    /// <summary>Bytes written, or 0 when the pseudo-terminal is full (EAGAIN) or briefly failing.</summary>
    public int Write(ReadOnlySpan<byte> data)
    {
        fixed (byte* p = data)
        {
            nint n = write(_master, p, data.Length);
            return n > 0 ? (int)n : 0;
        }
    }

    /// <summary>
    /// Discards what was written to the master but not read on the slave side (TCIFLUSH on our
    /// slave fd). The program does not flush when it opens the port, so an abandoned archive
    /// reply would otherwise sit in front of the next answer.
    /// </summary>
    public void DiscardUnread() => tcflush(_slave, 0);

    public void Dispose()
    {
        if (_slave >= 0) close(_slave);
        if (_master >= 0) close(_master);
        _slave = _master = -1;
    }
}
