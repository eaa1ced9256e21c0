/*
 * Mirrors a local directory tree onto a directory of an FTP server, using a JSON configuration
 * file of named profiles that hold host, credentials, local and remote paths and ignore patterns.
 * ExecuteInternal fixes the order of work: parse arguments, load the configuration and pick a
 * profile, scan the local tree, connect, scan the remote tree, compute delta lists, settle
 * remote-only entries, optionally save the profile, then upload and delete. The scans fill shared
 * FileEntry lists whose names are relative, '/'-separated and end in '/' for directories, and
 * every later step compares and acts on those names. Remote scanning, uploads and deletions run as
 * throttled Task.Run work on one shared connection, with progress counters guarded by a lock on
 * the console helper.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using DotnetFtpDeploy.Configuration;
using DotnetFtpDeploy.Exceptions;
using DotnetFtpDeploy.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace DotnetFtpDeploy
{
    /// <summary>
    /// Run state lives in instance fields that ExecuteInternal's steps fill in order and later
    /// steps read.
    /// </summary>
    internal class FtpDeploy
    {
        /// <summary>
        /// Shared by LoadConfiguration and SaveProfile, so names are read and written in camelCase,
        /// and a saved file leaves out null and default-valued properties even if the original file
        /// spelled them out.
        /// </summary>
        private static readonly JsonSerializerSettings _jsonSettings = new()
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            Culture = CultureInfo.InvariantCulture,
            DefaultValueHandling = DefaultValueHandling.Ignore,
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
        };
        /// <summary>
        /// Compiled regex per ignore pattern, keyed by the raw glob text and built lazily by
        /// IsIgnoredFile; being static, the cache is shared by all instances.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Regex> _ignoredFileRegex = new();
        private readonly ConsoleHelper _console = new();
        /// <summary>
        /// Upper bound on the tasks one throttling loop keeps running; set by -P/--parallel and
        /// used by ScanForRemoteFiles, UploadFiles and DeleteFiles.
        /// </summary>
        private int _parallelism = 1;
        private CommandLineParams _cmdParams;
        /// <summary>
        /// Null means remote-only entries are asked about interactively; Keep or Delete answers
        /// every prompt automatically.
        /// </summary>
        private NonInteractiveHandling? _nonInteractiveHandling;
        private string? _configFileName;
        private string? _profileName;
        /// <summary>
        /// Set when the user picks "keep always", which adds to the profile's ignore list;
        /// ExecuteInternal then rewrites the configuration file.
        /// </summary>
        private bool _profileChanged;
        private DeploymentConfiguration _configuration;
        private DeploymentProfile _activeProfile;
        /// <summary>
        /// Entries found by the scans; directory entries carry only a name ending in '/'.
        /// </summary>
        private readonly List<FileEntry> _localFiles = [];
        private readonly List<FileEntry> _remoteFiles = [];
        /// <summary>
        /// Results of PrepareDeltaLists, which replaces these lists with new ones.
        /// </summary>
        private List<FileEntry> _localOnlyFiles = [];
        private List<FileEntry> _remoteOnlyFiles = [];
        private List<FileEntry> _localModifiedFiles = [];
        private List<FileEntry> _filesToUpload = [];
        /// <summary>
        /// Remote entries chosen for deletion by HandleRemoteOnlyFiles; the field is readonly but
        /// the list is appended to.
        /// </summary>
        private readonly List<FileEntry> _filesToDelete = [];
        /// <summary>
        /// Byte counters for the progress display; _uploadCurrentSize is changed by upload tasks
        /// and read by ShowUploadProgress under a lock on _console.
        /// </summary>
        private long _uploadTotalSize;
        private long _uploadCurrentSize;
        private DateTime _uploadStartTime;

        /// <summary>
        /// Turns failures into exit code 1: FtpDeployException messages are printed as they are,
        /// while any other exception is printed in full only when -v has been parsed, otherwise as
        /// a generic message.
        /// </summary>
        public int Execute(string[] args)
        {
            try
            {
                return ExecuteInternal(args);
            }
            catch (FtpDeployException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
            catch (Exception ex)
            {
                // If the exception came from ParseArgs before -v was reached, the flag is still
                // unset and the short message is used.
                if (_cmdParams.HasFlag(CommandLineParams.Verbose))
                {
                    Console.Error.WriteLine($"Unexpected error: {ex}");
                    Console.Error.WriteLine(ex.StackTrace);
                }
                else
                {
                    Console.Error.WriteLine("An unexpected error occurred.");
                }
                return 1;
            }
        }

        /// <summary>
        /// Returns 0 on success, after help, or when nothing differs, and 2 when the user cancels
        /// at a remote-only prompt. LoadProfile needs the parsed configuration, ScanForLocalFiles
        /// resolves the local path against the configuration file's location, and the local scan
        /// runs before the connection is created, so local errors surface before any network step.
        /// </summary>
        public virtual int ExecuteInternal(string[] args)
        {
            var startTime = DateTime.UtcNow;

            ParseArgs(args);

            if (_cmdParams.HasFlag(CommandLineParams.Help))
            {
                PrintHelp();
                return 0;
            }

            LoadConfiguration();
            LoadProfile();
            ScanForLocalFiles();

            if (!_cmdParams.HasFlag(CommandLineParams.Quiet))
            {
                _console.WriteLine($"Deploying to {_activeProfile.UserName}@{_activeProfile.HostName}:{_activeProfile.RemotePath}");
            }

            // The connection is disposed when this block ends, including on the early returns for
            // cancel and up-to-date.
            using (var client = InitializeConnection())
            {
                Connect(client);
                // Must come before scanning, because ScanForRemoteFiles builds paths from
                // client.WorkingDirectory and all later remote names are relative to it.
                ChangeRemoteDirectory(client);
                ScanForRemoteFiles(client);
                PrepareDeltaLists();
                // Cancelling returns before SaveProfile, so "keep always" answers given earlier in
                // the same run are not written to the file.
                if (!HandleRemoteOnlyFiles())
                {
                    return 2;
                }

                // The profile is saved before any transfer, so new ignore entries persist even if
                // an upload later fails; a failed save only warns.
                if (_profileChanged)
                {
                    if (!SaveProfile())
                    {
                        Console.Error.WriteLine("Warning: Failed to save profile changes.");
                    }
                }

                if (_filesToUpload.Count == 0 && _filesToDelete.Count == 0)
                {
                    if (!_cmdParams.HasFlag(CommandLineParams.Quiet))
                    {
                        _console.WriteLine("Remote files are up-to-date.");
                    }
                    return 0;
                }

                // Uploads finish completely before any deletion starts.
                UploadFiles(client);
                DeleteFiles(client);
            }

            if (!_cmdParams.HasFlag(CommandLineParams.Quiet))
            {
                _console.WriteLine($"Finished in {(DateTime.UtcNow - startTime).TotalSeconds:N2} seconds.");
            }
            return 0;
        }

        /// <summary>
        /// Scans tokens left to right. An option that takes a value stores a setter in readValue,
        /// and the next token is consumed as that value verbatim, even if it starts with '-'. "--"
        /// ends option parsing, after which tokens are positional, and at most one positional token
        /// is accepted, as the profile name. Example: "-c deploy.json -P 4 prod" sets the config
        /// file, parallelism 4 and profile "prod".
        /// </summary>
        private void ParseArgs(string[] args)
        {
            bool processOptions = true;
            Action<string>? readValue = null;

            foreach (var arg in args)
            {
                if (readValue != null)
                {
                    readValue(arg);
                    readValue = null;
                    continue;
                }

                // This check runs even after option parsing has stopped, so a second "--" is
                // skipped instead of becoming the profile name.
                if (arg == "--")
                {
                    processOptions = false;
                    continue;
                }

                // A lone "-" falls into the short-option branch with an empty option name and is
                // rejected as unknown.
                if (processOptions && arg.StartsWith("--"))
                {
                    var option = arg[2..];
                    switch (option)
                    {
                    case "help":
                        _cmdParams |= CommandLineParams.Help;
                        break;
                    case "config":
                        readValue = str => _configFileName = str;
                        break;
                    case "no-progress":
                        _cmdParams |= CommandLineParams.HideProgress;
                        break;
                    case "quiet":
                        _cmdParams |= CommandLineParams.Quiet;
                        break;
                    case "parallel":
                        // int.Parse runs when the value token is read; a non-numeric value throws
                        // FormatException, which Execute reports as an unexpected error rather
                        // than a plain message.
                        readValue = str => _parallelism = int.Parse(str);
                        break;
                    case "verbose":
                        _cmdParams |= CommandLineParams.Verbose;
                        break;
                    case "keep":
                        // The null check also rejects repeating the same option, e.g. "--keep
                        // --keep".
                        if (_nonInteractiveHandling != null)
                        {
                            throw new FtpDeployException("Conflicting options: -K/--keep and -D/--delete cannot be used together.");
                        }
                        _nonInteractiveHandling = NonInteractiveHandling.Keep;
                        break;
                    case "delete":
                        if (_nonInteractiveHandling != null)
                        {
                            throw new FtpDeployException("Conflicting options: -K/--keep and -D/--delete cannot be used together.");
                        }
                        _nonInteractiveHandling = NonInteractiveHandling.Delete;
                        break;
                    default:
                        throw new FtpDeployException("Unknown option: " + arg);
                    }
                    continue;
                }
                else if (processOptions && arg.StartsWith("-"))
                {
                    var option = arg[1..];
                    switch (option)
                    {
                    case "h":
                    case "?":
                        _cmdParams |= CommandLineParams.Help;
                        break;
                    case "c":
                        readValue = str => _configFileName = str;
                        break;
                    case "np":
                        _cmdParams |= CommandLineParams.HideProgress;
                        break;
                    case "q":
                        _cmdParams |= CommandLineParams.Quiet;
                        break;
                    case "P":
                        readValue = str => _parallelism = int.Parse(str);
                        break;
                    case "v":
                        _cmdParams |= CommandLineParams.Verbose;
                        break;
                    case "K":
                        if (_nonInteractiveHandling != null)
                        {
                            throw new FtpDeployException("Conflicting options: -K/--keep and -D/--delete cannot be used together.");
                        }
                        _nonInteractiveHandling = NonInteractiveHandling.Keep;
                        break;
                    case "D":
                        if (_nonInteractiveHandling != null)
                        {
                            throw new FtpDeployException("Conflicting options: -K/--keep and -D/--delete cannot be used together.");
                        }
                        _nonInteractiveHandling = NonInteractiveHandling.Delete;
                        break;
                    default:
                        throw new FtpDeployException("Unknown option: " + arg);
                    }
                    continue;
                }

                // A blank or whitespace-only first positional leaves the slot open, so the next
                // positional replaces it instead of counting as too many.
                if (string.IsNullOrWhiteSpace(_profileName))
                {
                    _profileName = arg;
                    continue;
                }

                throw new FtpDeployException("Too many arguments: " + arg);
            }

            if (readValue != null)
            {
                throw new FtpDeployException("Missing value after last option.");
            }

            // Verbose wins over quiet regardless of the order in which the two options appear.
            if (_cmdParams.HasFlag(CommandLineParams.Verbose))
            {
                _cmdParams &= ~CommandLineParams.Quiet;
            }
        }

        private void PrintHelp()
        {
            _console.WriteLine("Usage: dotnet ftp-deploy [options] [profile]");
            _console.WriteLine("");
            _console.WriteLine("Options:");
            _console.WriteLine("  -h, --help          Show this help message and exit.");
            _console.WriteLine("  -c, --config <file> Specify the configuration file to use.");
            _console.WriteLine("  -np, --no-progress  Disable progress output.");
            _console.WriteLine("  -q, --quiet         Suppress all output except errors.");
            _console.WriteLine("  -P, --parallel <n>  Set the number of parallel connections for file transfers (default: 1).");
            _console.WriteLine("  -v, --verbose       Enable verbose output (overrides quiet mode).");
            _console.WriteLine("  -K, --keep          Keep unknown remote files (non-interactive mode).");
            _console.WriteLine("  -D, --delete        Delete unknown remote files (non-interactive mode).");
        }

        /// <summary>
        /// Resolves the configuration path into _configFileName, which later anchors relative local
        /// paths and is the target of SaveProfile. An explicit path has environment variables
        /// expanded and must exist; otherwise ftpDeploy.json in the current directory is tried,
        /// then Properties/ftpDeploy.json, both relative to the current directory. Read and parse
        /// failures are wrapped with the file name.
        /// </summary>
        private void LoadConfiguration()
        {
            if (!string.IsNullOrWhiteSpace(_configFileName))
            {
                _configFileName = Environment.ExpandEnvironmentVariables(_configFileName);
                if (!File.Exists(_configFileName))
                {
                    throw new FtpDeployException("Configuration file not found: " + _configFileName);
                }
            }
            else
            {
                var path = "ftpDeploy.json";
                if (File.Exists(path))
                {
                    _configFileName = path;
                }
                else
                {
                    path = Path.Combine("Properties", "ftpDeploy.json");
                    if (File.Exists(path))
                    {
                        _configFileName = path;
                    }
                    else
                    {
                        throw new FtpDeployException("No configuration file found.");
                    }
                }
            }

            if (_cmdParams.HasFlag(CommandLineParams.Verbose))
            {
                _console.WriteLine("- Using configuration file: " + _configFileName);
            }

            string json;
            try
            {
                json = File.ReadAllText(_configFileName);
            }
            catch (Exception ex)
            {
                throw new FtpDeployException("Failed to load configuration file: " + _configFileName + ". Error: " + ex.Message, ex);
            }

            try
            {
                _configuration = JsonConvert.DeserializeObject<DeploymentConfiguration>(json, _jsonSettings)!;
            }
            catch (Exception ex)
            {
                throw new FtpDeployException("Failed to parse configuration file: " + _configFileName + ". Error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Picks the profile name in this order: the positional argument, the single profile
        /// flagged IsDefault, or the only profile when there is exactly one. With no default,
        /// SingleOrDefault yields a default pair whose Key is null, so the next check runs; two or
        /// more profiles flagged default make SingleOrDefault throw InvalidOperationException,
        /// which Execute reports as an unexpected error.
        /// </summary>
        private void LoadProfile()
        {
            if (string.IsNullOrWhiteSpace(_profileName))
            {
                _profileName = _configuration.Profiles.SingleOrDefault(p => p.Value.IsDefault).Key;
            }

            if (string.IsNullOrWhiteSpace(_profileName) && _configuration.Profiles.Count == 1)
            {
                _profileName = _configuration.Profiles.Keys.First();
            }

            if (string.IsNullOrWhiteSpace(_profileName))
            {
                throw new FtpDeployException("No profile specified and no default profile found in configuration.");
            }

            // The found profile object is the one held inside _configuration, so edits to it, such
            // as new ignore entries, are what SaveProfile writes back.
            if (!_configuration.Profiles.TryGetValue(_profileName, out _activeProfile!))
            {
                throw new FtpDeployException("Profile '" + _profileName + "' not found in configuration.");
            }
        }

        /// <summary>
        /// Writes the whole configuration, not just the active profile, back to _configFileName.
        /// Serialization happens first so a failure there leaves the file untouched; the old file
        /// is then copied to "&lt;name&gt;.bak", overwritten, and the backup removed, so a failed
        /// write leaves the backup behind. Each failure is printed and returns false unless
        /// throwOnError asks for an exception; failing to remove the backup only prints and still
        /// returns true.
        /// </summary>
        private bool SaveProfile(bool throwOnError = false)
        {
            if (_cmdParams.HasFlag(CommandLineParams.Verbose))
            {
                _console.WriteLine("- Saving configuration file: " + _configFileName);
            }

            string json;
            try
            {
                json = JsonConvert.SerializeObject(_configuration, _jsonSettings);
            }
            catch (Exception ex)
            {
                var errorMessage = "Failed to serialize configuration file: " + _configFileName + ". Error: " + ex.Message;
                if (throwOnError)
                {
                    throw new FtpDeployException(errorMessage, ex);
                }

                Console.Error.WriteLine(errorMessage);
                return false;
            }

            try
            {
                // The copy overwrites any backup left by an earlier run.
                File.Copy(_configFileName!, _configFileName + ".bak", true);
            }
            catch (Exception ex)
            {
                var errorMessage = "Failed to create backup of configuration file: " + _configFileName + ". Error: " + ex.Message;
                if (throwOnError)
                {
                    throw new FtpDeployException(errorMessage, ex);
                }

                Console.Error.WriteLine(errorMessage);
                return false;
            }

            try
            {
                File.WriteAllText(_configFileName!, json);
            }
            catch (Exception ex)
            {
                var errorMessage = "Failed to save configuration file: " + _configFileName + ". Error: " + ex.Message;
                if (throwOnError)
                {
                    throw new FtpDeployException(errorMessage, ex);
                }

                Console.Error.WriteLine(errorMessage);
                return false;
            }

            try
            {
                File.Delete(_configFileName + ".bak");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Failed to delete backup of configuration file: " + _configFileName + ". Error: " + ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Builds but does not open the connection; a port of zero or less falls back to 21, and
        /// SSL is on unless the profile sets Insecure.
        /// </summary>
        private FtpConnection InitializeConnection()
        {
            var port = _activeProfile.Port > 0 ? _activeProfile.Port : 21;
            return new FtpConnection(
                hostName: _activeProfile.HostName!,
                port: port,
                userName: _activeProfile.UserName!,
                password: _activeProfile.Password!,
                enableSsl: !_activeProfile.Insecure,
                ignoreCertificateErrors: _activeProfile.IgnoreCertificateErrors);
        }

        /// <summary>
        /// Tries up to 10 times with a one-second pause after each failure. The post-decrement
        /// drives the final check: after ten failures the loop test sees 0, fails, and leaves
        /// retryCount at -1, which throws; a success on the tenth try breaks with retryCount at 0
        /// and does not throw.
        /// </summary>
        private void Connect(FtpConnection client)
        {
            int retryCount = 10;
            while (retryCount-- > 0)
            {
                try
                {
                    client.Connect();
                    if (_cmdParams.HasFlag(CommandLineParams.Verbose))
                    {
                        _console.WriteLine("- " + client.GetType().Name + " connected to " + _activeProfile.HostName);
                    }
                    break;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"Failed to connect to {_activeProfile.HostName}: {ex.Message}");
                    Thread.Sleep(1000); // Wait before retrying
                }
            }
            if (retryCount < 0)
            {
                throw new FtpDeployException("Failed to connect to " + _activeProfile.HostName + " after multiple attempts, giving up.");
            }
        }

        private void ChangeRemoteDirectory(FtpConnection client)
        {
            try
            {
                client.ChangeDirectory(_activeProfile.RemotePath!);
            }
            catch (Exception ex)
            {
                throw new FtpDeployException("Failed to change remote directory to " + _activeProfile.RemotePath + ": " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Walks the local tree depth-first, adding each directory before its contents. Names are
        /// relative to the profile's LocalPath with '/' separators and no leading slash, e.g.
        /// relativePath "css" and file site.css give "css/site.css". Directories are tested against
        /// the ignore list with a trailing '/', and an ignored directory is not descended into, so
        /// its whole subtree is dropped. Files record size and UTC last write time for the later
        /// comparison.
        /// </summary>
        private void ScanForLocalFiles(string relativePath = "")
        {
            if (_cmdParams.HasFlag(CommandLineParams.Verbose))
            {
                _console.WriteLine($"- {Environment.CurrentManagedThreadId,2}> Scanning for local files in {relativePath}");
            }
            try
            {
                // The local root is re-resolved from LocalPath at each recursion level.
                var absolutePath = Path.Combine(GetAbsolutePath(_activeProfile.LocalPath!), relativePath);
                foreach (var dir in Directory.GetDirectories(absolutePath))
                {
                    var relPath = (relativePath + "/" + Path.GetFileName(dir)).TrimStart('/');
                    if (IsIgnoredLocalFile(relPath + "/")) continue;
                    _localFiles.Add(new FileEntry { Name = relPath + "/" });
                    ScanForLocalFiles(relPath);
                }

                foreach (var file in Directory.GetFiles(absolutePath))
                {
                    var relPath = (relativePath + "/" + Path.GetFileName(file)).TrimStart('/');
                    if (IsIgnoredLocalFile(relPath)) continue;
                    var info = new FileInfo(file);
                    _localFiles.Add(new FileEntry { Name = relPath, Size = info.Length, LastWriteTimeUtc = info.LastWriteTimeUtc });
                }
            }
            catch (Exception ex) when (ex is not FtpDeployException)
            {
                // Recursive calls already wrap their errors, and the filter lets those pass
                // through without a second wrapping.
                throw new FtpDeployException("Failed to scan for local files in " + _activeProfile.LocalPath + ": " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Normalises both slash kinds to the platform separator and expands environment variables;
        /// a relative path is taken from the configuration file's directory, not the current
        /// directory. Example: config Properties/ftpDeploy.json with LocalPath "../bin/publish"
        /// resolves to bin/publish under the current directory.
        /// </summary>
        private string GetAbsolutePath(string path)
        {
            path = path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            path = Environment.ExpandEnvironmentVariables(path);
            if (!Path.IsPathRooted(path))
            {
                path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_configFileName!))!, path);
            }

            return Path.GetFullPath(path);
        }

        private bool IsIgnoredLocalFile(string fileName)
        {
            return IsIgnoredFile(fileName, _activeProfile.IgnoredLocalFiles!);
        }

        /// <summary>
        /// Lists one remote directory under the working directory, records its entries, and scans
        /// each subdirectory in its own Task.Run task. The _parallelism cap applies per directory,
        /// since each recursive call keeps its own task list, so nested levels together can run
        /// more tasks than the cap. All tasks use the same client, additions to _remoteFiles are
        /// locked, and their order depends on timing until PrepareDeltaLists sorts them. Remote
        /// ignore patterns are not applied here, so ignored directories are still walked.
        /// </summary>
        private void ScanForRemoteFiles(FtpConnection client, string relativePath = "")
        {
            if (_cmdParams.HasFlag(CommandLineParams.Verbose))
            {
                _console.WriteLine($"- {Environment.CurrentManagedThreadId,2}> Scanning for remote files in {relativePath}");
            }
            try
            {
                var tasks = new List<Task>();
                var remotePath = client.WorkingDirectory + "/" + relativePath;
                // The listing is fully materialised with ToList before any child task starts using
                // the shared client.
                foreach (var item in client.ListDirectory(remotePath).ToList())
                {
                    if (item.Name == "." || item.Name == "..") continue;
                    var relPath = (relativePath + "/" + item.Name).TrimStart('/');
                    if (item.IsDirectory)
                    {
                        lock (_remoteFiles)
                        {
                            _remoteFiles.Add(new FileEntry { Name = relPath + "/" });
                        }

                        // At the cap, wait for any task to finish and drop it from the list before
                        // starting another.
                        while (tasks.Count >= _parallelism)
                        {
                            tasks.Remove(Task.WhenAny(tasks).GetAwaiter().GetResult());
                        }
                        tasks.Add(Task.Run(() => ScanForRemoteFiles(client, relPath)));
                    }
                    else
                    {
                        lock (_remoteFiles)
                        {
                            _remoteFiles.Add(new FileEntry { Name = relPath, Size = item.Length, LastWriteTimeUtc = item.LastWriteTimeUtc });
                        }
                    }
                }

                // Waits for the remaining child scans of this level, rethrowing a fault from any
                // of them.
                Task.WhenAll([.. tasks]).GetAwaiter().GetResult();
            }
            catch (Exception ex) when (ex is not FtpDeployException)
            {
                throw new FtpDeployException("Failed to scan for remote files in " + _activeProfile.RemotePath + ": " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Walks the remote-only entries that no ignore pattern matches, in the sorted order from
        /// PrepareDeltaLists, where a directory name such as "img/" comes before the names it
        /// prefixes. Once a directory is marked for deletion its descendants follow without
        /// prompting, while keeping a directory does not cover its contents, which are asked about
        /// one by one. An ignore pattern matching only "logs/" does not match "logs/a.txt", since
        /// patterns are anchored to the whole name.
        /// </summary>
        private bool HandleRemoteOnlyFiles()
        {
            foreach (var file in _remoteOnlyFiles.Where(f => !IsIgnoredRemoteFile(f.Name)))
            {
                if (_filesToDelete.Any(f => f.Name.EndsWith("/") && file.Name.StartsWith(f.Name)))
                {
                    // Entries inside directories already marked for deletion are deleted without asking
                    _filesToDelete.Add(file);
                    continue;
                }

                // -1 marks a plain file. For a directory the count covers remote-only descendants
                // at every depth, ignored ones included; e.g. "img/" with "img/a.png", "img/sub/"
                // and "img/sub/b.png" gives 3.
                var subdirFilesCount = -1;
                if (file.Name.EndsWith("/"))
                {
                    subdirFilesCount = _remoteOnlyFiles.Count(f => f.Name.Length > file.Name.Length && f.Name.StartsWith(file.Name));
                }

                // On cancel, entries already marked for deletion and profile edits stay in memory,
                // but ExecuteInternal stops with exit code 2.
                if (!HandleRemoteOnlyFile(file, subdirFilesCount))
                {
                    return false;
                }
            }

            // Verbose mode also lists the remote-only entries skipped by ignore patterns.
            if (_cmdParams.HasFlag(CommandLineParams.Verbose))
            {
                var ignoredFiles = _remoteOnlyFiles.Where(f => IsIgnoredRemoteFile(f.Name)).ToList();
                if (ignoredFiles.Any())
                {
                    _console.WriteLine($"- {ignoredFiles.Count} remote-only files are ignored:");
                    foreach (var file in ignoredFiles)
                    {
                        if (file.Name.EndsWith("/"))
                        {
                            _console.WriteLine("  - " + file.Name);
                            continue;
                        }

                        _console.WriteLine($"  - {file.Name} ({FormatSize(file.Size)})");
                    }
                }
                _console.WriteLine($"- {_filesToDelete.Count} files to delete");
            }

            return true;
        }

        /// <summary>
        /// Announces one remote-only entry and records the decision: added to _filesToDelete for
        /// delete, nothing for keep once, or its exact name appended to the profile's
        /// IgnoredRemoteFiles for keep always. Returns false only for cancel.
        /// </summary>
        private bool HandleRemoteOnlyFile(FileEntry file, int subdirFilesCount)
        {
            if (subdirFilesCount < 0)
            {
                _console.WriteLine("File only exists on remote: " + file.Name);
            }
            else
            {
                _console.WriteLine($"Directory with {subdirFilesCount} entries only exists on remote: {file.Name}");
            }

            // With -K or -D the prompt and the implied answer are still printed, so the output
            // reads like an answered prompt, and no key is read.
            if (_nonInteractiveHandling != null)
            {
                switch (_nonInteractiveHandling)
                {
                case NonInteractiveHandling.Keep:
                    Console.Write("(D)elete, (k)eep once, keep (a)lways, (c)ancel?");
                    Console.WriteLine(" k");
                    return true;
                case NonInteractiveHandling.Delete:
                    Console.Write("(D)elete, (k)eep once, keep (a)lways, (c)ancel?");
                    Console.WriteLine(" d");
                    _filesToDelete.Add(file);
                    return true;
                }
            }

            while (true)
            {
                Console.Write("(D)elete, (k)eep once, keep (a)lways, (c)ancel?");
                // ReadKey with intercept true does not echo the key; matching by ConsoleKey makes
                // upper and lower case work alike. Enter is not taken as the capitalised default:
                // any unlisted key prints a newline and repeats the prompt.
                var key = Console.ReadKey(true);
                switch (key.Key)
                {
                case ConsoleKey.D:
                    Console.WriteLine(" d");
                    _filesToDelete.Add(file);
                    break;
                case ConsoleKey.K:
                    Console.WriteLine(" k");
                    break;
                case ConsoleKey.A:
                    Console.WriteLine(" a");
                    _activeProfile.IgnoredRemoteFiles ??= [];
                    // The name is stored as is and later read as a glob, so '*' or '?' in it would
                    // act as wildcards; a directory name keeps its trailing '/' and matches only
                    // that directory entry.
                    _activeProfile.IgnoredRemoteFiles.Add(file.Name);
                    _profileChanged = true;
                    break;
                case ConsoleKey.Escape:
                case ConsoleKey.C:
                    Console.WriteLine(" c");
                    return false;
                default:
                    Console.WriteLine();
                    continue;
                }
                break;
            }

            return true;
        }

        /// <summary>
        /// Uploads the local-only and modified entries. Parent directories are created one by one
        /// on the calling thread before a file's task starts, so each upload finds its remote
        /// directory in place, while transfers run in up to _parallelism concurrent tasks on the
        /// shared client. A progress task runs alongside and is cancelled and awaited in finally,
        /// so its line is cleared even when an upload fails.
        /// </summary>
        private void UploadFiles(FtpConnection client)
        {
            if (!_filesToUpload.Any())
            {
                return;
            }

            // Directory entries are summed too, with whatever Size they carry, which the scans
            // never set.
            _uploadTotalSize = _filesToUpload.Sum(f => f.Size);

            if (!_cmdParams.HasFlag(CommandLineParams.Quiet))
            {
                _console.WriteLine($"Uploading {_filesToUpload.Count} files ({FormatSize(_uploadTotalSize)}) to {_activeProfile.RemotePath}");
            }

            var createdDirectories = new HashSet<string>();
            var localPath = GetAbsolutePath(_activeProfile.LocalPath!);
            _uploadStartTime = DateTime.UtcNow;
            _uploadCurrentSize = 0;
            using var progressCts = new CancellationTokenSource();
            using var progressTask = Task.Run(() => ShowUploadProgress(progressCts.Token));
            try
            {
                var tasks = new List<Task>();

                foreach (var file in _filesToUpload)
                {
                    try
                    {
                        // Runs for modified files as well, so parent directories that already
                        // exist remotely are still passed to CreateDirectory once per run.
                        CreatePathDirectories(client, file, createdDirectories);
                        if (file.Name.EndsWith("/"))
                            // Skip directories, they are already created
                            continue;
                        while (tasks.Count >= _parallelism)
                        {
                            tasks.Remove(Task.WhenAny(tasks).GetAwaiter().GetResult());
                        }
                        tasks.Add(Task.Run(() =>
                        {
                            try
                            {
                                UploadFile(client, file, localPath);
                            }
                            catch (Exception ex)
                            {
                                throw new FtpDeployException("Failed to upload file " + file.Name + ": " + ex.Message, ex);
                            }
                        }));
                    }
                    catch (Exception ex) when (ex is not FtpDeployException)
                    {
                        // Errors raised on this thread, such as from CreateDirectory, get the file
                        // name added here.
                        throw new FtpDeployException("Failed to upload file " + file.Name + ": " + ex.Message, ex);
                    }
                }

                Task.WhenAll([.. tasks]).GetAwaiter().GetResult();

            }
            finally
            {
                progressCts.Cancel();
                progressTask.GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Streams one file to the same relative name under the remote working directory and folds
        /// its progress into the shared counter. The callback's offset is treated as bytes sent so
        /// far, so each call removes the previous offset and adds the new one; e.g. offsets 4096
        /// then 8192 first add 4096, then subtract 4096 and add 8192. After the transfer the last
        /// reported offset is replaced by the full file size, so the total ends exact even without
        /// a final callback.
        /// </summary>
        private void UploadFile(FtpConnection client, FileEntry file, string localPath)
        {
            if (_cmdParams.HasFlag(CommandLineParams.Verbose))
            {
                lock (_console)
                {
                    _console.WriteLine($"- {Environment.CurrentManagedThreadId,2}> Uploading file: {file.Name} ({FormatSize(file.Size)})");
                }
            }

            long lastUploadedSize = 0;
            using (var fileStream = File.OpenRead(Path.Combine(localPath, file.Name)))
            {
                client.UploadFile(fileStream, file.Name, file.LastWriteTimeUtc, offset =>
                {
                    lock (_console)
                    {
                        // This is the lock ShowUploadProgress holds while reading, so the
                        // subtract-and-add pair is never observed half done.
                        _uploadCurrentSize -= lastUploadedSize;
                        _uploadCurrentSize += lastUploadedSize = offset;
                    }
                });
            }

            lock (_console)
            {
                _uploadCurrentSize -= lastUploadedSize;
                _uploadCurrentSize += file.Size;
            }
        }

        /// <summary>
        /// Creates each ancestor directory of an entry's name, shortest first, skipping paths
        /// already in createdDirectories. For "a/b/c.txt" the parts are a, b, c.txt and the loop
        /// creates "a" then "a/b"; for the directory entry "a/b/" the trailing empty part makes it
        /// create "a" and "a/b" as well; a top-level file creates nothing.
        /// </summary>
        private void CreatePathDirectories(FtpConnection client, FileEntry file, HashSet<string> createdDirectories)
        {
            // Create directories if they do not exist
            var parts = file.Name.Split('/');
            for (int i = 1; i < parts.Length; i++)
            {
                var currentPath = string.Join("/", parts.Take(i));
                if (!createdDirectories.Contains(currentPath))
                {
                    if (_cmdParams.HasFlag(CommandLineParams.Verbose))
                    {
                        lock (_console)
                        {
                            _console.WriteLine($"- {Environment.CurrentManagedThreadId,2}> Creating remote directory: {currentPath}");
                        }
                    }
                    client.CreateDirectory(currentPath);
                    createdDirectories.Add(currentPath);
                }
            }
        }

        /// <summary>
        /// Deletes the chosen remote entries grouped by path depth, deepest group first, and waits
        /// for a whole group before starting the next, so a directory's files and subdirectories
        /// are gone before the directory itself is removed. Within a group, deletions run in up to
        /// _parallelism tasks on the shared client. Directory names lose their trailing slash
        /// before DeleteDirectory.
        /// </summary>
        private void DeleteFiles(FtpConnection client)
        {
            if (!_filesToDelete.Any())
            {
                return;
            }

            if (!_cmdParams.HasFlag(CommandLineParams.Quiet))
            {
                _console.WriteLine($"Deleting {_filesToDelete.Count} files ({FormatSize(_filesToDelete.Sum(f => f.Size))})");
            }

            foreach (var files in _filesToDelete.GroupBy(f => GetPathDepth(f.Name)).OrderByDescending(g => g.Key))
            {
                var tasks = new List<Task>();
                foreach (var file in files)
                {
                    try
                    {
                        // Logged on the scheduling thread, so the thread id shown is that of this
                        // loop, not of the task doing the deletion.
                        if (_cmdParams.HasFlag(CommandLineParams.Verbose))
                        {
                            if (file.Name.EndsWith("/"))
                            {
                                _console.WriteLine($"- {Environment.CurrentManagedThreadId,2}> Deleting directory: {file.Name}");
                            }
                            else
                            {
                                _console.WriteLine($"- {Environment.CurrentManagedThreadId,2}> Deleting file: {file.Name} ({FormatSize(file.Size)})");
                            }
                        }
                        while (tasks.Count >= _parallelism)
                        {
                            tasks.Remove(Task.WhenAny(tasks).GetAwaiter().GetResult());
                        }
                        tasks.Add(Task.Run(() =>
                        {
                            try
                            {
                                if (file.Name.EndsWith("/"))
                                {
                                    client.DeleteDirectory(file.Name.TrimEnd('/'));
                                }
                                else
                                {
                                    client.DeleteFile(file.Name);
                                }
                            }
                            catch (Exception ex)
                            {
                                throw new FtpDeployException("Failed to delete file " + file.Name + ": " + ex.Message, ex);
                            }
                        }));
                    }
                    catch (Exception ex) when (ex is not FtpDeployException)
                    {
                        throw new FtpDeployException("Failed to delete file " + file.Name + ": " + ex.Message, ex);
                    }
                }
                Task.WhenAll([.. tasks]).GetAwaiter().GetResult();
            }
        }

        private bool IsIgnoredRemoteFile(string fileName)
        {
            return IsIgnoredFile(fileName, _activeProfile.IgnoredRemoteFiles!);
        }

        /// <summary>
        /// Counts '/' separators, not counting a trailing one: "x.txt" and "a/" are 0, "a/b/" is 1,
        /// "a/b/c.txt" is 2.
        /// </summary>
        private int GetPathDepth(string path)
        {
            var depth = path.Count(c => c == '/');
            if (path.EndsWith("/"))
            {
                depth--;
            }

            return depth;
        }

        /// <summary>
        /// Prints a progress line about once a second until cancelled, or does nothing in quiet or
        /// no-progress mode. Nothing appears until more than a fiftieth of the total has been sent;
        /// e.g. with 10,485,760 bytes the threshold is 209,715 bytes. The counters are read under
        /// the same lock the upload tasks use.
        /// </summary>
        private async Task ShowUploadProgress(CancellationToken cancellationToken)
        {
            if (_cmdParams.HasFlag(CommandLineParams.Quiet)
                || _cmdParams.HasFlag(CommandLineParams.HideProgress))
            {
                return;
            }

            while (!cancellationToken.IsCancellationRequested)
            {
                lock (_console)
                {
                    if (_uploadCurrentSize > 0 && _uploadTotalSize > 0
                        && _uploadCurrentSize > (_uploadTotalSize / 50))
                    {
                        var percent = _uploadCurrentSize * 100.0 / _uploadTotalSize;
                        var elapsed = DateTime.UtcNow - _uploadStartTime;
                        var time = elapsed.ToString(@"hh\:mm\:ss");

                        _console.WriteProgress(
                            $"{time} - {FormatSize(_uploadCurrentSize)}/{FormatSize(_uploadTotalSize)} - {percent:N0}%"
                        );
                    }
                }

                // ContinueWith swallows the cancellation of Task.Delay, so cancelling just ends
                // the current wait and the loop exits on its next check instead of throwing.
                await Task.Delay(1000, cancellationToken).ContinueWith(t => { });
            }
            _console.ClearCurrentLine();
        }

        private bool IsIgnoredFile(string fileName, List<string> ignoreList)
        {
            if (ignoreList is null || ignoreList.Count == 0)
            {
                return false;
            }

            foreach (var pattern in ignoreList)
            {
                if (!_ignoredFileRegex.TryGetValue(pattern, out var regex))
                {
                    // Converting glob-like pattern to a regex
                    var regexPattern = Regex.Escape(pattern)
                        .Replace(@"\*\*", ".*")       // Double asterisks match anything, including separators
                        .Replace(@"\*", @"[^/\\]*")   // Single asterisk matches anything except separators
                        .Replace(@"\?", ".");         // Question mark matches any single character
                    regex = new Regex("^" + regexPattern + "$", RegexOptions.Compiled);
                    // Concurrent first uses of the same pattern each build an equal regex, and
                    // whichever is stored last is kept.
                    _ignoredFileRegex.AddOrUpdate(pattern, regex, (key, oldValue) => regex);
                }

                if (regex.IsMatch(fileName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sorts both lists by name and splits them by exact, case-sensitive name equality into
        /// local-only, remote-only, and entries on both sides whose size differs or whose
        /// timestamps are more than 2 seconds apart. For example, local 12:00:03 against remote
        /// 12:00:00 is 3 seconds apart and gets uploaded, while 12:00:02 does not. Directory
        /// entries on both sides carry no scanned size or time, so they never count as modified. A
        /// name differing only in case, such as Index.html against index.html, shows up as both
        /// local-only and remote-only.
        /// </summary>
        private void PrepareDeltaLists()
        {
            _localFiles.Sort((a, b) => a.Name.CompareTo(b.Name));
            _remoteFiles.Sort((a, b) => a.Name.CompareTo(b.Name));

            _localOnlyFiles = _localFiles.Where(lf => !_remoteFiles.Any(rf => rf.Name == lf.Name)).ToList();
            _remoteOnlyFiles = _remoteFiles.Where(rf => !_localFiles.Any(lf => lf.Name == rf.Name)).ToList();

            _localModifiedFiles = _localFiles.Where(lf => !_localOnlyFiles.Contains(lf) && (
                lf.Size != _remoteFiles.FirstOrDefault(rf => rf.Name == lf.Name)?.Size
                || Math.Abs((lf.LastWriteTimeUtc - (_remoteFiles.FirstOrDefault(rf => rf.Name == lf.Name)?.LastWriteTimeUtc ?? DateTime.MinValue)).TotalSeconds) > 2)
            ).ToList();

            // Upload order is the local-only entries, then the modified ones, each in sorted name
            // order.
            _filesToUpload = [.. _localOnlyFiles, .. _localModifiedFiles];

            if (_cmdParams.HasFlag(CommandLineParams.Verbose))
            {
                _console.WriteLine($"- {_localOnlyFiles.Count} local-only, {_remoteOnlyFiles.Count} remote-only, {_localModifiedFiles.Count} locally modified files");
                _console.WriteLine($"- {_filesToUpload.Count} files to upload");
            }
        }

        /// <summary>
        /// Formats with 1024-based steps and two decimals in the current culture's number format,
        /// e.g. 1536 bytes gives "1.50 KB" under an English culture; sizes of a gigabyte or more
        /// stay in GB.
        /// </summary>
        private string FormatSize(long size)
        {
            if (size < 1024)
            {
                return $"{size} B";
            }
            else if (size < 1024 * 1024)
            {
                return $"{size / 1024.0:N2} KB";
            }
            else if (size < 1024 * 1024 * 1024)
            {
                return $"{size / (1024.0 * 1024):N2} MB";
            }
            else
            {
                return $"{size / (1024.0 * 1024 * 1024):N2} GB";
            }
        }
    }
}
