using System.Collections.Generic;

namespace DotnetFtpDeploy.Configuration;

/// <summary>
/// Settings for one deployment target. Every value may be left unset. Strings stay null and Port
/// stays 0, so check the required fields before connecting.
/// </summary>
internal class DeploymentProfile
{
    /// <summary>
    /// Use this profile as default if no profile name is specified.
    /// </summary>
    public bool IsDefault { get; set; }
    /// <summary>
    /// The host name to connect to.
    /// </summary>
    public string? HostName { get; set; }
    /// <summary>
    /// The port number to connect to.
    /// </summary>
    public int Port { get; set; }
    /// <summary>
    /// Connect using unencrypted FTP.
    /// </summary>
    public bool Insecure { get; set; }
    /// <summary>
    /// Skip certificate errors.
    /// </summary>
    public bool IgnoreCertificateErrors { get; set; }
    /// <summary>
    /// The user name to login with.
    /// </summary>
    public string? UserName { get; set; }
    /// <summary>
    /// The password to login with.
    /// </summary>
    public string? Password { get; set; }
    /// <summary>
    /// Local path, relative to solution path.
    /// </summary>
    public string? LocalPath { get; set; }
    /// <summary>
    /// Remote path on the FTP server.
    /// </summary>
    public string? RemotePath { get; set; }
    /// <summary>
    /// A list of file name patterns that should be skipped for upload.
    /// https://git-scm.com/docs/gitignore
    /// </summary>
    public List<string>? IgnoredLocalFiles { get; set; }
    /// <summary>
    /// A list of file name patterns that should be skipped for deletion.
    /// https://git-scm.com/docs/gitignore
    /// </summary>
    public List<string>? IgnoredRemoteFiles { get; set; }
}
