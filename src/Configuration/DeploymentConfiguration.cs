using System.Collections.Generic;

using Newtonsoft.Json;

namespace DotnetFtpDeploy.Configuration;

internal class DeploymentConfiguration
{
    public Dictionary<string, DeploymentProfile>? Profiles { get; set; }
}
