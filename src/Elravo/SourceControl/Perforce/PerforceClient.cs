/*
 * One connection to a Perforce server, made by running the Perforce command line program with the
 * host, port, user and client it was given and parsing what it prints (tagged output where there
 * is one). The program is "p4" on the PATH, or the one that the P4_EXECUTABLE environment variable
 * names. Every failed command throws a P4ProviderException with the text that p4 printed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Elravo.Utils.Manifests;

namespace Elravo.SourceControl.Perforce
{
    public class PerforceClient
    {
        /// <summary>
        /// A pending changelist on the server.
        /// </summary>
        public class ChangeListDesc
        {
            public int Number;
            public string Description;
        }

        /// <summary>
        /// What the server knows of one file. WorkingcopyFilename is empty when the workspace
        /// neither holds the file nor has it open.
        /// </summary>
        public class P4FileInfo
        {
            public string DepotFilename = string.Empty;
            public string WorkingcopyFilename = string.Empty;
            public int HeadRevision;
            public int WorkspaceRevision;
            public string Action;
            public bool Locked;
            public string Owner;
            public string Client;
            public DateTime FileModificationTime;
        }

        /// <summary>
        /// One submitted changelist.
        /// </summary>
        public class P4ChangeEntry
        {
            public long Change;
            public string User;
            public string Description;
            public DateTime Time;
        }

        /// <summary>
        /// The p4 program that the client runs.
        /// </summary>
        public static string P4Executable
        {
            get { return Environment.GetEnvironmentVariable("P4_EXECUTABLE") ?? "p4"; }
        }

        string mPort;
        string mClientName;
        int mRunningCommands;

        public bool Connected { get; private set; }
        public string Host { get; private set; }
        public string UserName { get; private set; }
        /// <summary>
        /// The depot path of the workspace, ending in '/'.
        /// </summary>
        public string Depot { get; private set; }
        /// <summary>
        /// The workspace root folder, without a trailing separator.
        /// </summary>
        public string WorkspacePath { get; private set; }

        #region Connection

        /// <summary>
        /// Asks the server for its info; throws when it can't be reached.
        /// </summary>
        public void Connect(string aHost, string aPort)
        {
            Host = aHost;
            mPort = string.IsNullOrEmpty(aPort) ? aHost : aHost + ":" + aPort;
            Tagged("info");
            Connected = true;
        }

        public void Disconnect()
        {
            Connected = false;
        }

        /// <summary>
        /// Logs the user in with the password. aClient, when given, is the client that the login
        /// runs under instead of one from the P4 environment. Returns false when the server refuses
        /// the login.
        /// </summary>
        public bool Login(string aUserName, string aPassword, string aClient)
        {
            UserName = aUserName;
            var lResult = Execute(aPassword + "\n", Options(aClient: aClient ?? string.Empty), "login");
            if (lResult.Item1 != 0 && lResult.Item3.Contains("Perforce client error"))
                throw new P4ProviderException(lResult.Item3.Trim());
            return lResult.Item1 == 0;
        }

        /// <summary>
        /// Gets the logged-in super user a ticket for another user.
        /// </summary>
        public void ImpersonateUser(string aUserName)
        {
            Run("login", aUserName);
        }

        public bool HasSuperRights()
        {
            return Tagged("protects", "-m").Any(r => Field(r, "permMax") == "super");
        }

        public bool DepotPathExists()
        {
            return Tagged("files", "-m", "1", Depot + "...").Any(r => r.ContainsKey("depotFile"));
        }

        public bool IsBusy()
        {
            return mRunningCommands > 0;
        }

        #endregion

        #region Workspace

        /// <summary>
        /// Makes the client aClientName map aDepot to aWorkingCopyPath. With aExplicit the client
        /// already exists in the P4 environment and its own root is used.
        /// </summary>
        public void CreateWorkspace(string aDepot, string aClientName, string aWorkingCopyPath, bool aExplicit)
        {
            var lTexts = ApplicationManifest.Instance.TextRepository;
            Depot = aDepot;
            mClientName = aClientName;

            if (aExplicit)
            {
                var lSpec = ParseSpec(Run("client", "-o", aClientName));
                string lRoot = Field(lSpec, "Root");
                if (string.IsNullOrEmpty(lRoot))
                    throw new P4ProviderException(lTexts.LocalizeString(LIds.Elravo.SourceControl.Perforce.UnableToCreateWorkspace.RootPathNotSet, aClientName));
                string lHost = Field(lSpec, "Host");
                if (!string.IsNullOrEmpty(lHost) && !lHost.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    throw new P4ProviderException(lTexts.LocalizeString(LIds.Elravo.SourceControl.Perforce.UnableToCreateWorkspace.WrongWorkspaceHostName, aClientName, lHost));
                WorkspacePath = lRoot.TrimEnd('/', '\\');
                return;
            }

            string lPath = Path.GetFullPath(aWorkingCopyPath).TrimEnd('/', '\\');
            try
            {
                Directory.CreateDirectory(lPath);
            }
            catch (Exception aException)
            {
                throw new P4ProviderException(lTexts.LocalizeString(LIds.Elravo.SourceControl.Perforce.UnableToCreateWorkspace.UnableToCreateFolder, lPath, aException.Message));
            }

            string lForm = string.Format("Client: {0}\nOwner: {1}\nRoot: {2}\nOptions: noallwrite clobber nocompress unlocked nomodtime normdir\nSubmitOptions: submitunchanged\nView:\n\t{3}... //{0}/...\n",
                aClientName, UserName, lPath, aDepot);
            Execute(lForm, Options(), true, "client", "-i");
            WorkspacePath = lPath;
        }

        #endregion

        #region Changelists

        public ChangeListDesc CreateNewChangelist(string aDescription)
        {
            string lForm = string.Format("Change: new\nClient: {0}\nUser: {1}\nStatus: new\nDescription:\n\t{2}\n", mClientName, UserName, aDescription);
            string lOutput = Execute(lForm, Options(), true, "change", "-i").Item2;
            var lMatch = Regex.Match(lOutput, @"Change (\d+) created");
            if (!lMatch.Success)
                throw new P4ProviderException(lOutput.Trim());
            return new ChangeListDesc { Number = int.Parse(lMatch.Groups[1].Value), Description = aDescription };
        }

        /// <summary>
        /// The depot files open in the changelist.
        /// </summary>
        public string[] QueryChangelist(ChangeListDesc aChangeList)
        {
            return Tagged("opened", "-c", aChangeList.Number.ToString()).Select(r => Field(r, "depotFile")).Where(f => f != null).ToArray();
        }

        #endregion

        #region File commands

        public void AddFiles(ChangeListDesc aChangeList, string[] aFiles)
        {
            RunOnFiles(aFiles, "add", "-c", aChangeList.Number.ToString());
        }

        public void EditFiles(ChangeListDesc aChangeList, string[] aFiles)
        {
            RunOnFiles(aFiles, "edit", "-c", aChangeList.Number.ToString());
        }

        /// <summary>
        /// Moves each file to the one at the same index; a file must be open before it is moved.
        /// </summary>
        public void MoveFiles(ChangeListDesc aChangeList, string[] aFromFiles, string[] aToFiles)
        {
            for (int i = 0; i < aFromFiles.Length && i < aToFiles.Length; i++)
            {
                Run("edit", "-c", aChangeList.Number.ToString(), aFromFiles[i]);
                Run("move", "-c", aChangeList.Number.ToString(), aFromFiles[i], aToFiles[i]);
            }
        }

        public void DeleteFiles(ChangeListDesc aChangeList, string[] aFiles)
        {
            RunOnFiles(aFiles, "delete", "-c", aChangeList.Number.ToString());
        }

        public void LockFiles(string[] aFiles)
        {
            RunOnFiles(aFiles, "lock");
        }

        public void RevertFiles(string[] aFiles)
        {
            RunOnFiles(aFiles, "revert");
        }

        /// <summary>
        /// Reverts files opened by another user in another client, from that client's host. With
        /// aKeepWorkspaceFiles the files in that workspace are left as they are.
        /// </summary>
        public void RevertFiles(string[] aFiles, bool aKeepWorkspaceFiles, string aClient, string aUserName, string aHostName)
        {
            if (aFiles.Length == 0)
                return;
            var lArgs = new List<string> { "revert" };
            if (aKeepWorkspaceFiles)
                lArgs.Add("-k");
            Execute(null, Options(aUserName, aClient, aHostName), true, lArgs.Concat(aFiles).ToArray());
        }

        public void RevertWorkspace()
        {
            Run("revert", "//" + mClientName + "/...");
        }

        /// <summary>
        /// Opens the files and folders in the changelist with their content at change aRevision.
        /// </summary>
        public void Rollback(ChangeListDesc aChangeList, string[] aFilesOrPaths, int aRevision)
        {
            foreach (string lSpec in aFilesOrPaths.Select(ToFileSpec))
            {
                Run("sync", lSpec + "@" + aRevision);
                Run("edit", "-c", aChangeList.Number.ToString(), lSpec);
                Run("sync", lSpec);
                Run("resolve", "-ay", lSpec);
            }
        }

        /// <summary>
        /// Submits only these files of the changelist, in a changelist of their own that carries
        /// the message.
        /// </summary>
        public void SubmitFiles(ChangeListDesc aChangeList, string[] aFiles, string aMessage)
        {
            var lSubmitList = CreateNewChangelist(aMessage);
            RunOnFiles(aFiles, "reopen", "-c", lSubmitList.Number.ToString());
            SubmitChangelist(lSubmitList);
        }

        public void SubmitChangelist(ChangeListDesc aChangeList)
        {
            Run("submit", "-c", aChangeList.Number.ToString());
        }

        #endregion

        #region Sync

        /// <summary>
        /// Syncs the files to aRevision, or to head for -1. Returns the workspace files that were
        /// updated, in lower case.
        /// </summary>
        public string[] SyncFiles(string[] aFiles, bool aForce, int aRevision)
        {
            var lArgs = new List<string> { "sync" };
            if (aForce)
                lArgs.Add("-f");
            lArgs.AddRange(aFiles.Select(f => aRevision < 0 ? f : f + "@" + aRevision));
            return Tagged(lArgs.ToArray()).Select(r => Field(r, "clientFile")).Where(f => f != null).Select(f => f.ToLower()).ToArray();
        }

        /// <summary>
        /// Syncs the folders, or the whole workspace when none is given.
        /// </summary>
        public void SyncDepot(string[] aPaths, int aRevision, bool aForce)
        {
            var lSpecs = (aPaths ?? new string[0]).Where(p => !string.IsNullOrEmpty(p)).Select(p => FolderSpec(p, true)).ToArray();
            if (lSpecs.Length == 0)
                lSpecs = new[] { "//" + mClientName + "/..." };
            SyncFiles(lSpecs, aForce, aRevision);
        }

        #endregion

        #region Queries

        public List<P4FileInfo> GetFilesStat(string[] aFiles)
        {
            if (aFiles.Length == 0)
                return new List<P4FileInfo>();
            return Tagged(new[] { "fstat" }.Concat(aFiles).ToArray()).Where(r => r.ContainsKey("depotFile")).Select(ToFileInfo).ToList();
        }

        /// <summary>
        /// Lists the files below the folders, in subfolders too with aRecursive. With aWithStatus
        /// each file comes with its workspace state and files deleted at head are left out;
        /// otherwise only the depot names of the files that exist at head are filled in.
        /// </summary>
        public List<P4FileInfo> ListDepotFiles(string[] aPaths, bool aWithStatus, bool aRecursive)
        {
            var lSpecs = aPaths.Select(p => FolderSpec(p, aRecursive));
            if (!aWithStatus)
                return Tagged(new[] { "files", "-e" }.Concat(lSpecs).ToArray())
                    .Where(r => r.ContainsKey("depotFile"))
                    .Select(r => new P4FileInfo { DepotFilename = r["depotFile"], HeadRevision = IntField(r, "rev") }).ToList();

            return Tagged(new[] { "fstat" }.Concat(lSpecs).ToArray())
                .Where(r => r.ContainsKey("depotFile") && (r.ContainsKey("action") || !(Field(r, "headAction") ?? string.Empty).Contains("delete")))
                .Select(ToFileInfo).ToList();
        }

        public string[] ConvertFileInfoListToStringArray(List<P4FileInfo> aFileInfos)
        {
            return aFileInfos.Select(f => f.DepotFilename).ToArray();
        }

        /// <summary>
        /// The submitted changes of the files, newest first, from change aFromRevision (all for 0
        /// or less) up to aToRevision (-1 for the newest), at most aLimit of them (no limit for 0 or
        /// less).
        /// </summary>
        public List<P4ChangeEntry> GetChanges(string[] aFiles, int aFromRevision, int aToRevision, int aLimit, bool aLongDescription)
        {
            var lArgs = new List<string> { "changes", "-s", "submitted" };
            if (aLongDescription)
                lArgs.Add("-l");
            if (aLimit > 0)
                lArgs.AddRange(new[] { "-m", aLimit.ToString() });
            string lRange = (aFromRevision > 0 || aToRevision >= 0)
                ? string.Format("@{0},@{1}", Math.Max(aFromRevision, 1), aToRevision < 0 ? "now" : aToRevision.ToString())
                : string.Empty;
            var lFiles = aFiles.Length > 0 ? aFiles : (lRange.Length > 0 ? new[] { "//..." } : new string[0]);
            lArgs.AddRange(lFiles.Select(f => ToFileSpec(f) + lRange));

            return Tagged(lArgs.ToArray()).Where(r => r.ContainsKey("change")).Select(r => new P4ChangeEntry
            {
                Change = long.Parse(r["change"]),
                User = Field(r, "user"),
                Description = (Field(r, "desc") ?? string.Empty).Trim(),
                Time = ToTime(Field(r, "time"))
            }).ToList();
        }

        /// <summary>
        /// The depot files that the submitted change touched.
        /// </summary>
        public List<string> GetAffectedFilesOfChangeList(int aChange)
        {
            var lRecord = Tagged("describe", "-s", aChange.ToString()).FirstOrDefault() ?? new Dictionary<string, string>();
            return lRecord.Where(p => Regex.IsMatch(p.Key, @"^depotFile\d+$")).OrderBy(p => int.Parse(p.Key.Substring(9))).Select(p => p.Value).ToList();
        }

        /// <summary>
        /// The workspace files below the folders that differ from their synced revision without
        /// being open.
        /// </summary>
        public List<string> CheckChangedFiles(string[] aFolders)
        {
            string lOutput = Run(new[] { "diff", "-se" }.Concat(aFolders.Select(f => FolderSpec(f, true))).ToArray());
            return lOutput.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        }

        /// <summary>
        /// The host that the client of the user is bound to, or empty.
        /// </summary>
        public string GetHostName(string aUserName, string aClient)
        {
            return Field(ParseSpec(Execute(null, Options(aUserName), true, "client", "-o", aClient).Item2), "Host") ?? string.Empty;
        }

        #endregion

        #region Paths

        /// <summary>
        /// Writes the characters that Perforce reads as wildcards or revision specifiers as %xx and
        /// makes '/' the separator. With aIsFolder the result ends in '/'.
        /// </summary>
        public string MakeCleanPerforceFile(string aFile, bool aIsFolder)
        {
            string lClean = aFile.Replace("%", "%25").Replace("@", "%40").Replace("#", "%23").Replace("*", "%2A").Replace('\\', '/');
            if (aIsFolder && lClean.Length > 0 && !lClean.EndsWith("/"))
                lClean += "/";
            return lClean;
        }

        /// <summary>
        /// Turns a path below the workspace folder into its depot path; other paths stay as they
        /// are.
        /// </summary>
        public string ReplaceWorkingPathWithDepot(string aPath, bool aIsFolder = false)
        {
            if (string.IsNullOrEmpty(WorkspacePath) || !aPath.StartsWith(WorkspacePath, StringComparison.OrdinalIgnoreCase))
                return aPath;
            return Depot + MakeCleanPerforceFile(aPath.Substring(WorkspacePath.Length).TrimStart('/', '\\'), aIsFolder);
        }

        /// <summary>
        /// Turns a depot path below the workspace's depot into its path in the workspace folder.
        /// </summary>
        public string ReplaceDepotWithWorkingPath(string aDepotFile)
        {
            if (string.IsNullOrEmpty(Depot) || !aDepotFile.StartsWith(Depot, StringComparison.OrdinalIgnoreCase))
                return aDepotFile;
            string lRelative = Uri.UnescapeDataString(aDepotFile.Substring(Depot.Length)).Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(WorkspacePath, lRelative);
        }

        /// <summary>
        /// A folder ending in a separator, or an existing local folder, becomes "folder/...".
        /// </summary>
        private string ToFileSpec(string aFileOrPath)
        {
            bool lIsFolder = aFileOrPath.EndsWith("/") || aFileOrPath.EndsWith("\\") || Directory.Exists(aFileOrPath);
            return lIsFolder ? FolderSpec(aFileOrPath, true) : aFileOrPath;
        }

        private static string FolderSpec(string aFolder, bool aRecursive)
        {
            char lSeparator = aFolder.StartsWith("//") ? '/' : Path.DirectorySeparatorChar;
            return aFolder.TrimEnd('/', '\\') + lSeparator + (aRecursive ? "..." : "*");
        }

        #endregion

        #region Running p4

        private P4FileInfo ToFileInfo(Dictionary<string, string> aRecord)
        {
            bool lInWorkspace = aRecord.ContainsKey("haveRev") || aRecord.ContainsKey("action");
            string lOtherLock = Field(aRecord, "otherLock0");
            bool lOurLock = aRecord.ContainsKey("ourLock");
            return new P4FileInfo
            {
                DepotFilename = aRecord["depotFile"],
                WorkingcopyFilename = lInWorkspace ? Field(aRecord, "clientFile") ?? string.Empty : string.Empty,
                HeadRevision = IntField(aRecord, "headRev"),
                WorkspaceRevision = IntField(aRecord, "haveRev"),
                Action = Field(aRecord, "action"),
                Locked = lOurLock || lOtherLock != null,
                Owner = lOtherLock != null ? lOtherLock.Split('@')[0] : (lOurLock ? Field(aRecord, "actionOwner") ?? UserName : null),
                Client = lOtherLock != null ? lOtherLock.Substring(lOtherLock.IndexOf('@') + 1) : (lOurLock ? mClientName : null),
                FileModificationTime = ToTime(Field(aRecord, "headModTime"))
            };
        }

        private static string Field(Dictionary<string, string> aRecord, string aName)
        {
            return aRecord.TryGetValue(aName, out var lValue) ? lValue : null;
        }

        private static int IntField(Dictionary<string, string> aRecord, string aName)
        {
            return int.TryParse(Field(aRecord, aName), out int lValue) ? lValue : 0;
        }

        private static DateTime ToTime(string aSeconds)
        {
            return long.TryParse(aSeconds, out long lSeconds) ? DateTimeOffset.FromUnixTimeSeconds(lSeconds).LocalDateTime : DateTime.MinValue;
        }

        /// <summary>
        /// Reads tagged output: "... name value" lines, records split by blank lines.
        /// </summary>
        private static List<Dictionary<string, string>> ParseTagged(string aOutput)
        {
            var lRecords = new List<Dictionary<string, string>>();
            Dictionary<string, string> lRecord = null;
            foreach (string lLine in aOutput.Replace("\r", "").Split('\n'))
            {
                if (!lLine.StartsWith("... "))
                {
                    lRecord = null;
                    continue;
                }
                if (lRecord == null)
                    lRecords.Add(lRecord = new Dictionary<string, string>());
                int lSpace = lLine.IndexOf(' ', 4);
                if (lSpace < 0)
                    lRecord[lLine.Substring(4)] = string.Empty;
                else
                    lRecord[lLine.Substring(4, lSpace - 4)] = lLine.Substring(lSpace + 1);
            }
            return lRecords;
        }

        /// <summary>
        /// Reads a spec form: "Name: value" lines; the tab-indented lines under "View:" become
        /// View0, View1 and so on.
        /// </summary>
        private static Dictionary<string, string> ParseSpec(string aForm)
        {
            var lSpec = new Dictionary<string, string>();
            string lBlock = null;
            int lBlockLines = 0;
            foreach (string lLine in aForm.Replace("\r", "").Split('\n'))
            {
                if (lLine.StartsWith("#") || lLine.Trim().Length == 0)
                    continue;
                if (lLine.StartsWith("\t") || lLine.StartsWith(" "))
                {
                    if (lBlock != null)
                        lSpec[lBlock + lBlockLines++] = lLine.Trim();
                    continue;
                }
                int lColon = lLine.IndexOf(':');
                if (lColon < 0)
                    continue;
                lBlock = lLine.Substring(0, lColon);
                lBlockLines = 0;
                lSpec[lBlock] = lLine.Substring(lColon + 1).Trim();
            }
            return lSpec;
        }

        private IEnumerable<string> Options(string aUser = null, string aClient = null, string aHost = null)
        {
            var lOptions = new List<string> { "-p", mPort };
            string lUser = aUser ?? UserName;
            if (!string.IsNullOrEmpty(lUser))
                lOptions.AddRange(new[] { "-u", lUser });
            string lClient = aClient ?? mClientName;
            if (!string.IsNullOrEmpty(lClient))
                lOptions.AddRange(new[] { "-c", lClient });
            if (!string.IsNullOrEmpty(aHost))
                lOptions.AddRange(new[] { "-H", aHost });
            return lOptions;
        }

        private void RunOnFiles(string[] aFiles, params string[] aCommand)
        {
            if (aFiles.Length > 0)
                Run(aCommand.Concat(aFiles).ToArray());
        }

        private string Run(params string[] aArgs)
        {
            return Execute(null, Options(), true, aArgs).Item2;
        }

        private List<Dictionary<string, string>> Tagged(params string[] aArgs)
        {
            return ParseTagged(Execute(null, Options().Concat(new[] { "-ztag" }), true, aArgs).Item2);
        }

        private Tuple<int, string, string> Execute(string aInput, IEnumerable<string> aOptions, params string[] aArgs)
        {
            return Execute(aInput, aOptions, false, aArgs);
        }

        /// <summary>
        /// Runs p4 and returns its exit code, output and error output; with aThrowOnError a
        /// non-zero exit code throws instead.
        /// </summary>
        private Tuple<int, string, string> Execute(string aInput, IEnumerable<string> aOptions, bool aThrowOnError, params string[] aArgs)
        {
            var lStartInfo = new ProcessStartInfo(P4Executable, string.Join(" ", aOptions.Concat(aArgs).Select(Quote)))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            Interlocked.Increment(ref mRunningCommands);
            try
            {
                using (var lProcess = Process.Start(lStartInfo))
                {
                    var lError = lProcess.StandardError.ReadToEndAsync();
                    lProcess.StandardInput.Write(aInput ?? string.Empty);
                    lProcess.StandardInput.Close();
                    string lOutput = lProcess.StandardOutput.ReadToEnd();
                    lProcess.WaitForExit();
                    var lResult = Tuple.Create(lProcess.ExitCode, lOutput, lError.Result);
                    if (aThrowOnError && lResult.Item1 != 0)
                        throw new P4ProviderException((lResult.Item3 + lResult.Item2).Trim());
                    return lResult;
                }
            }
            catch (System.ComponentModel.Win32Exception aException)
            {
                throw new P4ProviderException(aException.Message);
            }
            finally
            {
                Interlocked.Decrement(ref mRunningCommands);
            }
        }

        private static string Quote(string aArgument)
        {
            return "\"" + aArgument.Replace("\"", "\\\"") + "\"";
        }

        #endregion
    }
}
