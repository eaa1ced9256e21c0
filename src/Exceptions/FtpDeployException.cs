/*
 * A plain Exception subclass with the usual empty, message, and message-with-inner-exception
 * constructors.
 */
using System;

namespace DotnetFtpDeploy.Exceptions;

public class FtpDeployException : Exception
{
    public FtpDeployException()
    {
    }

    public FtpDeployException(string message)
        : base(message)
    {
    }

    public FtpDeployException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
