/*
 * Serves HTTPS from a TcpListener: Start binds it (port 0 takes a free port, reported in Port) and
 * runs an accept loop that hands each socket to its own task. Each connection gets a TLS 1.2 or
 * 1.3 handshake and a 30-second limit linked to Dispose's cancellation; only the request line is
 * parsed. GET answers the version text, one of two fixed file paths served by file name from the
 * directory, or 400, 405 or 404, then closes. Both certificate sources are reloaded through a
 * PKCS#12 export.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace UpdateServer;

/// <summary>HTTPS stand-in for the configurator's update server (development and tests only).</summary>
public sealed class Server : IDisposable
{
    static readonly string[] FilePaths = { "/uploads/files/ru/2/641/konfigurator-pg-zentaria-411.exe",
        "/uploads/files/ru/2/642/konfigurator-pg-zentaria-411-linux.zip" };

    readonly TcpListener _listener;
    readonly X509Certificate2 _cert;
    readonly string _dir;
    readonly CancellationTokenSource _stop = new();
    volatile string _version;
    Task _loop = Task.CompletedTask;

    Server(TcpListener listener, X509Certificate2 cert, string dir, string version) =>
        (_listener, _cert, _dir, _version) = (listener, cert, Path.GetFullPath(dir), version);

    /// <summary>Text served at /checkpg411.php, sent exactly as set (UTF-8).</summary>
    public string Version { get => _version; set => _version = value; }

    /// <summary>The port actually listened on (useful with port 0).</summary>
    public int Port { get; private set; }

    /// <summary>Where request lines are logged: stderr by default, null for silence.</summary>
    public TextWriter? Log { get; set; } = Console.Error;

    public static Server Start(IPAddress address, int port, X509Certificate2 certificate, string filesDirectory, string version)
    {
        var listener = new TcpListener(address, port);
        listener.Start();
        var s = new Server(listener, certificate, filesDirectory, version) { Port = ((IPEndPoint)listener.LocalEndpoint).Port };
        s._loop = Task.Run(s.AcceptLoop);
        return s;
    }

    /// <summary>Self-signed RSA 2048 certificate for hostName (SAN, serverAuth) with a usable private key.</summary>
    public static X509Certificate2 CreateCertificate(string hostName)
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest($"CN={hostName}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(hostName);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return Reload(cert);
    }

    /// <summary>Certificate and private key from PEM files (e.g. made by openssl).</summary>
    public static X509Certificate2 LoadPem(string certFile, string keyFile) =>
        Reload(X509Certificate2.CreateFromPemFile(certFile, keyFile));

    /// <summary>Writes the public certificate as PEM (for SSL_CERT_FILE or curl --cacert).</summary>
    public static void WriteCertificatePem(X509Certificate2 certificate, string path) =>
        File.WriteAllText(path, certificate.ExportCertificatePem() + "\n");

    // PKCS#12 round trip: a key SslStream can use on any platform.
    static X509Certificate2 Reload(X509Certificate2 c) => X509CertificateLoader.LoadPkcs12(c.Export(X509ContentType.Pkcs12), null);

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
        try { _loop.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
    }

    async Task AcceptLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            try { var socket = await _listener.AcceptSocketAsync(_stop.Token); _ = Task.Run(() => Handle(socket)); }
            catch (Exception) when (_stop.IsCancellationRequested) { return; }
            catch (Exception e) { WriteLog($"accept: {e.Message}"); }
        }
    }

    async Task Handle(Socket socket)
    {
        string remote = socket.RemoteEndPoint?.ToString() ?? "?";
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            cts.CancelAfter(TimeSpan.FromSeconds(30));
            await using var ssl = new SslStream(new NetworkStream(socket, ownsSocket: true));
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                { ServerCertificate = _cert, EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13 }, cts.Token);
            string line = (await ReadHead(ssl, cts.Token)).Split('\n')[0].TrimEnd('\r');
            var parts = line.Split(' ');
            string path = parts.Length == 3 ? parts[1].Split('?')[0] : "", file = Path.Combine(_dir, Path.GetFileName(path));
            (int code, string type, Stream body) = (200, "text/plain; charset=utf-8", Stream.Null);
            if (parts.Length != 3 || !parts[2].StartsWith("HTTP/")) (code, body) = (400, Text("bad request\n"));
            else if (parts[0] != "GET") (code, body) = (405, Text("method not allowed\n"));
            else if (path == "/checkpg411.php") body = Text(_version);
            else if (Array.IndexOf(FilePaths, path) >= 0 && File.Exists(file)) (body, type) = (File.OpenRead(file), "application/octet-stream");
            else (code, body) = (404, Text("not found\n"));
            await using (body)
            {
                string head = $"HTTP/1.1 {code} {code switch { 200 => "OK", 400 => "Bad Request", 404 => "Not Found", _ => "Method Not Allowed" }}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
                await ssl.WriteAsync(Encoding.ASCII.GetBytes(head), cts.Token);
                await body.CopyToAsync(ssl, cts.Token);
                await ssl.FlushAsync(cts.Token);
            }
            WriteLog($"{remote} \"{line}\" {code}");
            try { await ssl.ShutdownAsync(); } catch (Exception) { }
        }
        catch (Exception e)
        {
            WriteLog($"{remote} error: {e.GetType().Name}: {e.Message}");
            socket.Dispose();
        }
    }

    // Request line and headers up to the blank line (at most 16 KB).
    static async Task<string> ReadHead(Stream s, CancellationToken ct)
    {
        var buf = new byte[16384];
        int len = 0, n;
        while (len < buf.Length && (n = await s.ReadAsync(buf.AsMemory(len), ct)) > 0)
        {
            len += n;
            if (Encoding.Latin1.GetString(buf, 0, len) is var t && (t.Contains("\r\n\r\n") || t.Contains("\n\n"))) break;
        }
        return Encoding.Latin1.GetString(buf, 0, len);
    }

    static MemoryStream Text(string text) => new(Encoding.UTF8.GetBytes(text));

    void WriteLog(string message)
    {
        if (Log is { } log) lock (log) { log.WriteLine($"{DateTime.Now:HH:mm:ss} {message}"); log.Flush(); }
    }
}
