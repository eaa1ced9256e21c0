using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;

namespace DotnetFtpDeploy.Helpers;

internal sealed class FtpConnection : IDisposable
{
    private readonly string _hostName;
    private readonly int _port;
    private readonly string _userName;
    private readonly string _password;
    private readonly bool _enableSsl;
    private readonly bool _ignoreCertificateErrors;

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
        using var response = (FtpWebResponse)CreateRequest("/", WebRequestMethods.Ftp.ListDirectory).GetResponse();
        using var reader = new StreamReader(response.GetResponseStream()!);
        // kontrola dostupnosti serva jako pripojeni
        reader.ReadToEnd();
    }

    public void ChangeDirectory(string path)
    {
        var resolved = ResolveRemotePath(path);
        using var response = (FtpWebResponse)CreateRequest(resolved, WebRequestMethods.Ftp.ListDirectory).GetResponse();
        using var reader = new StreamReader(response.GetResponseStream()!);
        reader.ReadToEnd();
        _workingDirectory = resolved;
    }

    public IEnumerable<FtpEntry> ListDirectory(string path)
    {
        var entries = new List<FtpEntry>();
        using var response = (FtpWebResponse)CreateRequest(path, WebRequestMethods.Ftp.ListDirectoryDetails).GetResponse();
        using var reader = new StreamReader(response.GetResponseStream()!);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            var entry = ParseEntry(line);
            if (entry is not null)
                entries.Add(entry);
        }
        return entries;
    }

    public void CreateDirectory(string path)
    {
        using var response = (FtpWebResponse)CreateRequest(path, WebRequestMethods.Ftp.MakeDirectory).GetResponse();
    }

    public void UploadFile(Stream stream, string remotePath, Action<long>? progressCallback)
    {
        var request = CreateRequest(remotePath, WebRequestMethods.Ftp.UploadFile);
        request.UseBinary = true;
        request.ContentLength = stream.Length;

        using var requestStream = request.GetRequestStream();
        var buffer = new byte[81920];
        long totalBytes = 0;

        int bytesRead;
        while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            requestStream.Write(buffer, 0, bytesRead);
            totalBytes += bytesRead;
            progressCallback?.Invoke(totalBytes);
        }

        using var response = (FtpWebResponse)request.GetResponse();
    }

    public void DeleteFile(string path)
    {
        using var response = (FtpWebResponse)CreateRequest(path, WebRequestMethods.Ftp.DeleteFile).GetResponse();
    }

    public void DeleteDirectory(string path)
    {
        using var response = (FtpWebResponse)CreateRequest(path, WebRequestMethods.Ftp.RemoveDirectory).GetResponse();
    }

    public void Dispose()
    {
    }

    private FtpWebRequest CreateRequest(string remotePath, string method)
    {
        var uriText = BuildUri(remotePath);
        var request = (FtpWebRequest)WebRequest.Create(uriText);
        request.Method = method;
        request.Credentials = new NetworkCredential(_userName, _password);
        request.UseBinary = true;
        request.UsePassive = true;
        request.KeepAlive = false;
        request.EnableSsl = _enableSsl;
        if (_ignoreCertificateErrors)
        {
            ServicePointManager.ServerCertificateValidationCallback = (_, __, ___, ____) => true;
        }
        return request;
    }

    private Uri BuildUri(string remotePath)
    {
        var path = ResolveRemotePath(remotePath);
        var host = _hostName;
        if (!string.IsNullOrEmpty(_hostName) && _hostName.IndexOf(':') >=0 && !_hostName.StartsWith("[", StringComparison.Ordinal))
        {
            host = "[" + _hostName + "]";
        }
        return new Uri($"ftp://{host}:{_port}{path}");
    }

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

        while (normalized.Length > 1 && normalized.EndsWith("/", StringComparison.Ordinal))
            normalized = normalized.Substring(0, normalized.Length - 1);

        return normalized;
    }

    private static FtpEntry? ParseEntry(string? line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return null;

        var trimmed = line.Trim();
        if (trimmed.Length == 0)
            return null;

        if (trimmed == "." || trimmed == "..")
            return null;

        // Windows server: 01-15-24  10:30AM       <DIR>          FolderName
        if (trimmed.IndexOf("<DIR>", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            var namePart = trimmed.Substring(trimmed.LastIndexOf('>') + 1).Trim();
            return new FtpEntry
            {
                Name = namePart,
                IsDirectory = true
            };
        }

        // Common Unix listing: drwxr-xr-x    2 user     group        4096 Jan 01 12:00 folder
        var parts = trimmed.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 9 && parts[0].StartsWith("d", StringComparison.OrdinalIgnoreCase))
        {
            return new FtpEntry
            {
                Name = parts[^1],
                IsDirectory = true,
                Length = 0
            };
        }

        return new FtpEntry
        {
            Name = parts[^1],
            IsDirectory = false,
            Length = 0
        };
    }
}

internal sealed class FtpEntry
{
    public string Name { get; set; }
    public bool IsDirectory { get; set; }
    public long Length { get; set; }
    public DateTime LastWriteTimeUtc { get; set; }
}
