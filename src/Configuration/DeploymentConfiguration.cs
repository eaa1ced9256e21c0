/*
 * Maps profile names to deployment profiles; the map itself may be null.
 */
using System.Collections.Generic;

namespace DotnetFtpDeploy.Configuration;

internal class DeploymentConfiguration
{
    public Dictionary<string, DeploymentProfile>? Profiles { get; set; }
}
