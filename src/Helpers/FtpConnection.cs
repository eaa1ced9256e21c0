/*
 * Runs FTP operations through FluentFTP, connecting a fresh client for each call and disposing it
 * afterwards. Settings are fixed at construction, and the only state kept between calls is a
 * working-directory string that starts at root. Each path argument goes through ResolveRemotePath,
 * which converts backslashes, keeps absolute paths, joins relative ones to the working directory
 * and strips trailing slashes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FluentFTP;
using FluentFTP.Exceptions;

namespace DotnetFtpDeploy.Helpers;

internal sealed class FtpConnection : IDisposable
{
    private readonly string _hostName;
    private readonly int _port;
    private readonly string _userName;
    private readonly string _password;
    private readonly bool _enableSsl;
    private readonly bool _ignoreCertificateErrors;

    /// <summary>
    /// Kept locally because each call uses a new client; ChangeDirectory updates it and relative
    /// paths resolve against it.
    /// </summary>
    private string _workingDirectory = "/";

    public FtpConnection(string hostName, int port, string userName, string password, bool enableSsl, bool ignoreCertificateErrors)
    {
        _hostName = hostName;
        _port = port;
        _userName = userName;
        _password = password;
        _enableSsl = enableSsl;
        _ignoreCertificateErrors = ignoreCertificateErrors;
    }

    public string WorkingDirectory => _workingDirectory;

    public void Connect()
    {
        // Opening a connection checks that the server is reachable
        using var client = CreateClient();
    }

    public void ChangeDirectory(string path)
    {
        var resolved = ResolveRemotePath(path);
        using var client = CreateClient();
        client.SetWorkingDirectory(resolved);
        // Stored only after the server accepted the directory, so a failed change leaves the
        // previous working directory in place.
        _workingDirectory = resolved;
    }

    public IEnumerable<FtpEntry> ListDirectory(string path)
    {
        // Entries are copied into a list so the results stay usable after the client is disposed
        // on return.
        var entries = new List<FtpEntry>();
        using var client = CreateClient();
        foreach (var item in client.GetListing(ResolveRemotePath(path)))
        {
            // Anything whose type is not Directory, including links, is reported with IsDirectory
            // false.
            entries.Add(new FtpEntry
            {
                Name = item.Name,
                IsDirectory = item.Type == FtpObjectType.Directory,
                Length = item.Size,
                LastWriteTimeUtc = item.Modified
            });
        }
        return entries;
    }

    public void CreateDirectory(string path)
    {
        using var client = CreateClient();
        client.CreateDirectory(ResolveRemotePath(path));
    }

    public void UploadFile(Stream stream, string remotePath, DateTime lastWriteTimeUtc, Action<long>? progressCallback)
    {
        var resolved = ResolveRemotePath(remotePath);
        using var client = CreateClient();
        var requestStream = client.OpenWrite(resolved, FtpDataType.Binary, false);
        // Data goes in chunks of up to 81920 bytes and the callback gets the running total, e.g.
        // 200000 bytes report 81920, 163840, then 200000.
        var buffer = new byte[81920];
        long totalBytes = 0;

        int bytesRead;
        while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            requestStream.Write(buffer, 0, bytesRead);
            totalBytes += bytesRead;
            progressCallback?.Invoke(totalBytes);
        }

        // Closing the data stream ends the transfer before the server's completion reply is read;
        // a failed reply throws and the timestamp is not set.
        requestStream.Dispose();
        var reply = client.GetReply();
        if (!reply.Success)
            throw new FtpCommandException(reply);
        client.SetModifiedTime(resolved, lastWriteTimeUtc);
    }

    public void DeleteFile(string path)
    {
        using var client = CreateClient();
        client.DeleteFile(ResolveRemotePath(path));
    }

    public void DeleteDirectory(string path)
    {
        using var client = CreateClient();
        // RMD alone: the client's DeleteDirectory would also delete what is still inside
        var reply = client.Execute("RMD " + ResolveRemotePath(path));
        // A refused RMD raises an exception carrying the server reply.
        if (!reply.Success)
            throw new FtpCommandException(reply);
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Uses explicit TLS when SSL is enabled and plain FTP otherwise; a failed Connect disposes the
    /// client before rethrowing.
    /// </summary>
    private FtpClient CreateClient()
    {
        var client = new FtpClient(_hostName, _userName, _password, _port);
        client.Config.EncryptionMode = _enableSsl ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None;
        client.Config.ValidateAnyCertificate = _ignoreCertificateErrors;
        try
        {
            client.Connect();
        }
        catch
        {
            client.Dispose();
            throw;
        }
        return client;
    }

    /// <summary>
    /// With working directory /site: null or blank gives /site, img\a.png gives /site/img/a.png,
    /// and /x/ gives /x.
    /// </summary>
    private string ResolveRemotePath(string? remotePath)
    {
        if (string.IsNullOrWhiteSpace(remotePath))
            return NormalizeRemotePath(_workingDirectory);

        var normalized = remotePath.Replace('\\', '/').Trim();
        if (normalized.StartsWith("/", StringComparison.Ordinal))
            return NormalizeRemotePath(normalized);

        return CombineRemotePath(_workingDirectory, normalized);
    }

    private static string CombineRemotePath(string? basePath, string relativePath)
    {
        var normalizedBase = NormalizeRemotePath(basePath);
        var normalizedRelative = relativePath.Trim().Replace('\\', '/');
        if (normalizedRelative.Length == 0)
            return normalizedBase;
        if (normalizedRelative.StartsWith("/", StringComparison.Ordinal))
            return NormalizeRemotePath(normalizedRelative);

        // Avoids a double slash at root: base / plus a gives /a, while base /site gives /site/a.
        var combined = normalizedBase.EndsWith("/", StringComparison.Ordinal)
            ? normalizedBase + normalizedRelative
            : normalizedBase + "/" + normalizedRelative;

        return NormalizeRemotePath(combined);
    }

    private static string NormalizeRemotePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "/";

        var normalized = path.Replace('\\', '/');
        if (!normalized.StartsWith("/", StringComparison.Ordinal))
            normalized = "/" + normalized;

        // Trailing slashes are removed but root stays, e.g. a/b// becomes /a/b and / stays /.
        while (normalized.Length > 1 && normalized.EndsWith("/", StringComparison.Ordinal))
            normalized = normalized.Substring(0, normalized.Length - 1);

        return normalized;
    }
}

internal sealed class FtpEntry
{
    public string Name { get; set; }
    public bool IsDirectory { get; set; }
    public long Length { get; set; }
    public DateTime LastWriteTimeUtc { get; set; }
}
