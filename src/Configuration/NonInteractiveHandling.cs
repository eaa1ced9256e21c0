/*
 * A keep-or-delete choice; zero, the default value, matches neither member.
 */
namespace DotnetFtpDeploy.Configuration;

internal enum NonInteractiveHandling
{
    Keep = 1,
    Delete = 2,
}
