/*
 * Stand-in for the host authoring tool's source-control contracts (Elravo.SourceControl.Shared):
 * the provider handle and provider interface it loads, the data it exchanges with a provider, and
 * the SourceControlManager that collects reported messages and notification events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Elravo.SourceControl.Shared
{
	[Flags]
	public enum SupportedActions
	{
		None = 0,
		AddToSourceControl = 1 << 0,
		CheckOut = 1 << 1,
		Revert = 1 << 2,
		Diff = 1 << 3,
		Pull = 1 << 4,
		History = 1 << 5,
		Submit = 1 << 6,
		AskBeforeActions = 1 << 7,
		CreateWorkspace = 1 << 8,
		CreateExcludeFiles = 1 << 9
	}

	public class ScmProviderInfo
	{
		public int SortOrder { get; set; }
		public Guid ProviderGuid { get; set; }
		public string Techname { get; set; }
		public string DisplayNameLid { get; set; }
		public string RemoteUrlLabelLid { get; set; }
		public SupportedActions SupportedActions { get; set; }
		public bool HasConfiguration { get; set; }
		public bool RequiresCredentials { get; set; }
	}

	/// <summary>The serialized project settings of a provider, as the host stores them.</summary>
	public interface IScmProjectConfiguration : IDisposable
	{
		string CombineSettingsToBlob();
		void InitializeModelFromBlob(string aBlob);
	}

	/// <summary>The settings model that a provider's configuration view model edits.</summary>
	public interface IScpSettingsModel : IScmProjectConfiguration, INotifyPropertyChanged
	{
	}

	public abstract class ScmProviderHandle
	{
		public abstract void SetupResources(System.Windows.FrameworkElement aFrameworkElement);
		public abstract ScmProviderInfo GetInfo();
		public abstract bool Initialize();
		public abstract IScmProvider CreateProvider(IScpSettingsModel aProjectConfiguration);
		public abstract ViewModels.ScpProjectConfigurationViewModel CreateProjectConfigurationViewModel();
	}

	public interface IScmProvider : IDisposable
	{
		bool Login(long aContextId, string aForcedUserName, string aForcedPassword);
		string FormatException(Exception aScmException);
		void Startup();
		void Shutdown();
		void CreateRemoteRepository(long aContextId, string aMessage);
		void RemoveRemoteRepository(long aContextId, string aMessage);
		string GetAutomaticWorkingCopyPath();
		bool HasSuperUserRights(long aContextId);
		bool DoesRepositoryPathExist(long aContextId);
		bool IsBusy();
		void AddFiles(long aContextId, ICollection<string> aFiles);
		void MoveFiles(long aContextId, IList<string> aFromFiles, IList<string> aToFiles);
		void DeleteFiles(long aContextId, ICollection<string> aFiles, string aMessage);
		void LockFiles(long aContextId, ICollection<string> aFiles, string aComment);
		void BreakLocks(long aContextId, ICollection<string> aFiles);
		void RemoteBreakLocks(long aContextId, ICollection<string> aFiles);
		void RevertFiles(long aContextId, ICollection<string> aFiles);
		void Rollback(long aContextId, int aRevision, ICollection<string> aFilesOrPaths);
		void CommitFiles(long aContextId, ICollection<string> aFiles, string aMessage);
		void UpdateWorkingCopy(long aContextId, string aWorkingCopyPath);
		void UpdateFilesAndFolders(long aContextId, ICollection<string> aItems, string aWorkingCopyPath);
		void Export(long aContextId, string aExportPath);
		void Checkout(long aContextId, string aWorkingCopyPath);
		ScmLockInformation GetLockInformation(long aContextId, string aRelativFilePath);
		Dictionary<string, ScmLockInformation> GetLockInformationForPath(long aContextId, string aRelativePath, bool aRecursive);
		List<ScmLogEntry> GetLogEntries(long aContextId, List<string> aFiles, int aFromRevision, int aLimit, bool aGetAffectedFiles = true);
		Dictionary<string, ScmFileInformation> GetLocalFileInformation(long aContextId, ICollection<string> aPaths);
		ScmFileInformation GetLocalFileInformation(long aContextId, string aFileName);
		ICollection<string> GetModifiedFiles(long aContextId, string aDirectory);
		IScmProjectConfiguration GetProjectConfiguration();
		List<ScmRemoteFileInformation> ListFiles(long aContextId, string aRelativePath, bool aRecursive);
	}

	public enum LogEntryType { Message, Info, Error }

	public enum ScmNodeKind { None, File }

	public enum ScmSchedule { Normal, Added, Deleted, Modified, Conflicted }

	public class ScmFileInformation
	{
		public string WorkingCopyFullFilename { get; set; }
		public int WorkingCopyRevision { get; set; }
		public ScmSchedule Schedule { get; set; }
		public bool ExistsInWorkingCopy { get; set; }
		public ScmNodeKind NodeKind { get; set; }
		public bool IsLocked { get; set; }
	}

	public class ScmLockInformation
	{
		public string Locker { get; set; }
	}

	public class ScmLogEntry
	{
		public string Author { get; set; }
		public string Message { get; set; }
		public int Revision { get; set; }
		public DateTime Time { get; set; }
		public List<string> ChangedFiles { get; set; }
	}

	public class ScmRemoteFileInformation
	{
		public bool IsLocked { get; set; }
		public string RelativeFilename { get; set; }
	}

	public class ScmActionNotificationEventArgs : EventArgs
	{
		public enum ScmCommandType { Add, Delete, Lock, Unlock, Commit, Update }
		public enum ScmMessageType { None, Message, Error }

		public bool IsBinary { get; set; }
		public ScmCommandType CommandType { get; set; }
		public ScmMessageType MessageType { get; set; }
		public string FullFilename { get; set; }
		public bool HasLockInfo { get; set; }
		public ScmNodeKind NodeKind { get; set; }
		public int Revision { get; set; }
		public DateTime LockCreationTime { get; set; }
	}

	/// <summary>A message a provider reported in a context.</summary>
	public class ScmReportedMessage
	{
		public long ContextId;
		public string Text;
		public LogEntryType Type;
	}

	/// <summary>
	/// The host's source-control state: the open project's token and working copy, and what the
	/// provider reports. Messages and notification events are kept so that a caller can read them.
	/// </summary>
	public class SourceControlManager
	{
		public static SourceControlManager Instance { get; } = new SourceControlManager();

		public string UserProjectToken { get; set; }
		public string WorkingCopyPath { get; set; }

		public List<ScmReportedMessage> Messages { get; } = new List<ScmReportedMessage>();
		public List<ScmActionNotificationEventArgs> Notifications { get; } = new List<ScmActionNotificationEventArgs>();

		public event EventHandler<ScmActionNotificationEventArgs> Notification;

		public void ReportMessage(long aContextId, string aText, LogEntryType aType, bool aShowInLog)
		{
			Messages.Add(new ScmReportedMessage { ContextId = aContextId, Text = aText, Type = aType });
			if (aShowInLog)
				Console.Error.WriteLine("[{0}] {1}", aType, aText);
		}

		public void RaiseNotificationEvent(long aContextId, ScmActionNotificationEventArgs aArgs)
		{
			Notifications.Add(aArgs);
			Notification?.Invoke(this, aArgs);
		}
	}
}
