/*
 * Passes the command-line arguments to FtpDeploy.Execute and returns its result as the process
 * exit code.
 */
using System;

namespace DotnetFtpDeploy
{
    class Program
    {
        static int Main(string[] args)
        {
            return new FtpDeploy().Execute(args);
        }
    }

    /// <summary>
    /// Plain data holder for a file's name, size and UTC last-write time.
    /// </summary>
    class FileEntry
    {
        public string Name { get; set; }
        public long Size { get; set; }
        public DateTime LastWriteTimeUtc { get; set; }
    }
}
