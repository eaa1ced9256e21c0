/*
 * Checks the tool's deploy behaviour against the real plain and TLS servers. Each test builds a
 * local www tree, runs the tool, then reads the server's root folder on disk to see what arrived.
 * Every test uses its own remote path, so results on the shared servers don't mix. WithTree, Write
 * and Tree build the local files and list both sides as sorted relative paths.
 */
using System.Security.Cryptography;
using Xunit;

namespace DotnetFtpDeploy.Tests;

[Collection("ftp")]
public class DeployTests(FtpServers servers)
{
    [Fact]
    public void DeploysTreeExceptIgnoredFiles()
    {
        var profile = servers.Profile("/deploy");
        profile["ignoredLocalFiles"] = new[] { "*.log" };
        // The "*.log" pattern in ignoredLocalFiles should keep only debug.log off the server.
        var dir = WithTree(FtpServers.Project(new { site = profile }));

        var (exitCode, _, error) = FtpServers.Run(dir);

        Assert.Equal(0, exitCode);
        // An empty error stream shows the run gave no warnings either.
        Assert.Equal("", error);
        var local = Path.Combine(dir, "www");
        var remote = Path.Combine(servers.PlainRoot, "deploy");
        // Tree also lists directories, so the empty folder must be created remotely too; filtering
        // keeps the sorted order.
        Assert.Equal(Tree(local).Where(name => name != "debug.log"), Tree(remote));
        // Compares every remote file byte for byte, including the random binary file.
        foreach (var file in Directory.GetFiles(remote, "*", SearchOption.AllDirectories))
            Assert.Equal(File.ReadAllBytes(Path.Combine(local, Path.GetRelativePath(remote, file))), File.ReadAllBytes(file));
    }

    [Fact]
    public void UploadsOnlyWhatChanged()
    {
        var dir = WithTree(FtpServers.Project(new { site = servers.Profile("/changes") }));
        // The first run uploads everything, so the second run with no local change must find
        // nothing to do.
        Assert.Equal(0, FtpServers.Run(dir).ExitCode);

        var (exitCode, output, _) = FtpServers.Run(dir);
        Assert.Equal(0, exitCode);
        Assert.Contains("Remote files are up-to-date.", output);

        // Writing the file gives it the current time, while the rest stay an hour old, so exactly
        // one file counts as changed.
        File.WriteAllText(Path.Combine(dir, "www", "sub", "page.html"), "changed page");
        (exitCode, output, _) = FtpServers.Run(dir);
        Assert.Equal(0, exitCode);
        Assert.Contains("Uploading 1 files", output);
        Assert.Equal("changed page", File.ReadAllText(Path.Combine(servers.PlainRoot, "changes", "sub", "page.html")));
    }

    [Fact]
    public void FtpsRefusesSelfSignedCertificateUnlessIgnored()
    {
        var trusting = servers.Profile("/ftps", tls: true);
        trusting["ignoreCertificateErrors"] = true;
        // Both profiles target the same /ftps folder on the TLS server; creating the folder twice
        // does no harm.
        var dir = WithTree(FtpServers.Project(new { trusting, strict = servers.Profile("/ftps", tls: true) }));

        Assert.Equal(0, FtpServers.Run(dir, "trusting").ExitCode);
        Assert.True(File.Exists(Path.Combine(servers.TlsRoot, "ftps", "sub", "page.html")));

        // The strict profile meets the self-signed certificate, and the test only checks that the
        // error contains "giving up".
        var (exitCode, _, error) = FtpServers.Run(dir, "strict");
        Assert.Equal(1, exitCode);
        Assert.Contains("giving up", error);
    }

    [Fact]
    public void RemoteOnlyFilesAreKeptOrDeletedDeepestFirst()
    {
        var profile = servers.Profile("/remote-only");
        profile["ignoredRemoteFiles"] = new[] { "*.me" };
        // No WithTree here: locally there is only index.html, so every file written below exists
        // only on the remote side.
        var dir = FtpServers.Project(new { site = profile });
        Write(dir, "www/index.html", "index");
        var remote = Path.Combine(servers.PlainRoot, "remote-only");
        // keep.me matches ignoredRemoteFiles, while the others are plain remote-only files, two of
        // them in nested folders.
        foreach (var name in new[] { "old/deeper/b.txt", "old/a.txt", "stale.txt", "keep.me" })
            Write(remote, name, name);

        // With -K the remote-only files stay and are reported, but an ignored one isn't even
        // mentioned.
        var (exitCode, output, _) = FtpServers.Run(dir, "-K");
        Assert.Equal(0, exitCode);
        Assert.Contains("File only exists on remote: old/deeper/b.txt", output);
        Assert.DoesNotContain("keep.me", output);
        Assert.True(File.Exists(Path.Combine(remote, "old", "deeper", "b.txt")));

        (exitCode, output, _) = FtpServers.Run(dir, "-D");
        Assert.Equal(0, exitCode);
        Assert.DoesNotContain("keep.me", output);
        Assert.Equal(["index.html", "keep.me"], Tree(remote));
    }

    [Fact]
    public void MissingRemotePathFails()
    {
        var profile = servers.Profile("/present");
        // Profile created /present on the server, but the path is then replaced by /absent, which
        // doesn't exist there.
        profile["remotePath"] = "/absent";
        var dir = WithTree(FtpServers.Project(new { site = profile }));

        var (exitCode, _, error) = FtpServers.Run(dir);

        Assert.Equal(1, exitCode);
        Assert.StartsWith("Failed to change remote directory to /absent", error);
    }

    /// <summary>
    /// Builds the shared local tree: nested files, an ignored log file, an empty folder and a large
    /// random file, then returns the folder so calls can be chained.
    /// </summary>
    private static string WithTree(string dir)
    {
        Write(dir, "www/index.html", "<h1>index</h1>");
        Write(dir, "www/debug.log", "not for the server");
        Write(dir, "www/sub/page.html", "page");
        Write(dir, "www/sub/deeper/data.txt", "data");
        Directory.CreateDirectory(Path.Combine(dir, "www", "empty"));
        // The 300,000 random bytes can't match a wrong upload by chance.
        File.WriteAllBytes(Path.Combine(dir, "www", "big.bin"), RandomNumberGenerator.GetBytes(300_000));
        // An hour old, so that only a remote copy that carries the local time is up to date.
        foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(-1));
        return dir;
    }

    private static void Write(string dir, string name, string content)
    {
        var path = Path.Combine(dir, name);
        // Creates any missing parent folders, so names like "old/deeper/b.txt" work in one call.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    /// <summary>
    /// Lists files and directories as paths relative to root, sorted so the local and remote
    /// listings compare regardless of enumeration order.
    /// </summary>
    private static string[] Tree(string root) =>
        Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories).Select(path => Path.GetRelativePath(root, path)).Order().ToArray();
}
