/*
 * Exercises the tool's command-line handling end to end: help options, argument errors, finding
 * the configuration and choosing a profile. Each case goes through FtpServers.Run, which runs the
 * tool in a chosen working directory and returns the exit code with both captured console streams.
 * Fresh empty temp folders give runs with no configuration file. Successful runs use profiles from
 * the shared server fixture, so they reach a real FTP server.
 */
using Xunit;

namespace DotnetFtpDeploy.Tests;

[Collection("ftp")]
public class CommandLineTests(FtpServers servers)
{
    [Theory]
    [InlineData("-h")]
    [InlineData("--help")]
    [InlineData("-?")]
    public void HelpPrintsUsageWithoutConfiguration(string option)
    {
        // The folder is new and empty, so an exit code of 0 with usage text shows that help is
        // answered without any configuration.
        var (exitCode, output, _) = FtpServers.Run(Directory.CreateTempSubdirectory().FullName, option);

        Assert.Equal(0, exitCode);
        Assert.StartsWith("Usage: dotnet ftp-deploy [options] [profile]", output);
    }

    [Theory]
    [InlineData("Unknown option: --bogus", "--bogus")]
    [InlineData("Conflicting options: -K/--keep and -D/--delete cannot be used together.", "-K", "-D")]
    [InlineData("Missing value after last option.", "-c")]
    [InlineData("Too many arguments: second", "first", "second")]
    public void ArgumentErrorsAreReported(string message, params string[] args)
    {
        // The arguments after the message become args, so a lone "-c" reaches the missing-value
        // error.
        var (exitCode, _, error) = FtpServers.Run(Directory.CreateTempSubdirectory().FullName, args);

        Assert.Equal(1, exitCode);
        // Trim drops the line break that ends the captured error text.
        Assert.Equal(message, error.Trim());
    }

    [Fact]
    public void ConfigurationIsFoundAndProfileChosen()
    {
        var withDefault = servers.Profile("/default");
        // The default profile is listed second in the file, so the test shows the isDefault flag,
        // not position, picks the profile when none is named.
        withDefault["isDefault"] = true;
        var dir = FtpServers.Project(new { other = servers.Profile("/other"), main = withDefault }, "Properties/ftpDeploy.json");
        // The test expects localPath "www" to resolve next to the configuration file, so the
        // folder goes under Properties.
        Directory.CreateDirectory(Path.Combine(dir, "Properties", "www"));
        var (exitCode, output, _) = FtpServers.Run(dir);
        Assert.Equal(0, exitCode);
        Assert.Contains("Deploying to deployer@127.0.0.1:/default", output);

        dir = FtpServers.Project(new { only = servers.Profile("/only") }, "custom.json");
        Directory.CreateDirectory(Path.Combine(dir, "www"));
        // The variable stays set for the rest of the test process; the -c value expands it, and
        // the run starts outside the project folder.
        Environment.SetEnvironmentVariable("FTP_DEPLOY_TEST_DIR", dir);
        (exitCode, output, _) = FtpServers.Run(Path.GetTempPath(), "-c", "%FTP_DEPLOY_TEST_DIR%/custom.json");
        Assert.Equal(0, exitCode);
        Assert.Contains("Deploying to deployer@127.0.0.1:/only", output);
    }

    [Fact]
    public void MissingProfileOrConfigurationFails()
    {
        var dir = FtpServers.Project(new { only = servers.Profile("/only") });
        var (exitCode, _, error) = FtpServers.Run(dir, "nope");
        Assert.Equal(1, exitCode);
        Assert.Equal("Profile 'nope' not found in configuration.", error.Trim());

        (exitCode, _, error) = FtpServers.Run(Directory.CreateTempSubdirectory().FullName);
        Assert.Equal(1, exitCode);
        Assert.Equal("No configuration file found.", error.Trim());
    }
}
