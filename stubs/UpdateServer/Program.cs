// UpdateServer: stand-in for the configurator's update server (updates.example), for development
// and tests only. Serves over HTTPS /checkpg411.php (the --version text) and, from --files,
// .../641/konfigurator-pg-zentaria-411.exe and .../642/konfigurator-pg-zentaria-411-linux.zip.
// Options: --version TEXT (required)  --port N (443; 0 = any)  --bind ADDR (127.0.0.1)  --files DIR (.)
//   --cert cert.pem --key key.pem (PEM, e.g. from openssl); without them a self-signed certificate
//   for --cert-host (updates.example) is generated and written as PEM to --cert-out if given.
// Name resolution and trust are up to the caller. Logs requests to stderr; stops on SIGTERM/Ctrl-C.
using System.Net;
using System.Runtime.InteropServices;
using UpdateServer;

string[] known = { "--version", "--port", "--bind", "--files", "--cert", "--key", "--cert-host", "--cert-out" };
var opt = new Dictionary<string, string>();
for (int i = 0; i < args.Length; i += 2)
{
    if (!known.Contains(args[i]) || i + 1 >= args.Length) return Usage($"bad option {args[i]}");
    opt[args[i]] = args[i + 1];
}
if (!opt.TryGetValue("--version", out var version)) return Usage("--version is required");
if (!int.TryParse(opt.GetValueOrDefault("--port", "443"), out int port) || port is < 0 or > 65535) return Usage("bad --port");
if (!IPAddress.TryParse(opt.GetValueOrDefault("--bind", "127.0.0.1"), out var address)) return Usage("bad --bind");
if (opt.ContainsKey("--cert") != opt.ContainsKey("--key")) return Usage("--cert and --key go together");
string files = opt.GetValueOrDefault("--files", ".");
try
{
    var cert = opt.TryGetValue("--cert", out var certFile) ? Server.LoadPem(certFile, opt["--key"])
        : Server.CreateCertificate(opt.GetValueOrDefault("--cert-host", "updates.example"));
    if (certFile == null && opt.TryGetValue("--cert-out", out var certOut)) Server.WriteCertificatePem(cert, certOut);
    using var stopped = new ManualResetEventSlim();
    Action<PosixSignalContext> stop = ctx => { ctx.Cancel = true; stopped.Set(); };
    using var sigInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, stop);
    using var sigTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, stop);
    using var server = Server.Start(address, port, cert, files, version);
    Console.Error.WriteLine($"listening on https://{address}:{server.Port}/ ({cert.Subject}, files {Path.GetFullPath(files)})");
    stopped.Wait();
    return 0;
}
catch (Exception e)
{
    Console.Error.WriteLine($"error: {e.Message}");
    return 1;
}

static int Usage(string error)
{
    Console.Error.WriteLine($"error: {error}; options: see the top of Program.cs");
    return 2;
}
