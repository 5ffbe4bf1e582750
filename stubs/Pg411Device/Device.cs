using System.Diagnostics;
using System.Text;

namespace Pg411Device;

public enum GasProfile { CO, O2 }

public sealed class DeviceOptions
{
    /// <summary>Firmware version word 0x05 (0xMMmm); it sets the tier.</summary>
    public ushort Firmware { get; set; } = 0x0413;
    /// <summary>Own Modbus address (register 0x06), 1..247. 255 is always answered too.</summary>
    public byte Address { get; set; } = 1;
    public GasProfile Profile { get; set; } = GasProfile.CO;
    /// <summary>Archive records generated at start, 0..69999.</summary>
    public int Records { get; set; } = 300;
    /// <summary>Log frames and events to stderr.</summary>
    public bool Verbose { get; set; }
}

/// <summary>One archive record. Its id on the wire is its index in the archive.</summary>
public readonly record struct ArchiveRecord(uint Time, ushort Status, ushort Concentration, sbyte Temperature, byte Errors, byte Type)
{
    /// <summary>The 16-byte little-endian wire form.</summary>
    public byte[] ToBytes(int id)
    {
        var b = new byte[16];
        b[0] = 0x24;
        b[1] = (byte)id; b[2] = (byte)(id >> 8); b[3] = (byte)(id >> 16);
        BitConverter.TryWriteBytes(b.AsSpan(4), Time);
        BitConverter.TryWriteBytes(b.AsSpan(8), Status);
        BitConverter.TryWriteBytes(b.AsSpan(10), Concentration);
        b[12] = (byte)Temperature; b[13] = Errors; b[14] = Type;
        return b;
    }
}

/// <summary>
/// The simulated detector behind a pseudo-terminal: a Modbus RTU slave with the archive
/// sub-mode, and the bootloader. One thread parses input and answers; another writes large
/// archive replies. All public members are thread-safe.
/// </summary>
public sealed class Device : IDisposable
{
    const int MaxRecords = 69999;
    static readonly byte[] Info = [0x00, 0x40, 0x00, 0x08, 0x00, 0xC0, 0x01, 0x00, 0x00, 0x01, 0x00, 0x00];
    static readonly HashSet<ushort> Commands =
    [
        0x534D, 0x0000, 0x407E, 0x504D, 0xA070, 0xAC0F, 0xB1A5, 0xB10F, 0x5000, 0x50FF, 0xDA7E,
        0x2323, 0xA957, 0xBA7C, 0xDEFA, 0x5AFE, 0x5111, 0x5254, 0x5A4D, 0x10FF, 0xB007,
    ];

    readonly object _lock = new();
    readonly Pty _pty;
    readonly ushort[] _r = new ushort[256];
    ushort[] _factory;
    readonly List<ArchiveRecord> _records = [];
    readonly SortedDictionary<uint, byte[]> _pages = [];
    readonly Thread _reader, _writer;
    volatile bool _stop;
    bool _disposed;

    // Hidden model and state that has no register of its own.
    readonly double _zeroAdc, _slope, _ambient;
    double _gas;
    long _driftAt;                  // Stopwatch timestamp when G returns to ambient; 0 = never
    long _clockOffset;              // device clock = host local seconds + offset
    long _hoursSince = Stopwatch.GetTimestamp();
    uint _unread;
    bool _service, _archive, _boot, _autoZero, _mute, _bias, _bootTouched, _imageValid;
    ushort _imageCrc;
    byte? _nextCal;
    int _refuse;
    string _refuseReply = "CRC ERROR\r";

    // Output: small replies are written directly; archive replies go through the writer thread.
    readonly object _out = new();
    byte[]? _bulk;
    int _bulkOff;
    bool _bulkSent;     // an archive reply went out since the last input

    public DeviceOptions Options { get; }
    public string LinkPath { get; }
    public string SlavePath => _pty.SlavePath;
    /// <summary>Tier derived from the firmware word, as the program does (0..5).</summary>
    public int Tier { get; }

    Device(string linkPath, DeviceOptions o)
    {
        Options = o;
        LinkPath = linkPath;
        Tier = TierOf(o.Firmware);
        bool o2 = o.Profile == GasProfile.O2;
        (_zeroAdc, _slope, _ambient) = o2 ? (0.0, 100.0, 20.9) : (1000.0, 20.0, 5.0);
        _gas = _ambient;
        InitRegisters(o, o2);
        _factory = (ushort[])_r.Clone();
        GenerateRecords(o.Records, Clock);
        _unread = (uint)Math.Min(25, _records.Count);

        _pty = Pty.Open();
        try { CreateLink(linkPath, _pty.SlavePath); }
        catch { _pty.Dispose(); throw; }
        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "pg411-reader" };
        _writer = new Thread(WriteLoop) { IsBackground = true, Name = "pg411-writer" };
        _reader.Start();
        _writer.Start();
    }

    /// <summary>Opens a pseudo-terminal, links linkPath to its slave and starts answering.</summary>
    public static Device Start(string linkPath, DeviceOptions? options = null)
    {
        var o = options ?? new DeviceOptions();
        if (o.Firmware < 0x0100 || o.Firmware == 0xFFFF) throw new ArgumentException("firmware word must be 0x0100..0xFFFE");
        if (o.Address is 0 or > 247) throw new ArgumentException("address must be 1..247");
        if (o.Records is < 0 or > MaxRecords) throw new ArgumentException($"records must be 0..{MaxRecords}");
        return new Device(linkPath, o);
    }

    public static int TierOf(ushort fw)
    {
        int major = fw >> 8, minor = fw & 0xFF;
        if (major >= 4) return minor >= 19 ? 5 : minor >= 18 ? 4 : minor >= 16 ? 3 : 2;
        return major > 3 || minor > 7 ? 1 : 0;
    }

    void InitRegisters(DeviceOptions o, bool o2)
    {
        _r[0x00] = 1041; _r[0x02] = 12345;
        _r[0x03] = 0x0102; _r[0x04] = 0x0105; _r[0x05] = o.Firmware; _r[0x06] = o.Address;
        _r[0x0B] = 100; _r[0x0C] = 0x4F43; _r[0x0F] = 0x0020; _r[0x10] = 2801;
        _r[0x11] = 200; _r[0x12] = 3; _r[0x13] = 20; _r[0x14] = 50; _r[0x15] = 100;
        _r[0x16] = 1000; _r[0x17] = 4000; _r[0x19] = 23; _r[0x1B] = 120;
        _r[0x20] = 15; _r[0x21] = 5; _r[0x22] = 100; _r[0x23] = 20; _r[0x24] = 180; _r[0x25] = 60;
        _r[0x28] = (ushort)(Tier >= 1 ? 87 : 60); _r[0x29] = (ushort)(Tier >= 1 ? 123 : 3600);
        _r[0x2A] = 2400; _r[0x2F] = 2; _r[0x49] = 1234;
        for (int a = 0x32; a <= 0x39; a++) _r[a] = 0xFFFF;
        for (int a = 0x3C; a <= 0x43; a++) _r[a] = 0xFFFF;
        for (int a = 0x57; a <= 0x66; a++) _r[a] = 0xFFFF;
        _r[0x69] = 60; _r[0x6A] = 1000;
        if (o2)
        {
            _r[0x0B] = 209; _r[0x0C] = 0x324F; _r[0x0F] = 0x0011; _r[0x10] = 3200; _r[0x11] = 300; _r[0x12] = 4;
            _r[0x13] = unchecked((ushort)-195); _r[0x14] = 235; _r[0x15] = 0;
            _r[0x16] = 0; _r[0x17] = 3000; _r[0x67] = 209; _r[0x21] = 209;
        }
    }

    // ---------------------------------------------------------------- public surface

    /// <summary>
    /// A register as Modbus reads it. Setting stores the value directly, bypassing the access
    /// rules (so tests can preset read-only registers); computed registers (0x07, 0x09, 0x0A,
    /// 0x18, 0x26–27) cannot be set.
    /// </summary>
    public ushort this[int address]
    {
        get { lock (_lock) { Update(); return Reg(address & 0xFF); } }
        set
        {
            if (address is 0x07 or 0x09 or 0x0A or 0x18 or 0x26 or 0x27)
                throw new ArgumentException($"register 0x{address:X2} is computed; use Gas, ServiceMode, Errors or the records");
            lock (_lock) Put(address & 0xFF, value);
        }
    }

    public bool ServiceMode { get { lock (_lock) return _service; } set { lock (_lock) _service = value; } }
    public bool ArchiveMode { get { lock (_lock) return _archive; } set { lock (_lock) _archive = value; } }
    public bool BootloaderMode
    {
        get { lock (_lock) return _boot; }
        set { lock (_lock) { if (value && !_boot) EnterBootloader(); else _boot = value; } }
    }
    public bool Muted { get { lock (_lock) return _mute; } }
    public bool AutoZero { get { lock (_lock) return _autoZero; } }
    public bool Bias { get { lock (_lock) return _bias; } }

    /// <summary>Applied gas G in display units. Setting it cancels the drift back to ambient.</summary>
    public double Gas { get { lock (_lock) { Update(); return _gas; } } set { lock (_lock) { _gas = value; _driftAt = 0; } } }
    /// <summary>Error bits, register 0x08.</summary>
    public ushort Errors { get { lock (_lock) return _r[0x08]; } set { lock (_lock) _r[0x08] = value; } }
    /// <summary>Forces the result code (0x2E) of the next calibration; cleared when used.</summary>
    public byte? NextCalibrationCode { get { lock (_lock) return _nextCal; } set { lock (_lock) _nextCal = value; } }
    /// <summary>The next this many page frames are refused with RefuseReply and not stored.</summary>
    public int RefusePages { get { lock (_lock) return _refuse; } set { lock (_lock) _refuse = value; } }
    /// <summary>Reply to a refused page: "CRC ERROR\r" (default), "FAIL\r", or "" for silence.</summary>
    public string RefuseReply { get { lock (_lock) return _refuseReply; } set { lock (_lock) _refuseReply = value ?? ""; } }

    public IReadOnlyList<ArchiveRecord> Records { get { lock (_lock) return _records.ToArray(); } }
    /// <summary>Unread record count, registers 0x30–31.</summary>
    public uint UnreadCount { get { lock (_lock) return _unread; } set { lock (_lock) _unread = value; } }
    /// <summary>Appends a record of the given type with the current state (not in the archive sub-mode).</summary>
    public void AppendRecord(byte type) { lock (_lock) Append(type); }

    /// <summary>Pages stored by the bootloader, keyed by address, as received (still XORed).</summary>
    public IReadOnlyDictionary<uint, byte[]> Pages
    {
        get { lock (_lock) return _pages.ToDictionary(p => p.Key, p => (byte[])p.Value.Clone()); }
    }
    /// <summary>CRC-16/MODBUS over all pages in address order, taken by #MAKEFLASHCRC.</summary>
    public ushort ImageCrc { get { lock (_lock) return _imageCrc; } }
    public bool ImageValid { get { lock (_lock) return _imageValid; } }

    /// <summary>CRC-16/MODBUS: init 0xFFFF, reflected polynomial 0xA001.</summary>
    public static ushort Crc16(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }

    public void Dispose()
    {
        lock (_lock) { if (_disposed) return; _disposed = true; }
        _stop = true;
        lock (_out) Monitor.PulseAll(_out);
        _reader.Join(1000);
        _writer.Join(1000);
        _pty.Dispose();
        RemoveLink();
    }

    // ---------------------------------------------------------------- link

    static void CreateLink(string link, string target)
    {
        if (new FileInfo(link).LinkTarget != null) File.Delete(link);
        else if (File.Exists(link) || Directory.Exists(link))
            throw new IOException($"{link} exists and is not a symlink; not replacing it");
        File.CreateSymbolicLink(link, target);
    }

    void RemoveLink()
    {
        try { if (new FileInfo(LinkPath).LinkTarget == SlavePath) File.Delete(LinkPath); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    // ---------------------------------------------------------------- model (call under _lock)

    int D => (_r[0x0F] & 3) switch { 0 => 1, 1 => 10, _ => 100 };
    int Range => _r[0x11];
    uint Clock => (uint)(HostSeconds() + _clockOffset);
    static long HostSeconds() => (long)(DateTime.Now - DateTime.UnixEpoch).TotalSeconds;

    int Adc() => (int)Math.Clamp(Math.Round(_zeroAdc + _slope * _gas), 0, 65535);

    int Conc()
    {
        int span = _r[0x17];
        if (span == 0) return 0;
        long c = (long)Math.Round((double)(Adc() - _r[0x16]) * Range / span);
        return (int)Math.Clamp(c, 0, 65535);
    }

    int MassConc(int conc) => (_r[0x0F] >> 4 & 3) switch
    {
        1 => 0,                                                   // %vol
        2 => (int)Math.Min(65535, Math.Round(conc * (_r[0x10] / 100.0) / 24.04)),  // ppm
        _ => conc,                                                // mg/m³
    };

    /// <summary>Status bits 0–4 for a concentration.</summary>
    int AlarmBits(int conc)
    {
        int bits = 0;
        for (int n = 1; n <= 3; n++)
        {
            int t = (short)_r[0x12 + n];
            if (t > 0 && conc >= t || t < 0 && conc <= -t) bits |= 1 << n;
        }
        if (bits != 0) bits |= 1;
        if (conc > Range) bits |= 1 << 4;
        return bits;
    }

    ushort Status()
    {
        int s = AlarmBits(Conc());
        if (_r[0x08] != 0) s |= 1 << 7;
        if (_service) s |= 1 << 8;
        if (_autoZero) s |= 1 << 12;
        if (_r[0x24] == 0) s |= 1 << 13;
        if (_mute) s |= 1 << 14;
        return (ushort)s;
    }

    /// <summary>Time-driven state: the gas drifting back to ambient, the peak concentration.</summary>
    void Update()
    {
        if (_driftAt != 0 && Stopwatch.GetTimestamp() >= _driftAt) { _gas = _ambient; _driftAt = 0; }
        int c = Conc();
        if (c > _r[0x21]) _r[0x21] = (ushort)c;
    }

    ushort Reg(int a) => a switch
    {
        0x07 => Status(),
        0x09 => (ushort)Conc(),
        0x0A => (ushort)MassConc(Conc()),
        0x18 => (ushort)Adc(),
        0x1B => (ushort)Math.Min(65535, _r[0x1B] + (int)Stopwatch.GetElapsedTime(_hoursSince).TotalHours),
        0x1C => (ushort)(Clock >> 16),
        0x1D => (ushort)Clock,
        0x26 => (ushort)((uint)_records.Count >> 16),
        0x27 => (ushort)_records.Count,
        0x30 => (ushort)(_unread >> 16),
        0x31 => (ushort)_unread,
        _ => _r[a],
    };

    /// <summary>Stores a value, translating the registers that have their own state.</summary>
    void Put(int a, ushort v)
    {
        switch (a)
        {
            case 0x0F: _r[a] = (ushort)(v & 0x33); break;
            case 0x1B: _r[a] = v; _hoursSince = Stopwatch.GetTimestamp(); break;
            case 0x1C: SetClock((uint)v << 16 | (Clock & 0xFFFF)); break;
            case 0x1D: SetClock((Clock & 0xFFFF0000) | v); break;
            case 0x30: _unread = (uint)v << 16 | (_unread & 0xFFFF); break;
            case 0x31: _unread = (_unread & 0xFFFF0000) | v; break;
            default: _r[a] = v; break;
        }
    }

    void SetClock(uint t) => _clockOffset = t - HostSeconds();

    bool ReadOnly(int a) => a switch
    {
        0x00 or 0x03 or 0x04 or 0x05 or 0x08 or 0x0A or 0x18 or 0x19 or 0x1B or 0x26 or 0x27 or 0x29
            or 0x2B or 0x2C or 0x2E or 0x30 or 0x31 or 0x3A => true,
        0x28 => Tier >= 1,
        _ => false,
    };

    /// <summary>Registers restored by Default: RW storage except 0x01–02, 0x06, 0x1C–1D, 0x21.</summary>
    bool InSnapshot(int a) => !ReadOnly(a) && a is not (0x01 or 0x02 or 0x06 or 0x07 or 0x09 or 0x1C or 0x1D or 0x21);

    void Append(byte type)
    {
        if (_archive) return;
        Update();
        int c = Conc();
        if (_records.Count >= MaxRecords) _records.RemoveAt(0);
        _records.Add(new ArchiveRecord(Clock, Status(), (ushort)c, (sbyte)(short)_r[0x19], (byte)_r[0x08], type));
        _unread = Math.Min(_unread + 1, (uint)_records.Count);
    }

    void GenerateRecords(int n, uint end)
    {
        var rng = new Random(411);
        int amb = (int)Math.Round(_ambient * D);
        int t1 = (short)_r[0x13];
        int above = t1 > 0 ? t1 + Math.Max(1, t1 / 4) : t1 < 0 ? -t1 - Math.Max(1, -t1 / 20) : Range;
        for (int i = 0; i < n; i++)
        {
            byte type = (byte)(i == 0 ? 1 : (i % 50) switch
            {
                10 => 2, 11 => 5, 20 => 10, 21 => 11, 30 => 8, 31 => 9, 40 => 21, 41 => 22, _ => 0,
            });
            int conc = type switch { 2 => above, 8 => 0, 9 => _r[0x0B], _ => Math.Max(0, amb + rng.Next(-1, 2)) };
            int status = AlarmBits(conc) | (type is 8 or 9 ? 1 << 8 : 0) | (type == 10 ? 1 << 14 : 0);
            uint time = end - (uint)(n - 1 - i) * 600;
            _records.Add(new ArchiveRecord(time, (ushort)status, (ushort)conc, (sbyte)rng.Next(20, 26), 0, type));
        }
    }

    /// <summary>Command register 0x07. Boot is handled by the caller after the echo.</summary>
    void Command(ushort v)
    {
        switch (v)
        {
            case 0x534D: _service = true; _r[0x2E] = 0; break;
            case 0x0000: _service = false; break;
            case 0x407E: _mute = true; Append(10); break;
            case 0x504D: _mute = false; Append(11); break;
            case 0xA070: _autoZero = true; break;
            case 0xAC0F: _autoZero = false; break;
            case 0xB1A5: _bias = true; break;
            case 0xB10F: _bias = false; break;
            case 0x5000: _r[0x3A] &= unchecked((ushort)~4); Append(22); break;
            case 0x50FF: _r[0x3A] |= 4; Append(21); break;
            case 0x2323: _archive = true; break;
            case 0xA957: _records.Clear(); _unread = 0; break;
            case 0xBA7C:
                if (Tier >= 1) { _r[0x29] = 0; _r[0x28] = 100; } else _r[0x29] = 3600;
                Append(19);
                break;
            case 0xDEFA:
                for (int a = 0; a < 256; a++) if (InSnapshot(a)) _r[a] = _factory[a];
                break;
            case 0x5AFE: _factory = (ushort[])_r.Clone(); break;
            case 0x5254: Restart(); break;
            case 0x5A4D: Put(0x1B, 0); break;
            case 0x10FF: Append(18); break;
            // 0xDA7E SaveDT (the date-not-set bit is never raised) and 0x5111 FactoryOff: acknowledge only.
        }
    }

    void Restart()
    {
        _service = _archive = _boot = false;
        Append(20);
        Log("restart: application mode");
    }

    void EnterBootloader()
    {
        _boot = true;
        _archive = false;
        _bootTouched = false;
        Log("bootloader mode");
    }

    /// <summary>Write to 0x09: zero (v = 0) or span calibration. Sets 0x2E before the echo.</summary>
    void Calibrate(ushort v)
    {
        _r[0x2E] = 0;
        int range = Range;
        _gas = v / (double)D;
        _driftAt = Stopwatch.GetTimestamp() + 60 * Stopwatch.Frequency;
        int adc = Adc(), delta = adc - _r[0x16];
        long span = 0;
        byte code;
        if (v == 0) code = Conc() * 5 > range ? (byte)0x22 : (byte)0x20;
        else if (v * 10L < range) code = 0x32;
        else if (v > range || delta <= 0 || (span = (long)delta * range / v) is 0 or > 65535) code = 0x33;
        else code = 0x30;
        bool ok = code is 0x20 or 0x30;
        if (_nextCal is byte forced) { code = forced; _nextCal = null; ok &= code is 0x20 or 0x30; }
        if (ok && v == 0) { _r[0x16] = (ushort)adc; Append(8); }
        if (ok && v != 0) { _r[0x17] = (ushort)span; Append(9); }
        _r[0x2E] = code;
        Log($"calibration {(v == 0 ? "zero" : $"span {v}")}: code 0x{code:X2}");
    }

    // ---------------------------------------------------------------- Modbus

    /// <summary>Handles one complete Modbus frame; returns the reply or null for silence.</summary>
    byte[]? Modbus(ReadOnlySpan<byte> f, out bool boot)
    {
        boot = false;
        if (f.Length < 4 || Crc16(f[..^2]) != (f[^2] | f[^1] << 8)) return null;
        byte addr = f[0], fc = f[1];
        // Address 255 is answered like the device's own address, and frames to address 0 are
        // dropped without being executed, whereas the Modbus standard treats 0 as a broadcast
        // whose writes every slave carries out without replying.
        if (addr != 255 && addr != _r[0x06]) return null;
        Update();
        switch (fc)
        {
            case 3:
            {
                int start = f[2] << 8 | f[3], n = f[4] << 8 | f[5];
                if (n is 0 or > 125) return Exception(addr, fc, 3);
                if (start + n - 1 > 0xFF) return Exception(addr, fc, 2);
                var reply = new byte[5 + 2 * n];
                reply[0] = addr; reply[1] = 3; reply[2] = (byte)(2 * n);
                for (int i = 0; i < n; i++)
                {
                    ushort v = Reg(start + i);
                    reply[3 + 2 * i] = (byte)(v >> 8); reply[4 + 2 * i] = (byte)v;
                }
                return WithCrc(reply);
            }
            case 6:
            {
                int a = f[2] << 8 | f[3];
                ushort v = (ushort)(f[4] << 8 | f[5]);
                byte err = Check(a, v);
                if (err != 0) return Exception(addr, fc, err);
                boot = Write(a, v);
                return f.ToArray();
            }
            case 16:
            {
                int start = f[2] << 8 | f[3], n = f[4] << 8 | f[5];
                if (n is 0 or > 123 || f[6] != 2 * n) return Exception(addr, fc, 3);
                if (start + n - 1 > 0xFF) return Exception(addr, fc, 2);
                var vals = new ushort[n];
                for (int i = 0; i < n; i++)
                {
                    vals[i] = (ushort)(f[7 + 2 * i] << 8 | f[8 + 2 * i]);
                    byte err = Check(start + i, vals[i]);
                    if (err != 0) return Exception(addr, fc, err);
                }
                for (int i = 0; i < n; i++) boot |= Write(start + i, vals[i]);
                return WithCrc([addr, 16, f[2], f[3], f[4], f[5], 0, 0]);
            }
            default:
                return Exception(addr, fc, 1);
        }
    }

    byte Check(int a, ushort v)
    {
        if (a > 0xFF || ReadOnly(a)) return 2;
        if (a == 0x07 && !Commands.Contains(v)) return 3;
        if (a == 0x06 && v is 0 or > 247) return 3;
        return 0;
    }

    /// <summary>Performs a checked write; true if it was the Boot command.</summary>
    bool Write(int a, ushort v)
    {
        if (a == 0x07) { if (v == 0xB007) return true; Command(v); }
        else if (a == 0x09) Calibrate(v);
        else Put(a, v);
        return false;
    }

    static byte[] Exception(byte addr, byte fc, byte code) => WithCrc([addr, (byte)(fc | 0x80), code, 0, 0]);

    /// <summary>Fills the last two bytes with the CRC of the rest, low byte first.</summary>
    static byte[] WithCrc(byte[] b)
    {
        ushort crc = Crc16(b.AsSpan(0, b.Length - 2));
        b[^2] = (byte)crc; b[^1] = (byte)(crc >> 8);
        return b;
    }

    // ---------------------------------------------------------------- archive and text commands

    /// <summary>A raw archive command (#A, #C, #D, #U, #E) in the sub-mode; returns the records.</summary>
    byte[] ArchiveCommand(ReadOnlySpan<byte> c)
    {
        int count = _records.Count, from = 0, to = 0;
        Func<int, bool> pick = _ => false;
        switch ((char)c[1])
        {
            case 'A': to = count; pick = _ => true; break;
            case 'C':
                long s = BitConverter.ToUInt32(c[2..]), k = BitConverter.ToUInt32(c[6..]);
                from = (int)Math.Min(s, count); to = (int)Math.Min(s + k, count); pick = _ => true;
                break;
            case 'D':
                uint t0 = BitConverter.ToUInt32(c[2..]), t1 = BitConverter.ToUInt32(c[6..]);
                to = count; pick = i => _records[i].Time >= t0 && _records[i].Time <= t1;
                break;
            case 'U': from = count - (int)Math.Min(_unread, (uint)count); to = count; pick = _ => true; _unread = 0; break;
            case 'E': _archive = false; break;
        }
        var ms = new MemoryStream();
        for (int i = from; i < to; i++) if (pick(i)) ms.Write(_records[i].ToBytes(i));
        Log($"archive #{(char)c[1]}: {ms.Length / 16} records");
        return ms.ToArray();
    }

    /// <summary>An application-mode text line (without CR): only the bootloader entry answers.</summary>
    byte[]? AppLine(string line)
    {
        if (!IsBootlMode(line)) return null;
        EnterBootloader();
        return "Bootloader start\r"u8.ToArray();
    }

    bool IsBootlMode(string line)
    {
        if (line == "#BOOTLMODE") return true;
        if (!line.EndsWith("#BOOTLMODE") || line.Length < 12) return false;
        return int.TryParse(line.AsSpan(1, line.Length - 11), out int a) && (a == 0 || a == 255 || a == _r[0x06]);
    }

    /// <summary>A bootloader-mode text line (without CR).</summary>
    byte[]? BootLine(string line)
    {
        string? reply = null;
        switch (line)
        {
            case "#BLMODE?": reply = "Bootloader start\r"; break;
            case "#INFO": return (byte[])Info.Clone();
            case "#ERASEFLASH":
                _pages.Clear(); _imageValid = false; _bootTouched = true; reply = "OK\r";
                break;
            case "#MAKEFLASHCRC":
                if (_pages.Count == 0) { reply = "FAIL\r"; break; }
                _imageCrc = Crc16(_pages.Values.SelectMany(p => p).ToArray());
                _imageValid = true; reply = "OK\r";
                Log($"image CRC 0x{_imageCrc:X4} over {_pages.Count} pages");
                break;
            case "#STARTAPP":
                if (_imageValid) Restart(); else reply = "FAIL\r";
                break;
            case "#SYSRESET":
                if (_imageValid || !_bootTouched) Restart(); else reply = "Bootloader start\r";
                break;
            default:
                if (IsBootlMode(line)) reply = "Bootloader start\r";
                break;
        }
        return reply == null ? null : Encoding.ASCII.GetBytes(reply);
    }

    /// <summary>A complete page frame: #WRITX\r, u32 address, u16 N, N bytes, u16 CRC.</summary>
    byte[] Page(ReadOnlySpan<byte> f)
    {
        int n = f[11] | f[12] << 8;
        uint address = BitConverter.ToUInt32(f[7..]);
        if (_refuse > 0)
        {
            _refuse--;
            Log($"page 0x{address:X} refused on request");
            return Encoding.ASCII.GetBytes(_refuseReply);
        }
        if (Crc16(f[..(13 + n)]) != (f[13 + n] | f[14 + n] << 8)) return "CRC ERROR\r"u8.ToArray();
        _pages[address] = f.Slice(13, n).ToArray();
        _imageValid = false;
        _bootTouched = true;
        return "OK\r"u8.ToArray();
    }

    // ---------------------------------------------------------------- serial loop

    readonly byte[] _in = new byte[16384];
    int _inLen;
    bool _discard;      // after FAIL on a page size: drop input until 100 ms of silence

    void ReadLoop()
    {
        long last = Stopwatch.GetTimestamp();
        while (!_stop)
        {
            if (_pty.Wait(Pty.POLLIN, _inLen > 0 || _discard ? 1 : 50))
            {
                if (_inLen == _in.Length) _inLen = 0;   // garbage flood: start over
                int n = _pty.Read(_in.AsSpan(_inLen));
                if (n > 0)
                {
                    last = Stopwatch.GetTimestamp();
                    CancelBulk();
                    if (_discard) continue;
                    _inLen += n;
                }
                else Thread.Sleep(5);                  // EIO/EAGAIN: transient
            }
            double quiet = Stopwatch.GetElapsedTime(last).TotalMilliseconds;
            if (_discard && quiet >= 100) _discard = false;
            try { Process(quiet); }
            catch (Exception e) { Log("error: " + e); _inLen = 0; }
        }
    }

    /// <summary>Consumes every complete request in the input buffer.</summary>
    void Process(double quiet)
    {
        while (_inLen > 0 && !_discard)
        {
            byte[]? reply = null, bulk = null;
            bool boot = false;
            int used;
            var b = _in.AsSpan(0, _inLen);
            lock (_lock)
            {
                if (_boot) used = BootStep(b, quiet, ref reply);
                else if (b[0] == (byte)'#') used = AppHashStep(b, quiet, ref reply, ref bulk);
                else used = ModbusStep(b, quiet, ref reply, ref boot);
            }
            if (used == 0) return;
            _in.AsSpan(used, _inLen - used).CopyTo(_in);
            _inLen -= used;
            if (reply != null) Send(reply);
            if (bulk is { Length: > 0 }) SendBulk(bulk);
            if (boot) lock (_lock) EnterBootloader();
        }
    }

    /// <summary>Modbus frame sized by function code. Returns bytes used, 0 to wait for more.</summary>
    int ModbusStep(ReadOnlySpan<byte> b, double quiet, ref byte[]? reply, ref bool boot)
    {
        // Frame length comes from the function code rather than from the 3.5-character silence
        // that the Modbus RTU standard uses to delimit frames; an unknown function code takes the
        // whole buffer once 5 ms pass with no input.
        int len = b.Length < 2 ? 0 : b[1] switch
        {
            3 or 6 => 8,
            16 => b.Length >= 7 ? 9 + b[6] : 0,
            _ => quiet >= 5 ? b.Length : 0,
        };
        if (len == 0 || b.Length < len) return quiet >= 50 ? Drop(b) : 0;
        reply = Modbus(Rx(b[..len]), out boot);
        return len;
    }

    /// <summary>'#' in application mode: an archive command in the sub-mode, else a text line.</summary>
    int AppHashStep(ReadOnlySpan<byte> b, double quiet, ref byte[]? reply, ref byte[]? bulk)
    {
        if (_archive)
        {
            if (b.Length < 2) return quiet >= 100 ? Drop(b) : 0;
            int len = (char)b[1] switch { 'A' or 'U' or 'E' => 2, 'C' or 'D' => 10, _ => 0 };
            if (len > 0)
            {
                if (b.Length < len) return quiet >= 100 ? Drop(b) : 0;
                bulk = ArchiveCommand(Rx(b[..len]));
                return len;
            }
        }
        return TextLine(b, quiet, AppLine, ref reply);
    }

    int BootStep(ReadOnlySpan<byte> b, double quiet, ref byte[]? reply)
    {
        if (b[0] != (byte)'#')
        {
            int i = b.IndexOf((byte)'#');               // Modbus and other noise: no reply
            return i < 0 ? b.Length : i;
        }
        if (b.Length >= 7 && (b[..7].SequenceEqual("#WRITX\r"u8) || b[..7].SequenceEqual("#WRITE\r"u8)))
        {
            if (b.Length < 13) return quiet >= 500 ? Drop(b) : 0;
            int n = b[11] | b[12] << 8;
            if (n is 0 or > 4096)
            {
                reply = "FAIL\r"u8.ToArray();
                _discard = true;
                return Drop(b);
            }
            if (b.Length < 15 + n) return quiet >= 500 ? Drop(b) : 0;
            reply = Page(Rx(b[..(15 + n)]));
            return 15 + n;
        }
        return TextLine(b, quiet, BootLine, ref reply);
    }

    /// <summary>A line up to CR; at most 32 bytes or 100 ms of silence.</summary>
    int TextLine(ReadOnlySpan<byte> b, double quiet, Func<string, byte[]?> handle, ref byte[]? reply)
    {
        int cr = b[..Math.Min(b.Length, 32)].IndexOf((byte)'\r');
        if (cr >= 0)
        {
            reply = handle(Encoding.ASCII.GetString(Rx(b[..(cr + 1)])[..cr]));
            return cr + 1;
        }
        if (b.Length >= 32) return Drop(b[..32]);
        return quiet >= 100 ? Drop(b) : 0;
    }

    ReadOnlySpan<byte> Rx(ReadOnlySpan<byte> frame)
    {
        if (Options.Verbose) Log("RX " + Hex(frame));
        return frame;
    }

    int Drop(ReadOnlySpan<byte> b)
    {
        if (Options.Verbose) Log("RX dropped " + Hex(b));
        return b.Length;
    }

    /// <summary>Writes a reply in one write() (retrying only if the pseudo-terminal is full).</summary>
    void Send(byte[] data)
    {
        if (Options.Verbose) Log("TX " + Hex(data));
        lock (_out)
        {
            int off = 0;
            long start = Stopwatch.GetTimestamp();
            while (off < data.Length && Stopwatch.GetElapsedTime(start).TotalMilliseconds < 500)
            {
                int n = _pty.Write(data.AsSpan(off));
                if (n > 0) off += n; else _pty.Wait(Pty.POLLOUT, 10);
            }
        }
    }

    void SendBulk(byte[] data)
    {
        if (Options.Verbose) Log($"TX {data.Length} archive bytes");
        lock (_out) { _bulk = data; _bulkOff = 0; _bulkSent = true; Monitor.PulseAll(_out); }
    }

    /// <summary>New input: drop the rest of an archive reply, also what the reader left unread.</summary>
    void CancelBulk()
    {
        lock (_out)
        {
            if (!_bulkSent) return;
            if (_bulk != null) Log($"dropped {_bulk.Length - _bulkOff} unsent archive bytes");
            _bulk = null;
            _bulkSent = false;
            _pty.DiscardUnread();
        }
    }

    /// <summary>Writes archive replies as fast as the pseudo-terminal takes them.</summary>
    void WriteLoop()
    {
        while (!_stop)
        {
            bool full;
            lock (_out)
            {
                if (_bulk == null) { Monitor.Wait(_out, 200); continue; }
                int n = _pty.Write(_bulk.AsSpan(_bulkOff));
                _bulkOff += n;
                if (_bulkOff >= _bulk.Length) _bulk = null;
                full = n == 0;
            }
            if (full) _pty.Wait(Pty.POLLOUT, 20);
        }
    }

    static string Hex(ReadOnlySpan<byte> b) => b.Length > 64 ? $"{Convert.ToHexString(b[..64])}... ({b.Length} bytes)" : Convert.ToHexString(b);

    void Log(string message)
    {
        if (Options.Verbose) Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {message}");
    }
}
