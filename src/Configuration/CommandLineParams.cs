/*
 * Command-line switches as bit flags, each its own combinable bit.
 */
using System;

namespace DotnetFtpDeploy.Configuration;

[Flags]
internal enum CommandLineParams
{
    Help = 1 << 0,
    Verbose = 1 << 1,
    Quiet = 1 << 2,
    HideProgress = 1 << 3,
}
