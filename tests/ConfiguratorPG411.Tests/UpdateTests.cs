/*
 * Runs the program's update check in a child process against a local HTTPS update server and
 * checks the child's exit code, its console output and the files it leaves behind. The constructor
 * creates a certificate for the update host, writes it as PEM and starts the server on loopback
 * port 443 serving version 1.4 from a temporary folder. Each test then sets the served version or
 * zip, and Check runs the program with the answer to give to its question box.
 */
using System.IO.Compression;
using System.Net;
using UpdateServer;

namespace ConfiguratorPG411.Tests;

/// <summary>
/// Update.CheckUpdate against the update-server stand-in. The check runs in a child process in a
/// private mount namespace whose /etc/hosts points updates.example at this machine (or leaves it
/// out), trusting the stand-in's certificate through SSL_CERT_FILE; this needs root.
/// </summary>
public class UpdateTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("pg411-update-").FullName;
    readonly Server server;

    public UpdateTests()
    {
        var certificate = Server.CreateCertificate("updates.example");
        Server.WriteCertificatePem(certificate, Path.Combine(dir, "cert.pem"));
        server = Server.Start(IPAddress.Loopback, 443, certificate, dir, "1.4");
        server.Log = null;
    }

    public void Dispose()
    {
        server.Dispose();
        // Removes the certificate, the hosts file, any served zip and the spaced program folder
        // together.
        Directory.Delete(dir, true);
    }

    (int Code, string Output) Check(string answer, bool resolvable = true, string? folder = null)
    {
        string hosts = Path.Combine(dir, "hosts");
        // A new hosts file is written for each call, with or without the update host, and is
        // bind-mounted over /etc/hosts only inside the new mount namespace.
        File.WriteAllText(hosts, "127.0.0.1 localhost\n" + (resolvable ? "127.0.0.1 updates.example\n" : ""));
        // In the sh script, "$0" is the hosts path and "$@" the program with its arguments; exec
        // makes the program itself the process whose exit code is returned.
        return Child.Run("unshare", ["-m", "--propagation", "private", "sh", "-c", "mount --bind \"$0\" /etc/hosts && exec \"$@\"",
            hosts, folder == null ? Child.Program : Path.Combine(folder, Path.GetFileName(Child.Program)), "update", answer],
            new Dictionary<string, string> { ["SSL_CERT_FILE"] = Path.Combine(dir, "cert.pem") }, folder == null ? null : "/");
    }

    /// <summary>
    /// The program in a folder whose name has a space: its own copy of the executable, links to
    /// the rest.
    /// </summary>
    string SpacedFolder()
    {
        string folder = Directory.CreateDirectory(Path.Combine(dir, "program folder")).FullName;
        foreach (string entry in Directory.GetFileSystemEntries(AppContext.BaseDirectory))
        {
            string target = Path.Combine(folder, Path.GetFileName(entry));
            // Only the executable is copied, so the replacement is written inside the spaced
            // folder; every other entry is a symbolic link back to the build output.
            if (entry == Child.Program) File.Copy(entry, target);
            else File.CreateSymbolicLink(target, entry);
        }
        return folder;
    }

    [Fact]
    public void WithoutTheHostTheCheckSaysThereIsNoInternet()
    {
        // With the host missing, name resolution fails, and the check still exits with code 0.
        var (code, output) = Check("Ok", resolvable: false);
        Assert.Equal(0, code);
        Assert.Contains("Нет подключения к интернету, версия конфигуратора не была проверена", output);
    }

    [Theory]
    [InlineData("1.4")]
    [InlineData("1.3")]
    [InlineData("0.9")]
    public void TheSameOrAnOlderVersionIsTheLatest(string served)
    {
        server.Version = served;
        var (code, output) = Check("Ok");
        Assert.Equal(0, code);
        // Equal and lower versions give the same single reply, printed after "returned:".
        Assert.Equal("returned: У вас установлена самая последняя версия!", output.Trim());
    }

    [Fact]
    public void AServerErrorAsksToTryLater()
    {
        // A served version text that is not a version number is reported as an error.
        server.Version = "Файл не найден";
        var (code, output) = Check("Ok");
        Assert.Equal(0, code);
        Assert.Contains("Возникла ошибка при проверке версии, попробуйте позже", output);
    }

    [Theory]
    [InlineData("1.5")]
    [InlineData("2.0")]
    public void ANewerVersionIsOfferedAndNoLeavesEverythingAsItWas(string served)
    {
        server.Version = served;
        var (code, output) = Check("Нет");
        Assert.Equal(0, code);
        Assert.Contains("Найдена новая версия конфигуратора", output);
        // Answering "Нет" must leave no downloaded new executable beside the program.
        Assert.False(File.Exists(Path.Combine(AppContext.BaseDirectory, "Configurator_PG_ZENTARIA-411_new")));
    }

    /// <summary>
    /// elsewhere: the program's folder has a space in its name and the program is started from
    /// another folder.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void YesDownloadsTheLinuxZipAndRunsTheReplacementStep(bool elsewhere)
    {
        server.Version = "9.0";
        string? folder = elsewhere ? SpacedFolder() : null;
        string program = Path.Combine(folder ?? AppContext.BaseDirectory, "Configurator_PG_ZENTARIA-411");
        string marker = Path.Combine(folder ?? AppContext.BaseDirectory, "replaced.txt");
        // The served zip holds a shell script under the executable's name; when run, it writes
        // replaced.txt to its working directory.
        using (var zip = ZipFile.Open(Path.Combine(dir, "konfigurator-pg-zentaria-411-linux.zip"), ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("Configurator_PG_ZENTARIA-411").Open()))
            writer.Write("#!/bin/sh\necho replaced > replaced.txt\n");
        // The executable path first holds "old", so the later shebang check shows the file was
        // replaced.
        File.WriteAllText(program, "old");
        try
        {
            var (code, output) = Check("Да", folder: folder);
            Assert.Equal(0, code);
            Assert.Contains("Найдена новая версия конфигуратора", output);
            // The replaced program may run after Check returns, so the marker is polled up to 100
            // times at 100 ms, ten seconds in all.
            for (int i = 0; i < 100 && !File.Exists(marker); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(marker), "the replaced program ran");
            Assert.StartsWith("#!/bin/sh", File.ReadAllText(program));
            // The downloaded zip must be gone from the program folder after unpacking.
            Assert.False(File.Exists(Path.Combine(folder ?? AppContext.BaseDirectory, "konfigurator-pg-zentaria-411-linux.zip")));
        }
        finally
        {
            // These files are removed even on failure; the spaced folder itself goes with dir in
            // Dispose.
            File.Delete(program);
            File.Delete(marker);
        }
    }
}
