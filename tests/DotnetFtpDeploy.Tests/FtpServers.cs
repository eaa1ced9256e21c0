/*
 * Runs two FTP server processes once for every test in the "ftp" collection, plus static helpers
 * that write a configuration and run the tool in-process. The constructor makes a self-signed RSA
 * certificate, writes it with its key to one PEM file, and starts one server without it and one
 * with it. Each server serves its own folder, so tests inspect uploads directly on disk. Profile
 * ties a remote path to the right server, Project writes the configuration, Run swaps the console
 * and working directory, and Dispose kills the servers.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Xunit;

// The tests swap Console.Out, Console.Error and the working directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DotnetFtpDeploy.Tests;

/// <summary>
/// The name "ftp" links the test classes' Collection attributes to this fixture, so they share one
/// FtpServers instance.
/// </summary>
[CollectionDefinition("ftp")]
public class FtpCollection : ICollectionFixture<FtpServers>
{
}

/// <summary>
/// Two real FTP servers (pyftpdlib) on 127.0.0.1 for the tests: one plain, one with explicit TLS on a self-signed certificate.
/// </summary>
public sealed class FtpServers : IDisposable
{
    public const string User = "deployer";
    public const string Password = "secret";
    /// <summary>
    /// Holds every started server so Dispose can stop them.
    /// </summary>
    private readonly List<Process> _processes = [];

    public FtpServers()
    {
        var dir = Directory.CreateTempSubdirectory("ftp-deploy-servers-").FullName;
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Valid from one day before to one day after now, so the start bound can't fall in the
        // future.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        var certFile = Path.Combine(dir, "server.pem");
        // The TLS server gets the certificate and its private key together in this single file.
        File.WriteAllText(certFile, certificate.ExportCertificatePem() + "\n" + key.ExportPkcs8PrivateKeyPem());
        (PlainRoot, PlainPort) = Start(Path.Combine(dir, "plain"));
        (TlsRoot, TlsPort) = Start(Path.Combine(dir, "tls"), certFile);
    }

    public string PlainRoot { get; }
    public int PlainPort { get; }
    public string TlsRoot { get; }
    public int TlsPort { get; }

    /// <summary>
    /// A profile for <paramref name="remotePath"/> (created on the server), with <c>localPath</c> "www".
    /// </summary>
    public Dictionary<string, object> Profile(string remotePath, bool tls = false)
    {
        // The leading slash is trimmed because Path.Combine would otherwise drop the root:
        // "/deploy" becomes PlainRoot/deploy.
        Directory.CreateDirectory(Path.Combine(tls ? TlsRoot : PlainRoot, remotePath.TrimStart('/')));
        return new()
        {
            ["hostName"] = "127.0.0.1",
            ["port"] = tls ? TlsPort : PlainPort,
            ["insecure"] = !tls,
            ["userName"] = User,
            ["password"] = Password,
            ["localPath"] = "www",
            ["remotePath"] = remotePath,
        };
    }

    /// <summary>
    /// A new folder holding the configuration file with these profiles.
    /// </summary>
    public static string Project(object profiles, string configFile = "ftpDeploy.json")
    {
        var dir = Directory.CreateTempSubdirectory("ftp-deploy-").FullName;
        var path = Path.Combine(dir, configFile);
        // configFile may hold subfolders, such as "Properties/ftpDeploy.json".
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Wraps the profiles under a "profiles" key; anonymous-object property names become
        // profile names.
        File.WriteAllText(path, JsonSerializer.Serialize(new { profiles }));
        return dir;
    }

    /// <summary>
    /// Runs the tool as Program.Main does, in <paramref name="workDir"/>.
    /// </summary>
    public static (int ExitCode, string Output, string Error) Run(string workDir, params string[] args)
    {
        // The originals are saved so the finally block restores them even if Execute throws.
        var (oldOut, oldError, oldDir) = (Console.Out, Console.Error, Directory.GetCurrentDirectory());
        var (output, error) = (new StringWriter(), new StringWriter());
        Console.SetOut(output);
        Console.SetError(error);
        Directory.SetCurrentDirectory(workDir);
        try
        {
            // The tuple is built left to right, so Execute finishes before the captured text is
            // read.
            return (new FtpDeploy().Execute(args), output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
            Directory.SetCurrentDirectory(oldDir);
        }
    }

    public void Dispose()
    {
        foreach (var process in _processes)
        {
            process.Kill();
            process.Dispose();
        }
    }

    /// <summary>
    /// certFile is empty for the plain server and holds one path for the TLS server, appended as
    /// the last argument.
    /// </summary>
    private (string Root, int Port) Start(string root, params string[] certFile)
    {
        Directory.CreateDirectory(root);
        var info = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardOutput = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "ftp_server.py"), root, User, Password }.Concat(certFile))
            info.ArgumentList.Add(arg);
        var process = Process.Start(info)!;
        _processes.Add(process);
        // The script's first output line must be the port number, so startup waits until each
        // server reports it.
        return (root, int.Parse(process.StandardOutput.ReadLine()!));
    }
}
