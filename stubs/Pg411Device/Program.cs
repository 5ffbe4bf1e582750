// Stand-in for the PG-411 gas detector, used for development and tests. It is NOT the real
// device: it simulates one behind a pseudo-terminal as described in shared/DEVICE.md (Modbus RTU
// slave with the register map and commands, calibration model, archive raw protocol with
// generated records, bootloader protocol).
//
// Usage: Pg411Device --link PATH [--fw 0x0413] [--address N] [--profile co|o2] [--records N] [--verbose]
//   --link PATH      required; symlink created at PATH pointing to the pseudo-terminal slave
//                    (an existing symlink is replaced, any other file is refused; removed on exit)
//   --fw WORD        firmware version word 0xMMmm (hex with 0x, or decimal), sets the tier; default 0x0413
//   --address N      own Modbus address 1..247 (255 is always answered too); default 1
//   --profile co|o2  gas profile; default co
//   --records N      archive records generated at start, 0..69999; default 300
//   --verbose        log frames and events to stderr
// It runs until killed (Ctrl-C, SIGTERM or SIGHUP). The same assembly is usable as a library:
// see Device.Start in Device.cs.
using System.Globalization;
using System.Runtime.InteropServices;
using Pg411Device;

static int Usage(string? error)
{
    if (error != null) Console.Error.WriteLine("error: " + error);
    Console.Error.WriteLine("usage: Pg411Device --link PATH [--fw 0x0413] [--address N] [--profile co|o2] [--records N] [--verbose]");
    return 2;
}

string? link = null;
var options = new DeviceOptions();
try
{
    for (int i = 0; i < args.Length; i++)
    {
        string Next() => i + 1 < args.Length ? args[++i] : throw new FormatException($"{args[i]} needs a value");
        switch (args[i])
        {
            case "--link": link = Next(); break;
            case "--fw":
                string fw = Next();
                options.Firmware = fw.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? ushort.Parse(fw[2..], NumberStyles.HexNumber) : ushort.Parse(fw);
                break;
            case "--address": options.Address = byte.Parse(Next()); break;
            case "--profile":
                options.Profile = Next().ToLowerInvariant() switch
                {
                    "co" => GasProfile.CO, "o2" => GasProfile.O2, var p => throw new FormatException($"unknown profile {p}"),
                };
                break;
            case "--records": options.Records = int.Parse(Next()); break;
            case "--verbose": options.Verbose = true; break;
            case "-h" or "--help": return Usage(null);
            default: return Usage($"unknown option {args[i]}");
        }
    }
}
catch (Exception e) when (e is FormatException or OverflowException) { return Usage(e.Message); }
if (link == null) return Usage("--link is required");

Device device;
try { device = Device.Start(link, options); }
catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException)
{
    Console.Error.WriteLine("error: " + e.Message);
    return 1;
}

using var stop = new ManualResetEventSlim();
void OnSignal(PosixSignalContext c) { c.Cancel = true; stop.Set(); }
using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);
using var sighup = PosixSignalRegistration.Create(PosixSignal.SIGHUP, OnSignal);

Console.Error.WriteLine($"PG-411 stand-in: {link} -> {device.SlavePath}, firmware 0x{options.Firmware:X4} (tier {device.Tier}), " +
    $"address {options.Address}, profile {options.Profile}, {options.Records} records");
stop.Wait();
device.Dispose();
Console.Error.WriteLine("PG-411 stand-in stopped");
return 0;
