/*
 * Implements the tool's source-control provider interface on top of a single PerforceClient
 * connection and one lazily created pending changelist. Public Login stores the context id and
 * either uses the given credentials or prompts on the UI thread in RequestCredentials; both paths
 * end in the private Login. The private Login resolves host and port, checks the P4 environment
 * when an explicit workspace is needed, then connects, logs in and creates the workspace. File
 * commands drop folder entries, queue work in the shared changelist, and report each file's fresh
 * server status through NotifySourceControlInformation. P4 variables are read from the
 * environment, the P4CONFIG file or the registry and cached until a failed login check clears
 * them.
 */
#region Using Directives


using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;

using Elravo.Localization;
using Elravo.Utils;
using Elravo.Utils.Credentials;
using Elravo.Utils.Data;
using Elravo.Utils.Manifests;
using Elravo.SourceControl.Perforce.Models;
using Elravo.SourceControl.Shared;
using Elravo.SourceControl.Shared.Dialogs;
using Elravo.Utils.StaticUtils;
using Elravo.Server.Client;

using P4API.Exceptions;


#endregion

namespace Elravo.SourceControl.Perforce
{
    /// <summary>
    /// ProjectSettings must be assigned before Login or any workspace command, because nearly every
    /// step reads Depot, HostPort or UseStandardWorkspace from it. The instance keeps one client
    /// connection and one pending changelist for its whole lifetime.
    /// </summary>
    public class P4ProviderImpl : IScmProvider
    {
        public const string ProviderGuid = "{B9A694B1-1900-48a4-8A26-768384281267}";

        /// <summary>
        /// Runs once, before the type is first used, so both exception types get the same formatter
        /// before any dump can be built for them.
        /// </summary>
        static P4ProviderImpl()
        {
            ExceptionFormatterRegistry.RegisterFormatter(
                typeof(P4APIExceptions), P4DefaultExceptionFormatter);
            ExceptionFormatterRegistry.RegisterFormatter(
                typeof(P4ProviderException), P4DefaultExceptionFormatter);
        }
        /// <summary>
        /// For a user-facing dump, a wrapping exception that has an inner exception returns null,
        /// so only exceptions without an inner exception show up, each with just its Message. A
        /// developer dump keeps every level and adds the Source entry and the full ToString text.
        /// </summary>
        private static StringTreeNode P4DefaultExceptionFormatter(System.Exception pException, bool aIncludeDevDetails)
        {
            // if only the client is interested, we skip the root exception
            if (!aIncludeDevDetails && pException.InnerException != null)
                return null;

            StringTreeNode lPerforceExceptionNode = new StringTreeNode(pException.GetType().Name);
            // Sorted is switched on before entries are added, so the Source entry and any later
            // children are kept in order.
            lPerforceExceptionNode.Sorted = true;

            if (aIncludeDevDetails)
            {
                lPerforceExceptionNode.AddTextEntry("Source", pException.Source);
                lPerforceExceptionNode.Details = pException.ToString();
            }
            else
            {
                lPerforceExceptionNode.Details = pException.Message;
            }
            return lPerforceExceptionNode;
        }

        /// <summary>
        /// Gets the Client of the object
        /// </summary>
        public PerforceClient Client
        {
            get { return mClient; }
        }



        #region Members


        /// <summary>
        /// Created together with the provider and never replaced, so Connect, Login and Disconnect
        /// always act on the same client object.
        /// </summary>
        readonly PerforceClient mClient = new PerforceClient();

        /// <summary>
        /// Holds resolved P4 variable values, empty results included. Each failed environment check
        /// in Login clears it, so the next attempt reads the environment, the P4CONFIG file and the
        /// registry again.
        /// </summary>
        Dictionary<string, string> mVariableCache = new Dictionary<string, string>();

        /// <summary>
        /// Disposed by both Dispose and Shutdown.
        /// </summary>
        P4ProjectConfigurationModel mProjectSettings;

        /// <summary>
        /// Null means not yet computed and empty means computed with no explicit client. It is
        /// filled once by ExplicitClientName and never reset, so later changes to the settings or
        /// the environment are not picked up.
        /// </summary>
        string mExplicitClientName;
        /// <summary>
        /// Same lazy scheme as mExplicitClientName: null until GetAutomaticWorkingCopyPath first
        /// runs, then fixed.
        /// </summary>
        string mAutomaticWorkingCopyPath;

        /// <summary>
        /// The pending changelist that add, move, delete, lock, rollback, submit and
        /// RemoveRemoteRepository all share. QueryChangeList creates it on first use, and Shutdown
        /// drops the reference.
        /// </summary>
        PerforceClient.ChangeListDesc mCurrentChangeList;

        /// <summary>
        /// Gets the ProjectSettings of the object
        /// </summary>
        public P4ProjectConfigurationModel ProjectSettings
        {
            get { return mProjectSettings; }
            set { mProjectSettings = value; }
        }


        /// <summary>
        /// Built in Login on the calling thread, then read and changed by RequestCredentials on the
        /// UI thread.
        /// </summary>
        GenericPasswordDialog mPasswordDialog;
        /// <summary>
        /// Carries the login result back from the UI thread. Dispatcher.Invoke only returns after
        /// RequestCredentials has finished, so Login can read the field right after the call.
        /// </summary>
        bool mCredentialsValid;
        /// <summary>
        /// Key of the stored credential. It is deleted whenever a login with it fails and when the
        /// user cancels the dialog.
        /// </summary>
        string mCredentialKey;

        string mUsername;
        /// <summary>
        /// Kept as a SecureString and turned into a plain string only for the call to Client.Login.
        /// </summary>
        System.Security.SecureString mPassword;
        /// <summary>
        /// The private Login takes no parameters, so it reports its messages to the context saved
        /// here by the public Login.
        /// </summary>
        long mLoginContextId;
        ApplicationTextRepository mTexts;
        string mCredentialComment;

        /// <summary>
        /// Returns the p4-specific client name, derived from the user-project token.
        /// </summary>
        /// <returns>The client name for p4.</returns>
        public string ClientName
        {
            get 
            {
                // An explicit client from the P4 environment wins. Otherwise the name is generated
                // from the user-project token and mUsername, so a generated name depends on
                // mUsername already being set by a login.
                if (string.IsNullOrEmpty(ExplicitClientName))
                {
                    return GetClientName(SourceControlManager.Instance.UserProjectToken, mUsername);
                }
                return ExplicitClientName;
            }
        }

        /// <summary>
        /// Returns the client name that has been set explicitly by the user via perforce environment.
        /// If the client name is not valid/invalid, it will return an empty string.
        /// </summary>
        /// <returns>The explicit client name for p4.</returns>
        public string ExplicitClientName
        {
            // Evaluated at most once; an empty string from GetExplicitClientName is cached too,
            // since only null triggers the lookup.
            get { return mExplicitClientName ?? (mExplicitClientName = GetExplicitClientName()); }
        }

        /// <summary>
        /// The user name as given by the P4USER variable or login data.
        /// </summary>
        public string UserName
        {
            get
            {
                return mUsername;
            }
        }

        #endregion

        #region Construction / Destruction

        /// <summary>
        /// Initializes a new instance of the P4ProviderImpl object.
        /// </summary>
        public P4ProviderImpl()
        {
            // Localized texts are used for every message this provider reports.
            mTexts = ApplicationManifest.Instance.TextRepository;

        }

        /// <summary>
        /// Properly cleans up the object.
        /// </summary>
        public void Dispose()
        {
            // Only the project settings are released here; the client connection is closed in
            // Shutdown.
            mProjectSettings.Dispose();
        }

        #endregion


        #region IScmProvider Members

        /// <summary>
        /// Login with the specified account
        /// </summary>
        public bool Login(long aContextId, string aForcedUserName, string aForcedPassword)
        {
            // Stored first, because the private Login and RequestCredentials report through this
            // context.
            mLoginContextId = aContextId;

            // Given credentials are used as they are whenever a user name is passed, and also in
            // non-interactive mode, even when the name is empty. No dialog is shown in that case.
            if ((!string.IsNullOrEmpty( aForcedUserName)) || (!ApplicationManifest.Instance.IsInteractive))
            {
               mUsername = aForcedUserName;
               mPassword = aForcedPassword.ToSecureString();

               mCredentialsValid = Login();
            }
            else
            {
                // The credential key combines the provider's technical name, the user-project
                // token and the trimmed host:port value. This way saved credentials are kept
                // separately per project and server.
                mCredentialKey = CreateCredentialKey();
                mCredentialComment = string.Format(CultureInfo.CurrentCulture, "Credentials for: '{0}' @ '{1}'",
                    ProjectSettings.Depot.Trim(), ProjectSettings.HostPort.Trim());

                mPasswordDialog = new GenericPasswordDialog
                                      {
                                          Title = "Elravo.SourceControl.Perforce.EnterCredentials.Title",
                                          Text = "Elravo.SourceControl.Perforce.EnterCredentials.Description",
                                          Param1 = ProjectSettings.Depot.Trim(),
                                          Param2 = ProjectSettings.HostPort.Trim()
                                      };

                mCredentialsValid = false;
                // The dialog is prefilled with the P4USER value from the environment, the P4CONFIG
                // file or the registry, or with an empty string if none is set.
                mPasswordDialog.Username = this.GetVariable("P4USER");

                // Runs synchronously on the UI dispatcher, because the dialog needs the UI thread.
                // The calling thread waits until the credential loop has finished.
                ApplicationManifest.Instance.UiDispatcher.Invoke(new Action(RequestCredentials), DispatcherPriority.Normal);
            }
            return mCredentialsValid;
        }

        /// <summary>
        /// Kept apart from Login because P4ProviderHandle names a WPF type: a runtime without WPF
        /// can still compile Login and use given credentials.
        /// </summary>
        private string CreateCredentialKey()
        {
            return ElravoCredential.CreateTargetKey(P4ProviderHandle.msInfo.Techname, SourceControlManager.Instance.UserProjectToken, ProjectSettings.HostPort.Trim());
        }

        /// <summary>
        /// Formatter for all exceptions thrown by this source control provider
        /// </summary>
        public string FormatException(Exception aScmException)
        {
            // Builds the dump without developer details, so P4DefaultExceptionFormatter only shows
            // the messages of exceptions that have no inner exception.
            return ExceptionFormatterRegistry.BuildDump(aScmException, mTexts.LocalizeString("Elravo.SourceControl.Perforce.ExceptionTitle"), false);
        }

        /// <summary>
        /// Loops until a login works or the user cancels. The first GetPassword call passes false
        /// for the immediate-dialog flag, and each retry after a failure passes true together with
        /// an error text.
        /// </summary>
        private void RequestCredentials()
        {
            ElravoCredential lCredentials;
            bool lImmediateDialog = false;

            bool lShouldRetry;
            do
            {
                bool lUserAccepted = mPasswordDialog.GetPassword(mCredentialKey, lImmediateDialog, mCredentialComment, out lCredentials);
                if (!lUserAccepted)
                    break;

                // The credentials are taken from the dialog, not from lCredentials, and
                // mCredentialsValid is set before the login so that a success needs no further
                // update.
                mUsername = mPasswordDialog.Username;
                mPassword = mPasswordDialog.Password.ToSecureString();
                mCredentialsValid = true;

                // On failure the state is fully reset: name cleared, secure password disposed and
                // nulled, the returned credential's password blanked, and the stored credential
                // deleted. A bad saved password is therefore not offered again.
                lShouldRetry = !Login();
                if (lShouldRetry)
                {
                    mCredentialsValid = false;
                    mUsername = null;
                    mPassword.Dispose();
                    lCredentials.Password = string.Empty;

                    CredentialHelper.DeleteCredential(mCredentialKey);

                    mPassword = null;
                    lImmediateDialog = true;
                    mPasswordDialog.ErrorText = "Elravo.SourceControl.Dialogs.ScmLogin.InvalidCredentials.Text";
                }
                else
                {
                    // A successful login returns here and skips the deletion below, so the stored
                    // credential is kept.
                    return;
                }
            } while (lShouldRetry);

            // Reached only when the user cancels, so a cancelled prompt also removes any stored
            // credential.
            CredentialHelper.DeleteCredential(mCredentialKey);
        }


        /// <summary>
        /// Perform any startup actions
        /// </summary>
        public void Startup()
        {
            //nothing to do here
        }

        /// <summary>
        /// Order: resolve host and port, check the environment if an explicit client is needed,
        /// connect if not already connected, log in, create the workspace. Each failure reports a
        /// message and returns false instead of throwing.
        /// </summary>
        private bool Login()
        {
            string lHost;
            string lPort;

            var lHostPort = ProjectSettings.HostPort.Trim();
            // A host-port setting of "$P4Port" (any case) means the value is taken from the P4PORT
            // variable. If that is empty, login stops with an error.
            if (lHostPort.Equals("$P4Port", StringComparison.InvariantCultureIgnoreCase))
            {
                lHostPort = this.GetVariable("P4PORT");
                if (string.IsNullOrEmpty(lHostPort))
                {
                    SourceControlManager.Instance.ReportMessage(mLoginContextId, mTexts.LocalizeString("Elravo.SourceControl.Perforce.P4PortMissing"), LogEntryType.Error, true);
                    mVariableCache.Clear();
                    return false;
                }
            }
            // For example, "srv:1777" gives host "srv" and port "1777", and "srv" alone gives port
            // "1666".
            this.SplitHostPort(lHostPort, out lHost, out lPort);

            // With an explicit workspace, the P4 environment must match this login. P4CLIENT must
            // be set, P4USER (if set) must equal the login name, and a P4PORT host and port (if
            // set) must match. Every failed check clears the variable cache, so a corrected
            // environment is read on the next try.
            if (NeedsExplicitClientName)
            {
                
                if (string.IsNullOrEmpty(ExplicitClientName))
                {
                    var theMessage = mTexts.LocalizeString("Elravo.SourceControl.Perforce.MissingP4Client");
                    SourceControlManager.Instance.ReportMessage(mLoginContextId, theMessage, LogEntryType.Error, true);
                    mVariableCache.Clear();
                    return false;
                }

                var theExpectedUserName = this.GetVariable("P4USER");
                if (!string.IsNullOrEmpty(theExpectedUserName) && theExpectedUserName != mUsername)
                {
                    var theMessage = mTexts.LocalizeString("Elravo.SourceControl.Perforce.WrongUserName");
                    SourceControlManager.Instance.ReportMessage(mLoginContextId, theMessage, LogEntryType.Error, true);
                    mVariableCache.Clear();
                    return false;
                }

                var theExpectedP4Port = this.GetVariable("P4PORT");
                if (!string.IsNullOrEmpty(theExpectedP4Port))
                {
                    //check the p4port
                    string theExpectedHost;
                    string theExpectedPort;
                    this.SplitHostPort(theExpectedP4Port, out theExpectedHost, out theExpectedPort);

                    // Hosts are compared without regard to case, ports as exact strings; an empty
                    // expected host or port skips that check.
                    if (!string.IsNullOrEmpty(theExpectedHost) && (theExpectedHost.ToLowerInvariant() != lHost.ToLowerInvariant()))
                    {
                        var theMessage = mTexts.LocalizeString("Elravo.SourceControl.Perforce.WrongHostName");
                        SourceControlManager.Instance.ReportMessage(mLoginContextId, theMessage, LogEntryType.Error, true);
                        mVariableCache.Clear();
                        return false;
                    }

                    if (!string.IsNullOrEmpty(theExpectedPort) && (theExpectedPort != lPort))
                    {
                        var theMessage = mTexts.LocalizeString("Elravo.SourceControl.Perforce.WrongHostPort");
                        SourceControlManager.Instance.ReportMessage(mLoginContextId, theMessage, LogEntryType.Error, true);
                        mVariableCache.Clear();
                        return false;
                    }
                }
            }

            // An existing connection is reused, so repeated attempts from the credential loop do
            // not reconnect.
            if (!this.Client.Connected)
            {
                try
                {
                    this.Client.Connect(lHost, lPort);
                }
                catch (Exception aException)
                {
                    string lException = mTexts.LocalizeString("Elravo.SourceControl.Perforce.AccessFailure", aException.Message);
                    SourceControlManager.Instance.ReportMessage(mLoginContextId, lException, LogEntryType.Error, true);
                    ApplicationManifest.GetLogger().DumpException(aException, "Can't connect to server with host: {0}", ProjectSettings.HostPort);
                    return false;
                }
            }

            try
            {
                // The third argument is null when the standard workspace is used and a fixed
                // literal otherwise. A false result means the server refused the login, and an
                // exception means the call failed.
                if (this.Client.Login(mUsername, mPassword.SecureStringToString(), mProjectSettings.UseStandardWorkspace ? null : "articydraft-no-workspace"))
                {
                    string lDepot = ProjectSettings.Depot.Trim();
                    // The explicit flag passed to CreateWorkspace is true only when
                    // ExplicitClientName is non-empty.
                    Client.CreateWorkspace(lDepot, ClientName, SourceControlManager.Instance.WorkingCopyPath, !string.IsNullOrEmpty(ExplicitClientName));

                    return true;
                }

                // A refused login is reported at Info level and logged as a warning, not as an
                // error.
                string lCantLoginException = mTexts.LocalizeString("Elravo.SourceControl.Perforce.UserCantLogin", Client.UserName);
                string lAccessFailure = mTexts.LocalizeString("Elravo.SourceControl.Perforce.AccessFailure", lCantLoginException);
                SourceControlManager.Instance.ReportMessage(mLoginContextId, lAccessFailure, LogEntryType.Info, true);
                ApplicationManifest.GetLogger().Warning(lCantLoginException);
                return false;
            }
            catch (Exception aException)
            {
                string lException = mTexts.LocalizeString("Elravo.SourceControl.Perforce.AccessFailure", aException.Message);
                SourceControlManager.Instance.ReportMessage(mLoginContextId, lException, LogEntryType.Info, true);
                ApplicationManifest.GetLogger().DumpException(aException, "Can't login with specified account: Exception occured: {0}", aException.Message);
                return false;
            }
        }

        /// <summary>
        /// Reports which client name, working copy, depot and server host a workspace operation is
        /// about to use.
        /// </summary>
        private void ReportUsedWorkspace(long aLoginContextId, string aDepotPath, string aClientName, string aWorkingCopyPath)
        {
            string theSwitchedClientMessage = mTexts.LocalizeString("Elravo.SourceControl.Perforce.Messages.CreateWorkspace",
                aClientName,
                aWorkingCopyPath,
                aDepotPath,
                Client.Host);
            SourceControlManager.Instance.ReportMessage(aLoginContextId, theSwitchedClientMessage, LogEntryType.Message, true);
        }

        /// <summary>
        /// Perform shutdown actions. We work with a single object, so dispose it.
        /// </summary>
        public void Shutdown()
        {
            // Dropping the changelist reference makes the next QueryChangeList create a new one
            // after a later login.
            if (mCurrentChangeList != null)
                mCurrentChangeList = null;

            Client.Disconnect();

            mProjectSettings.Dispose();
        }

        /// <summary>
        /// Create a remote repository for the current local state
        /// </summary>
        public void CreateRemoteRepository(long aContextId, string aMessage)
        {
            // Reports and then creates the workspace for the current working copy, always with the
            // explicit flag false.
            ReportUsedWorkspace(aContextId, ProjectSettings.Depot, ClientName, SourceControlManager.Instance.WorkingCopyPath);
            Client.CreateWorkspace(ProjectSettings.Depot.Trim(), ClientName, SourceControlManager.Instance.WorkingCopyPath, false);
        }
        /// <summary>
        /// Remove the remote repository by deleting all of its files
        /// </summary>
        public void RemoveRemoteRepository(long aContextId, string aMessage)
        {
            // first revert all changes
            Client.RevertWorkspace();

            // then sync to head
            Client.SyncDepot(null, -1, true);

            // get a list of all files in the data depot
            var lDataDepotFiles = Client.ListDepotFiles(new[] { Client.WorkspacePath }, false, true);
            
            // remove all the files from the depot
            Client.DeleteFiles(QueryChangeList(), Client.ConvertFileInfoListToStringArray(lDataDepotFiles));

            // commit all the changes
            Client.SubmitChangelist(QueryChangeList());
        }

        /// <summary>
        /// Returns an workspace path originating from the P4 variables.
        /// </summary>
        /// <returns>Path to the workspace, or null if no variables are set.</returns>
        public string GetAutomaticWorkingCopyPath()
        {
            // Filled on first call only. With no explicit client it stays empty; otherwise it
            // keeps whatever Client.WorkspacePath held at that moment.
            if (mAutomaticWorkingCopyPath == null)
            {
                if (string.IsNullOrEmpty(ExplicitClientName))
                {
                    mAutomaticWorkingCopyPath = string.Empty;
                }
                else
                {
                    mAutomaticWorkingCopyPath = Client.WorkspacePath;
                }
            }

            return mAutomaticWorkingCopyPath;
        }

        /// <summary>
        /// Returns whether the logged in user has super rights
        /// </summary>
        /// <returns>True if the user has super rights</returns>
        public bool HasSuperUserRights(long aContextId)
        {
            // Answered by the client; the context id is not passed on.
            return Client.HasSuperRights();
        }

        /// <summary>
        /// Returns whether the p4 depot path does exist.
        /// </summary>
        /// <returns>True if the p4 depot path exists</returns>
        public bool DoesRepositoryPathExist(long aContextId)
        {
            // When disconnected, the server is not asked and the result is false.
            return Client.Connected && Client.DepotPathExists();
        }

        /// <summary>
        /// Returns whether the DataRepository is busy
        /// </summary>
        /// <returns>True if the repository is busy, otherwise false</returns>
        public bool IsBusy()
        {
            // Passes straight through to the client's busy state.
            return Client.IsBusy();
        }

        #region Perforce Changelist Commands

        /// <summary>
        /// Builds the changelist name from the fixed prefix, then the last two segments of the
        /// cleaned depot path joined by an underscore (or the only segment). It adds an underscore
        /// and the CollapseToWord value of the upper-cased depot path, written as at least four
        /// upper-case hex digits. An empty depot yields the prefix alone.
        /// </summary>
        string ElravoChangeListName
        {
            get
            {
                if (string.IsNullOrEmpty(ProjectSettings.Depot))
                    return "elravo:draft_";

                string lCleanDepot = Client.MakeCleanPerforceFile(ProjectSettings.Depot, true);
                // Each path segment is passed through ToFilename before it is used in the name.
                string[] lDepotParts = lCleanDepot.SplitAndTrim("/").Select(s => s.ToFilename()).ToArray();

                string lChangeListName = "elravo:draft_";
                lChangeListName += (lDepotParts.Length > 1) ? lDepotParts[lDepotParts.Length - 2] + "_" + lDepotParts[lDepotParts.Length - 1] : lDepotParts[lDepotParts.Length - 1];
                lChangeListName += string.Format("_{0:X4}", lCleanDepot.ToUpper().ToByteArray().CollapseToWord());

                return lChangeListName;
            }
        }

        /// <summary>
        /// The first call creates the changelist, and every later call returns that same object
        /// until Shutdown clears it.
        /// </summary>
        private PerforceClient.ChangeListDesc QueryChangeList()
        {
            return mCurrentChangeList ?? (mCurrentChangeList = Client.CreateNewChangelist(ElravoChangeListName));
        }

        #endregion


        /// <summary>
        /// Add files to the repository. This represent the P4ADD Task
        /// </summary>
        /// <param name="aContextId">The SourceControlManager Context in which to answer</param>
        /// <param name="aFiles">A list of full qualified filenames to add</param>
        public void AddFiles(long aContextId, ICollection<string> aFiles)
        {
            // Returns early on an empty collection. FilterFiles then drops entries ending in a
            // directory separator, so a collection of only folders also does nothing.
            if (aFiles.Count == 0)
                return;

            string[] lFiles = FilterFiles(aFiles);
            if (lFiles.Length == 0)
                return;

            // Files are opened for add in the shared changelist; nothing reaches the server depot
            // until a submit.
            Client.AddFiles(this.QueryChangeList(), lFiles);

            // Status is read back from the server for each added file so the tool sees the new
            // schedule.
            NotifySourceControlInformation(aContextId, lFiles,
                ScmActionNotificationEventArgs.ScmCommandType.Add);
        }


        /// <summary>
        /// Adds a file as moved to a specific location. It will be deleted from its old location and added
        /// to the new.
        /// </summary>
        public void MoveFiles(long aContextId, IList<string> aFromFiles, IList<string> aToFiles)
        {
            // Both lists are filtered separately and Client.MoveFiles receives the two arrays as
            // they are after filtering; no notification is raised for moves.
            if (aFromFiles.Count == 0 || aToFiles.Count == 0)
                return;

            string[] lFromFiles = FilterFiles(aFromFiles);
            if (lFromFiles.Length == 0)
                return;

            string[] lToFiles = FilterFiles(aToFiles);
            if (lToFiles.Length == 0)
                return;

            Client.MoveFiles(this.QueryChangeList(), lFromFiles, lToFiles);
        }

        /// <summary>
        /// Delete files to the repository. This represent the P4DELETE Task
        /// </summary>
        /// <param name="aContextId">The SourceControlManager Context in which to answer</param>
        /// <param name="aFiles">A list of full qualified filenames to delete</param>
        /// <param name="aMessage">The description of the change</param>
        public void DeleteFiles(long aContextId, ICollection<string> aFiles, string aMessage)
        {
            if (aFiles.Count == 0)
                return;

            string[] lFiles = FilterFiles(aFiles);
            if (lFiles.Length == 0)
                return;

            List<string> lFilesToBeDeleted = new List<string>();
            List<string> lFilesToBeReverted = new List<string>();

            // The server status decides per file whether a delete is needed. Revision 0 means the
            // file was never submitted, so it is only reverted.
            var lFileInfos = Client.GetFilesStat(lFiles);
            foreach (var lFileInfo in lFileInfos)
            {
                // if we have a headrevision of zero we have a new file which therefor doesn't need to be deleted on the server, only revert it
                if (0 == lFileInfo.HeadRevision)
                    lFilesToBeReverted.Add(lFileInfo.WorkingcopyFilename);
                else
                    lFilesToBeDeleted.Add(lFileInfo.WorkingcopyFilename);
            }

            // Both calls are made even when one of the lists is empty.
            Client.DeleteFiles(this.QueryChangeList(), lFilesToBeDeleted.ToArray());
            Client.RevertFiles(lFilesToBeReverted.ToArray());

            // The notification covers every requested file, whether it was deleted or only
            // reverted.
            NotifySourceControlInformation(aContextId, lFiles,
                ScmActionNotificationEventArgs.ScmCommandType.Delete);
        }

        /// <summary>
        /// Check out files and lock them. This represent the P4CHECKOUT Task. It must also update
        /// the SourceControlManager.WorkingCopyRevision and update the SourceControlManager.IsLocked
        /// in various places.
        /// </summary>
        /// <param name="aContextId">The SourceControlManager Context in which to answer</param>
        /// <param name="aFiles">A list of full qualified filenames to check out</param>
        /// <param name="aComment">A short reason for checking out the file</param>
        public void LockFiles(long aContextId, ICollection<string> aFiles, string aComment)
        {
            if (aFiles.Count == 0)
                return;

            string[] lFiles = FilterFiles(aFiles);
            if (lFiles.Length == 0)
                return;

            // A file must be opened in a changelist before the server will lock it, so the edit
            // comes first and the lock second.
            Client.EditFiles(this.QueryChangeList(), lFiles);
            Client.LockFiles(lFiles);

            NotifySourceControlInformation(aContextId, lFiles,
                ScmActionNotificationEventArgs.ScmCommandType.Lock);
        }

        /// <summary>
        /// Break the locks on specified files. This represent the P4BreakLock Task.
        /// All locks are broken regardless of who holds the lock.
        /// </summary>
        /// <param name="aContextId">The SourceControlManager Context in which to answer</param>
        /// <param name="aFiles">A list of full qualified filenames which locks will be removed</param>
        public void BreakLocks(long aContextId, ICollection<string> aFiles)
        {
            if (aFiles.Count == 0)
                return;

            string[] lFiles = FilterFiles(aFiles);
            if (lFiles.Length == 0)
                return;

            // Turns full paths into working-copy-relative paths by cutting off as many leading
            // characters as the cleaned working-copy path has. This assumes every file lies under
            // that path; RemoteBreakLocks then puts the depot root in front.
            string theBaseDir = FileUtils.CleanPath(SourceControlManager.Instance.WorkingCopyPath);
            string[] lCorrect = new string[lFiles.Length];

            for (int i = 0; i < lFiles.Length; i++)
            {
                lCorrect[i] = lFiles[i].Substring(theBaseDir.Length);
            }

            // RemoteBreakLocks sends its own Unlock notification with the depot paths; the one
            // below repeats it for the local paths.
            this.RemoteBreakLocks(aContextId, lCorrect);

            NotifySourceControlInformation(aContextId, lFiles,
                ScmActionNotificationEventArgs.ScmCommandType.Unlock);
        }

        /// <summary>
        /// Revert files to the repository. This represent the P4REVERT Task
        /// </summary>
        /// <param name="aContextId">The SourceControlManager Context in which to answer</param>
        /// <param name="aFiles">A list of full qualified filenames to check in</param>
        public void RevertFiles(long aContextId, ICollection<string> aFiles)
        {
            if (aFiles.Count == 0)
                return;

            string[] lFiles = FilterFiles(aFiles);
            if (lFiles.Length == 0)
                return;

            // Reverts only; no notification is raised, and the shared changelist is not touched.
            Client.RevertFiles(lFiles);
        }

        /// <summary>
        /// Rolls back the given files and paths to the specified revision.
        /// </summary>
        /// <param name="aContextId">The context which wants to send this request.</param>
        /// <param name="aRevision">The revision to which the files and paths will be rolled back.</param>
        /// <param name="aFilesOrPaths">The collection of files and paths to be rolled back.</param>
        public void Rollback(long aContextId, int aRevision, ICollection<string> aFilesOrPaths)
        {
            // Files and folder paths are passed on unfiltered together with the target revision,
            // and the rollback is queued in the shared changelist.
            if (aFilesOrPaths.Count == 0)
                return;

            Client.Rollback(this.QueryChangeList(), aFilesOrPaths.ToArray(), aRevision);
        }

        /// <summary>
        /// Submit files to the repository. This represent the P4SUBMIT Task
        /// </summary>
        /// <param name="aContextId">The SourceControlManager Context in which to answer</param>
        /// <param name="aFiles">A list of full qualified filenames to check in</param>
        /// <param name="aMessage">The description of the change</param>
        public void CommitFiles(long aContextId, ICollection<string> aFiles, string aMessage)
        {
            // No count check is needed here: an empty collection filters to an empty array and
            // returns.
            string[] lFiles = FilterFiles(aFiles);
            if (lFiles.Length == 0)
                return;

            // The submit is limited to these files within the shared changelist; the cached
            // changelist object is kept afterwards.
            Client.SubmitFiles(this.QueryChangeList(), lFiles, aMessage);

            NotifySourceControlInformation(aContextId, lFiles,
                ScmActionNotificationEventArgs.ScmCommandType.Commit);
        }

        /// <summary>
        /// Update the local project with the remote project. This represent
        /// the P4GETLATEST Task. It must also update the SourceControlManager.WorkingCopyRevision
        /// and update the SourceControlManager.IsLocked in various places.
        /// </summary>
        /// <param name="aContextId">The SourceControlManager Context in which to answer</param>
        public void UpdateWorkingCopy(long aContextId, string aWorkingCopyPath)
        {
            // force the download if the working copy holds fewer than two folders

            // if shift is pressed, force download
            bool lForceDownload = false;
            // When a path is given, the workspace is first re-created for it. Any error while
            // counting its subfolders, for example a missing folder, is ignored and leaves the
            // forced download off.
            if (!string.IsNullOrEmpty(aWorkingCopyPath))
            {
                ReportUsedWorkspace(aContextId, this.ProjectSettings.Depot, ClientName, aWorkingCopyPath);
                Client.CreateWorkspace(ProjectSettings.Depot.Trim(), ClientName, aWorkingCopyPath, false);
                try
                {
                    var lInfo = new System.IO.DirectoryInfo(aWorkingCopyPath);
                    if (lInfo.GetDirectories().Length < 2)
                    {
                        lForceDownload = true;
                    }
                }
                catch
                {
                }
            }

            try
            {
                // 0x10 is the virtual key code of the shift key
                int theResult = Elravo.Utils.Win32.User32.GetKeyState(0x10);
                // Bit 15 of the returned short is the high-order bit, which GetKeyState sets while
                // the key is held down.
                lForceDownload |= 0 != (theResult & (1 << 15));
            }
            catch (Exception)
            {
                // we're not on windows; ignore
            }

            // Forces a full download when the working copy had fewer than two subfolders or the
            // key was held.
            Client.SyncDepot(new[] { aWorkingCopyPath }, -1, lForceDownload);
        }

        /// <summary>
        /// Update one or more local files or project folders with the remote
        /// project. This represents the P4GETLATEST Task. It must also update
        /// the SourceControlManager.WorkingCopyRevision and update the
        /// SourceControlManager.IsLocked in various places.
        /// </summary>
        /// <param name="aContextId">The SourceControlManager Context in
        /// which to answer</param>
        /// <param name="aItems">A collection of fullQualified items (files or
        /// folders, i.e. folders end with a '\' or '/') to update</param>
        /// <returns></returns>
        public void UpdateFilesAndFolders(long aContextId, ICollection<string> aItems, string aWorkingCopyPath)
        {
            // A workspace is created only if the client has none yet; otherwise the existing
            // mapping is used even if aWorkingCopyPath differs.
            if (string.IsNullOrEmpty(Client.WorkspacePath))
            {
                ReportUsedWorkspace(aContextId, ProjectSettings.Depot, ClientName, aWorkingCopyPath);
                Client.CreateWorkspace(ProjectSettings.Depot.Trim(), ClientName, aWorkingCopyPath, false);
            }

            string[] lFiles = FilterFiles(aItems);
            string[] lUpdatedFiles = null;
            // lUpdatedFiles stays null when there are no plain files, which makes the following
            // notification use the plain message type.
            if (lFiles.Length > 0)
                lUpdatedFiles = Client.SyncFiles(lFiles, false, -1);

            NotifySourceControlInformation(aContextId, lFiles,
                ScmActionNotificationEventArgs.ScmCommandType.Update, lUpdatedFiles);

            string[] lFolders = FilterFolders(aItems);
            if (lFolders.Length > 0)
            {
                var lDepotFolderParameter = new List<string>();
                foreach (string lFolder in lFolders)
                    lDepotFolderParameter.Add(this.Client.ReplaceWorkingPathWithDepot(lFolder, true) + @"...");

                lUpdatedFiles = Client.SyncFiles(lDepotFolderParameter.ToArray(), false, -1);
                // Files actually fetched for the folders are reported with the updated list, so
                // each can be matched against it.
                if (lUpdatedFiles != null && lUpdatedFiles.Length > 0)
                    NotifySourceControlInformation(aContextId, lUpdatedFiles,
                        ScmActionNotificationEventArgs.ScmCommandType.Update, lUpdatedFiles);

                // The folders themselves are reported last, with no updated list.
                NotifySourceControlInformation(aContextId, lFolders,
                    ScmActionNotificationEventArgs.ScmCommandType.Update);
            }
        }

        /// <summary>
        /// Export the project repository to the specified path
        /// </summary>
        /// <param name="aContextId">The SourceControlManager context from which to export</param>
        /// <param name="aExportPath">The local export path where to put the files in</param>
        public void Export(long aContextId, string aExportPath)
        {
            long lExportedFiles = 0;
            // Copies the workspace folder tree to the export path; the copied-file count is
            // required by CopyRecursive but discarded.
            FileUtils.CopyRecursive(Client.WorkspacePath, aExportPath, null, ref lExportedFiles, false);
        }

        /// <summary>
        /// Checkout the project repository to the specified path
        /// </summary>
        /// <param name="aContextId">The SourceControlManager context from which to export</param>
        /// <param name="aWorkingCopyPath">The local export path where to put the files in</param>
        public void Checkout(long aContextId, string aWorkingCopyPath)
        {
            // Returns without doing anything when not connected, so no message is reported in that
            // case.
            if (!Client.Connected)
                return;

            ReportUsedWorkspace(aContextId, ProjectSettings.Depot, ClientName, aWorkingCopyPath);

            // Open files are reverted before the workspace is re-created for the new path, and
            // then a forced sync of that path follows.
            Client.RevertWorkspace();
            Client.CreateWorkspace(ProjectSettings.Depot.Trim(), ClientName, aWorkingCopyPath, false);
            Client.SyncDepot(new[] { aWorkingCopyPath }, -1, true);
        }

        /// <summary>
        /// Query the lock information about a specific file in the working copy
        /// that does not exist in the revision control repository
        /// </summary>
        /// <param name="aContextId">The SourceControlManager Context in which to
        /// get the lock information</param>
        /// <returns></returns>
        public ScmLockInformation GetLockInformation(long aContextId, string aRelativFilePath)
        {
            if (Client.Connected && !string.IsNullOrEmpty(Client.WorkspacePath))
            {
                // The relative path is added to the workspace path with no separator in between,
                // so it must start with one.
                List<PerforceClient.P4FileInfo> lFilesInfo = Client.GetFilesStat(new[] { Client.WorkspacePath + aRelativFilePath });
                // Only a single matching locked file yields a result, and the returned object has
                // no locker set. Every other case returns null.
                if (lFilesInfo.Count == 1 && lFilesInfo[0].Locked)
                {
                    var lockInformation = new ScmLockInformation();
                    return lockInformation;
                }
            }

            return null;
        }

        /// <summary>
        /// Query the lock information about all file in the given path and recursively
        /// if <paramref name="aRecursive"/> is specified. This is meant for
        /// finding unversioned locks (ScmLockInfo.NotInWorkingCopy flag)
        /// </summary>
        public Dictionary<string, ScmLockInformation> GetLockInformationForPath(long aContextId, string aRelativePath, bool aRecursive)
        {
            if (Client.Connected && !string.IsNullOrEmpty(Client.WorkspacePath))
            {
                // Example: workspace "C:\wc" and relative "\dir" give "C:\wc\dir", length 9.
                // Adding 1 skips the next separator, so "C:\wc\dir\a.txt" becomes the key "a.txt".
                string theFullPath = Client.WorkspacePath + aRelativePath;
                int lFolderPrefixLength = theFullPath.Length + 1;
                // The "\..." suffix always queries every file below the folder, at any depth.
                List<PerforceClient.P4FileInfo> lFilesInfo = Client.GetFilesStat(new[] { Client.WorkspacePath + aRelativePath + @"\..." });

                // Keys are compared without regard to case, so paths that differ only in case
                // share one entry.
                var lockInformation = new Dictionary<string, ScmLockInformation>(StringComparer.InvariantCultureIgnoreCase);

                foreach (PerforceClient.P4FileInfo fi in lFilesInfo)
                {
                    if (fi.Locked)
                    {
                        // Only locked files are included, and each entry's Locker is set to the
                        // file's owner.
                        string lLocalFile = fi.WorkingcopyFilename != string.Empty ? fi.WorkingcopyFilename : Client.ReplaceDepotWithWorkingPath(fi.DepotFilename);
                        lockInformation[lLocalFile.Substring(lFolderPrefixLength)] = new ScmLockInformation
                                                                                            {
                                                                                                Locker = fi.Owner
                                                                                            };
                    }
                }

                return lockInformation;
            }
            return null;
        }


        #region Log related code

        /// <summary>
        /// Returns a list of log entries of form ScmLogEntry
        /// containing informations about user, date and message
        /// </summary>
        /// <param name="aFiles"> filename of the resource </param>
        /// <param name="aFromRevision"> requested revision to start with </param>
        /// <param name="aLimit"> amount of log entries to be reved </param>
        /// <param name="aGetAffectedFiles"> if affectedFiles should also be retrived </param>
        public List<ScmLogEntry> GetLogEntries(long aContextId, List<string> aFiles, int aFromRevision, int aLimit, bool aGetAffectedFiles = true)
        {
            // Passes -1 as the end revision together with the limit. When there are no changes,
            // null is returned instead of an empty list.
            List<PerforceClient.P4ChangeEntry> lChanges = Client.GetChanges(aFiles.ToArray(), aFromRevision, -1, aLimit, true);
            if (lChanges.Count == 0)
                return null;

            List<ScmLogEntry> lScmLogEntries = new List<ScmLogEntry>();

            foreach (var lEntry in lChanges)
            {
                var lScmLogEntry = new ScmLogEntry();
                lScmLogEntry.Author = lEntry.User;
                lScmLogEntry.Message = lEntry.Description;
                // The change number is narrowed to int to serve as the log entry's revision.
                lScmLogEntry.Revision = (int)lEntry.Change;
                lScmLogEntry.Time = lEntry.Time;

                if (aGetAffectedFiles)
                    lScmLogEntry.ChangedFiles = Client.GetAffectedFilesOfChangeList(lScmLogEntry.Revision);

                lScmLogEntries.Add(lScmLogEntry);
            }

            return lScmLogEntries;
        }

        #endregion

        #region Status related code

        /// <summary>
        /// Local helper function to collect all local files currently known to the content. This function can also be used
        /// to collect information about other unmanaged content (external files, or files to be added to the content)
        /// </summary>
        private static bool LocalFilesCollector(FileSystemInfo aCurrentFile, object aUserData)
        {
            // Callback for RecurseDirectories; aUserData must be a CollectorDesc. Each local path
            // is turned into a depot path and compared with the changelist's files using the
            // default case-sensitive string.Compare.
            var lCollectorDesc = aUserData as CollectorDesc;

            string lFullFilename = aCurrentFile.FullName;
            lFullFilename = lFullFilename.CleanPathIfDirectory();
            string lDepotFile = lCollectorDesc.Client.ReplaceWorkingPathWithDepot(lFullFilename);

            if (lCollectorDesc.FilterFiles != null)
                foreach (string lCmp in lCollectorDesc.FilterFiles)
                {
                    if (string.Compare(lDepotFile, lCmp) == 0)
                    {
                        ScmFileInformation lInfo = new ScmFileInformation();
                        lInfo.WorkingCopyFullFilename = lFullFilename;
                        lInfo.WorkingCopyRevision = -1;
                        lInfo.Schedule = ScmSchedule.Added;
                        lInfo.ExistsInWorkingCopy = true;
                        lInfo.NodeKind = ScmNodeKind.File;
                        // A match is recorded as Added with revision -1, keyed by the lower-cased
                        // full filename as the depot entries are. Dictionary.Add throws if the same
                        // key was already collected.
                        lCollectorDesc.Elements.Add(lFullFilename.ToLower(), lInfo);
                        break;
                    }
                }

            // Returns false for every visited entry.
            return false;
        }

        /// <summary>
        /// Collect informations about locally known files from the Perforce server in this working directory
        /// </summary>
        /// <param name="aDictionary">The dictionary to put the information in</param>

        private void CollectLocalFileInformation(Dictionary<string, ScmFileInformation> aDictionary, ICollection<string> aPaths)
        {
            // The callback is static, so the client, the target dictionary and the changelist
            // files travel in a CollectorDesc.
            var lCollectorDesc = new CollectorDesc();
            lCollectorDesc.Client = Client;
            lCollectorDesc.Elements = aDictionary;

            // retrieve all files that have been added but not submitted (includes checkouts)
            if (mCurrentChangeList == null)
                QueryChangeList();

            // QueryChangeList above fills mCurrentChangeList, so the file list of the shared
            // changelist is always read here.
            lCollectorDesc.FilterFiles = mClient.QueryChangelist(mCurrentChangeList);

            // collect all files missing in the local content, but that are associated with the P4 client
            if (mCurrentChangeList != null)
            {
                foreach (string lPath in aPaths)
                {
                    // Each given path is walked with LocalFilesCollector to record local files
                    // that belong to the pending changelist.
                    FileUtils.RecurseDirectories(lPath, LocalFilesCollector, lCollectorDesc, false, true);
                }
            }

            // combination of old logic FilterFiles and ListDepot
            var lDepotFiles = Client.ListDepotFiles(aPaths.ToArray(), true, false);
            foreach (var fileInfo in lDepotFiles)
            {
                // Depot entries are keyed by the lower-cased working-copy filename, or for a file
                // that exists only on the server by its lower-cased derived local path. An entry the
                // collector made under that key is updated, otherwise a new one is added.
                var theCleanFile = (fileInfo.WorkingcopyFilename != string.Empty ? fileInfo.WorkingcopyFilename : Client.ReplaceDepotWithWorkingPath(fileInfo.DepotFilename)).ToLower();
                if (!aDictionary.TryGetValue(theCleanFile, out var lInfo))
                {
                    lInfo = new ScmFileInformation();
                    aDictionary.Add(theCleanFile, lInfo);
                }

                // An empty working-copy filename marks a file that exists only on the server; its
                // local path is then derived from the depot path.
                lInfo.ExistsInWorkingCopy = fileInfo.WorkingcopyFilename != string.Empty;
                if (!lInfo.ExistsInWorkingCopy)
                    lInfo.WorkingCopyFullFilename = Client.ReplaceDepotWithWorkingPath(fileInfo.DepotFilename);
                else
                    lInfo.WorkingCopyFullFilename = fileInfo.WorkingcopyFilename;
                lInfo.WorkingCopyRevision = fileInfo.WorkspaceRevision;
                lInfo.NodeKind = ScmNodeKind.File;
                // MapAction turns the server's open action into the tool's schedule value.
                lInfo.Schedule = MapAction(fileInfo.Action);
            }
        }

        /// <summary>
        /// Get information about all locally known files in the given paths from the Perforce server.
        /// </summary>
        /// <param name="aContextId">The SourceControlManager context id</param>
        /// <param name="aPaths">The paths to query status information for</param>
        public Dictionary<string, ScmFileInformation> GetLocalFileInformation(long aContextId, ICollection<string> aPaths)
        {
            // A new dictionary is filled on each call, so nothing is cached between queries.
            var lInformation = new Dictionary<string, ScmFileInformation>();
            CollectLocalFileInformation(lInformation, aPaths);
            return lInformation;
        }

        /// <summary>
        /// Get information about a single local file from the Perforce server.
        /// </summary>
        /// <param name="aContextId">The SourceControlManager context id</param>
        /// <param name="aFileName">The filename the query status information for. This is the
        /// full qualified filename</param>
        public ScmFileInformation GetLocalFileInformation(long aContextId, string aFileName)
        {
            // Only the first status entry is used; with none, null is returned.
            List<PerforceClient.P4FileInfo> lFileInfos = Client.GetFilesStat(new[] { aFileName });
            if (lFileInfos.Count == 0)
                return null;

            var lInfo = new ScmFileInformation();
            lInfo.ExistsInWorkingCopy = lFileInfos[0].WorkingcopyFilename != string.Empty;
            lInfo.WorkingCopyFullFilename = !lInfo.ExistsInWorkingCopy
                ? Client.ReplaceDepotWithWorkingPath(lFileInfos[0].DepotFilename)
                : lFileInfos[0].WorkingcopyFilename;
            lInfo.WorkingCopyRevision = lFileInfos[0].WorkspaceRevision;
            lInfo.NodeKind = ScmNodeKind.File;
            lInfo.Schedule = MapAction(lFileInfos[0].Action);
            // Counts as locked only when the lock owner is the user logged in through the client.
            lInfo.IsLocked = lFileInfos[0].Locked && lFileInfos[0].Owner == Client.UserName;

            return lInfo;
        }

        #endregion

        /// <summary>
        /// First determines which files of the working copy have been changed and then
        /// returns an array of full filenames including path.
        /// </summary>
        /// <param name="aContextId">The ID of the current source control context</param>
        /// <param name="aDirectory">only the modified files of this directory will be returned</param>
        /// <returns>An array of full filenames of the modified files</returns>
        public ICollection<string> GetModifiedFiles(long aContextId, string aDirectory)
        {
            string[] lDirectory = new string[1] { aDirectory };
            // Passes the single directory to the client's changed-file check and returns its list
            // unchanged.
            List<string> lFilesList = Client.CheckChangedFiles(lDirectory);

            return lFilesList;
        }

        #region Notifications

        private void NotifySourceControlInformation(long aCtxId, string[] aFiles,
            ScmActionNotificationEventArgs.ScmCommandType aCommandType)
        {

            // With no updated list, every event gets the plain Message type.
            NotifySourceControlInformation(aCtxId, aFiles, aCommandType, null);
        }


        private void NotifySourceControlInformation(long aCtxId, string[] aFiles,
            ScmActionNotificationEventArgs.ScmCommandType aCommandType, string[] aUpdatedFiles)
        {
            // Returns quietly when disconnected, without a workspace, or with no files.
            if (!Client.Connected || string.IsNullOrEmpty(Client.WorkspacePath) || aFiles == null || aFiles.Length == 0)
                return;

            var lFiles = new List<string>(aFiles.Length);
            var lLocalFiles = new Dictionary<string, PerforceClient.P4FileInfo>();

            foreach (var lFilename in aFiles)
            {
                // ignore files on the actual depot server; there's no status information for those
                if (lFilename.StartsWith("//"))
                    continue;

                lFiles.Add(lFilename);
                // A null placeholder makes sure every requested file gets an event, even if the
                // server returns no status for it.
                lLocalFiles[lFilename] = null;
            }

            var lP4FileInfos = Client.GetFilesStat(lFiles.ToArray());
            foreach (var lP4FileInfo in lP4FileInfos)
                lLocalFiles[lP4FileInfo.WorkingcopyFilename] = lP4FileInfo;

            foreach (var lFilename in lFiles)
            {
                PerforceClient.P4FileInfo lP4FileInfo;
                lLocalFiles.TryGetValue(lFilename, out lP4FileInfo);

                var lEvtArgs = new ScmActionNotificationEventArgs();

                lEvtArgs.IsBinary = true;
                lEvtArgs.CommandType = aCommandType;
                // When an updated list is given, only files found in it in lower case get a
                // message type set; the others keep the default.
                if (aUpdatedFiles == null || aUpdatedFiles.Length == 0)
                {
                    lEvtArgs.MessageType = ScmActionNotificationEventArgs.ScmMessageType.Message;
                }

                // was this file updated, and thus is as up-to-date as possible?
                else if (aUpdatedFiles.Contains(lFilename.ToLower()))
                {
                    lEvtArgs.MessageType = ScmActionNotificationEventArgs.ScmMessageType.Message;
                }

                // Without server status, the event carries the requested name, no lock, revision
                // -1 and the local file's last-write time.
                lEvtArgs.FullFilename = lP4FileInfo != null ? lP4FileInfo.WorkingcopyFilename : lFilename;
                lEvtArgs.HasLockInfo = lP4FileInfo != null ? lP4FileInfo.Locked : false;
                lEvtArgs.NodeKind = ScmNodeKind.File;
                lEvtArgs.Revision = lP4FileInfo != null ? lP4FileInfo.WorkspaceRevision : -1;
                lEvtArgs.LockCreationTime = lP4FileInfo != null ? lP4FileInfo.FileModificationTime : System.IO.File.GetLastWriteTime(lFilename);
                SourceControlManager.Instance.RaiseNotificationEvent(aCtxId, lEvtArgs);
            }
        }

        #endregion

        /// <summary>
        /// Returns the currently cached provider-specific project configuration.
        /// </summary>
        /// <returns>The project configuration.</returns>
        public IScmProjectConfiguration GetProjectConfiguration()
        {
            // Returns the same settings object the provider holds, not a copy.
            return mProjectSettings;
        }

        /// <summary>
        /// Lists files in the depot relative to the depot path.
        /// </summary>
        /// <param name="aContextId">SourceControlManager context.</param>
        /// <param name="aRelativePath">Path in the depot</param>
        /// <param name="aRecursive">Lists also files in sub directories.</param>
        /// <returns>List of files existing in the depot.</returns>
        public List<ScmRemoteFileInformation> ListFiles(long aContextId, string aRelativePath, bool aRecursive)
        {
            var theFileList = new List<ScmRemoteFileInformation>();
            // Lists below the depot root, or below root + relative path + "/". Each result's
            // relative name is its depot filename with the depot prefix removed.
            var theFiles = Client.ListDepotFiles(new[] { Client.Depot + (string.IsNullOrEmpty(aRelativePath) ? string.Empty : aRelativePath + "/") }, true, aRecursive);
            // An empty list, not null, is returned when nothing matches.
            if (theFiles.Count == 0)
                return theFileList;

            foreach (var theFile in theFiles)
            {
                var theRemoteFileInformation = new ScmRemoteFileInformation
                                                   {
                                                       IsLocked = theFile.Locked,
                                                       RelativeFilename = theFile.DepotFilename.Substring(Client.Depot.Length)
                                                   };

                theFileList.Add(theRemoteFileInformation);
            }

            return theFileList;
        }

        /// <summary>
        /// Deletes locks in the depot.
        /// </summary>
        /// <param name="aContextId">Context id of operation.</param>
        /// <param name="aFiles">Relative file paths of files being locked</param>
        public void RemoteBreakLocks(long aContextId, ICollection<string> aFiles)
        {
            // Expects paths relative to the depot root, as BreakLocks produces them; folder
            // entries are dropped first.
            if (aFiles.Count == 0)
                return;

            string[] lFiles = FilterFiles(aFiles);
            if (lFiles.Length == 0)
                return;

            for (int i = 0; i < lFiles.Length; i++)
            {
                // The array is changed in place, so the later notification receives the full depot
                // paths.
                lFiles[i] = Client.Depot + lFiles[i];
            }

            //First we sort them out by the users
            var theFilesList = Client.GetFilesStat(lFiles);

            var userDictionary = new Dictionary<string, List<PerforceClient.P4FileInfo>>();

            foreach (var lDepotFile in theFilesList)
            {
                if (string.IsNullOrEmpty(lDepotFile.Owner))
                    continue;

                List<PerforceClient.P4FileInfo> theUserRelatedFilesList;
                if (!userDictionary.TryGetValue(lDepotFile.Owner, out theUserRelatedFilesList))
                {
                    theUserRelatedFilesList = new List<PerforceClient.P4FileInfo>();
                    userDictionary[lDepotFile.Owner] = theUserRelatedFilesList;
                }
                theUserRelatedFilesList.Add(lDepotFile);
            }

            //UnLock the files for each user
            foreach (var userDictionaryEntry in userDictionary)
            {
                // Reports per owner how many locked files are about to be released.
                SourceControlManager.Instance.ReportMessage(aContextId,
                    ApplicationManifest.Instance.TextRepository.LocalizeString(
                        "Elravo.SourceControl.Perforce.Messages.BreakLockForUser",
                        userDictionaryEntry.Value.Count,
                        userDictionaryEntry.Key),
                    LogEntryType.Message, true);

                //is it the current user who has created the lock?
                if (Client.UserName != userDictionaryEntry.Key)
                {
                    //no? try to impersonate
                    if (HasSuperUserRights(aContextId).Verify("Cannot impersonate, no perforce super-user! Inform Robin!"))
                    {
                        //we got the right to imitate the user
                        Client.ImpersonateUser(userDictionaryEntry.Key);
                    }
                }

                //this fails if not having SuperUser rights
                //(AND is required for the client to have full access to the depot root)
                IEnumerable<string> lLockedFiles = userDictionaryEntry.Value.Select(currEntry => currEntry.DepotFilename);
                // The client and host of the owner's first file are used for all of that owner's
                // files, so locks held through different clients of one user share one revert
                // call.
                string lClient = userDictionaryEntry.Value.First().Client;
                string theHostName = Client.GetHostName(userDictionaryEntry.Key, lClient);
                // Reverting the opened files releases their locks on the server.
                Client.RevertFiles(lLockedFiles.ToArray(), true, lClient, userDictionaryEntry.Key, theHostName);
            }

            NotifySourceControlInformation(aContextId, lFiles,
                ScmActionNotificationEventArgs.ScmCommandType.Unlock);
        }

        /// <summary>
        /// Resolves a P4 variable from the environment, the P4CONFIG file or the registry.
        /// The resolved value is cached.
        /// </summary>
        /// <param name="aName">The variable name</param>
        public string GetVariable(string aName)
        {
            // we actually need to cache this information
            if (mVariableCache.TryGetValue(aName, out var lValue))
                return lValue;

            // Check the environment variables first.
            lValue = Environment.GetEnvironmentVariable(aName);
            // P4CONFIG itself is never looked up in a config file, which keeps the recursive call
            // below from looping.
            if (string.IsNullOrEmpty(lValue) && aName != "P4CONFIG")
            {
                Action lAction = null;
                var lP4ConfigFile = this.GetVariable("P4CONFIG");
                if (!string.IsNullOrEmpty(lP4ConfigFile) && File.Exists(lP4ConfigFile))
                {
                    // The lambda writes the captured lValue, so a value found in the config file
                    // is visible after the call.
                    lAction = () => {
                        string lP4Config = File.ReadAllText(lP4ConfigFile);
                        var lP4Properties = new PropertyDictionary(lP4Config);
                        lValue = lP4Properties[aName];
                    };

                    // Errors while reading or parsing the config file are handled by DoGracefully;
                    // lValue then stays empty and the registry is tried.
                    DebugUtils.DoGracefully(lAction);
                }
            }

            // Then the HKEY_CURRENT_USER registry.
            if (string.IsNullOrEmpty(lValue))
            {
                lValue = GetRegistryValue(aName);
            }

            // Trimmed and cached even when empty, so a missing variable is not searched again
            // until mVariableCache is cleared.
            lValue = (lValue ?? string.Empty).Trim();
            mVariableCache[aName] = lValue;
            return lValue;
        }


        /// <summary>
        /// Gets the variable value from the Perforce environment in the registry.
        /// Environment variables in the value are expanded.
        /// </summary>
        /// <param name="aName">Name of the variable</param>
        /// <returns>The variable value</returns>
        private string GetRegistryValue(string aName)
        {
            // The name is upper-cased, and the current-user key is read first.
            string lValue = RegistryUtils.GetRegistryObject(Microsoft.Win32.Registry.CurrentUser, @"Software\Perforce\Environment", aName.ToUpperInvariant()) as string;

            // If it is missing then try the HKEY_LOCAL_MACHINE registry.
            if (string.IsNullOrEmpty(lValue))
            {
                // The local-machine key is read through the 32-bit registry view.
                lValue = RegistryUtils.GetRegistryObjectEx(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Perforce\Environment", aName.ToUpperInvariant(),
                                                           RegistryUtils.RegWow64Options.RegWOW64_32Key) as string;
            }

            if (!string.IsNullOrEmpty(lValue))
            {
                // References such as %USERPROFILE% in a registry value are expanded to their
                // current environment values.
                lValue = Environment.ExpandEnvironmentVariables(lValue);
            }

            lValue = lValue ?? string.Empty;

            return lValue;
        }

        /// <summary>
        /// If current project settings demand it, uses workspace created by
        /// explicit perforce variables.
        /// </summary>
        private bool NeedsExplicitClientName
        {
            // An explicit workspace from the P4 environment is needed when the project uses the
            // standard workspace and the "p4projectworkspace" switch is not given.
            get { return mProjectSettings.UseStandardWorkspace && !CommandLineParams.HasSwitch("p4projectworkspace"); }
        }

        private string GetExplicitClientName()
        {
            // P4CLIENT is only consulted when an explicit workspace is needed; otherwise the
            // result is empty and ClientName falls back to a generated name.
            if (NeedsExplicitClientName)
                return this.GetVariable("P4CLIENT");

            return string.Empty;
        }

        private string[] FilterFiles(ICollection<string> aFiles)
        {
            var lFileList = new List<string>();
            foreach (string lFilename in aFiles)
            {
                // Any entry not ending in the platform directory separator counts as a file;
                // FilterFolders below uses the same test the other way round.
                if (!lFilename.EndsWith(Path.DirectorySeparatorChar + ""))
                    lFileList.Add(lFilename);
            }

            return lFileList.ToArray();
        }

        private string[] FilterFolders(ICollection<string> aFiles)
        {
            var lFileList = new List<string>();
            foreach (string lFilename in aFiles)
            {
                if (lFilename.EndsWith(Path.DirectorySeparatorChar + ""))
                    lFileList.Add(lFilename);
            }

            return lFileList.ToArray();
        }

        /// <summary>
        /// Outlined client name
        /// </summary>
        /// <returns></returns>
        private string GetClientName(string aUserProjectToken, string aUserName)
        {
            // Format arguments: {0} is the user-project token, {1} the login name, {2}
            // Environment.UserName and {3} the machine name. A server-supplied pattern overrides
            // the built-in default.
            try
            {
                string theSystemUserName = Environment.UserName;
                string theMachineName = NetUtils.GetMachineName();

                string theClientNamePattern = AwsConnector.Instance.GetServerProperty("P4.WorkspaceNamePattern");
                if (string.IsNullOrWhiteSpace(theClientNamePattern))
                    theClientNamePattern = "elravo:draft_client_{1}_{0}";

                // The token is always part of the name: a pattern such as "ws_{1}" becomes
                // "ws_{1}_{0}", so user "u1" and token "P7" give "ws_u1_P7".
                if (theClientNamePattern.IndexOf("{0}") < 0)
                    theClientNamePattern += "_{0}";

                // '@' and '#' are removed from the pattern because Perforce reads them as revision
                // specifiers in names. The arguments are inserted unchanged.
                theClientNamePattern = theClientNamePattern.Replace("@", "").Replace("#", "");

                return string.Format(theClientNamePattern, aUserProjectToken, aUserName, theSystemUserName, theMachineName);
            }
            catch
            {
                // Any failure, such as an unreachable property lookup or a malformed pattern,
                // falls back to the built-in pattern with only user and token.
                return string.Format("elravo:draft_client_{1}_{0}", aUserProjectToken, aUserName);
            }
        }

        private void SplitHostPort(string aHostPort, out string aHost, out string aPort)
        {
            // An empty string gives empty host and port. Split always returns at least one
            // element, so any other input takes the first field as host. The port is used only
            // when there are exactly two fields; otherwise it is Perforce's default 1666.
            if (aHostPort != string.Empty)
            {
                string[] splittedFields = aHostPort.Split(':');
                if (splittedFields.Length > 0)
                {
                    aHost = splittedFields[0];
                    aPort = (splittedFields.Length == 2) ? splittedFields[1] : "1666";
                    return;
                }
            }
            aHost = string.Empty;
            aPort = string.Empty;
        }

        private ScmSchedule MapAction(string aAction)
        {
            // Both halves of a move map to Conflicted. Any other action, including "edit" and
            // null, maps to Modified.
            switch (aAction)
            {
                case "add":
                    return ScmSchedule.Added;
                case "delete":
                    return ScmSchedule.Deleted;
                case "move/add":
                    return ScmSchedule.Conflicted;
                case "move/delete":
                    return ScmSchedule.Conflicted;
                default:
                    return ScmSchedule.Modified;
            }
        }

        #endregion


        /// <summary>
        /// State handed to the static LocalFilesCollector through RecurseDirectories' user-data
        /// argument.
        /// </summary>
        private class CollectorDesc
        {
            public PerforceClient Client;
            public Dictionary<string, ScmFileInformation> Elements;

            /// <summary>
            /// Depot paths of the files in the pending changelist; a local file is recorded only if
            /// its depot path matches one of them.
            /// </summary>
            public string[] FilterFiles;
        }
    }
}
