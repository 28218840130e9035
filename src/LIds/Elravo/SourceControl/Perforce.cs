/*
 * Groups message keys as string constants, one nested static class per area of the Perforce
 * integration plus top-level keys for general failures. Each value is
 * "Elravo.SourceControl.Perforce." followed by the nested class name, if any, and the constant
 * name. The settings view model passes such keys to the text repository for localization, and its
 * validators return several of these same strings written out as literals.
 */
using System;

namespace LIds.Elravo.SourceControl
{
	/// <summary>
	/// These are const fields, so their values are compiled into every referencing assembly, and
	/// changing a value requires rebuilding those consumers as well.
	/// </summary>
	public static class Perforce
	{
		#region namespaces
		public static class Client
		{
			public const String Empty = "Elravo.SourceControl.Perforce.Client.Empty";
		}

		/// <summary>
		/// ValidateDepot checks its keys in this order, and the first failure wins: Empty (null,
		/// empty or under three characters), MustHaveDoubleSlash, ForbiddenChars, ForcedPrefixFail,
		/// then FolderRequired. The validator writes these strings as literals, so a key renamed
		/// here must be renamed there too.
		/// </summary>
		public static class Depot
		{
			public const String Description = "Elravo.SourceControl.Perforce.Depot.Description";
			public const String Caption = "Elravo.SourceControl.Perforce.Depot.Caption";
			/// <summary>
			/// Returned for any depot shorter than three characters, not only for an empty one.
			/// </summary>
			public const String Empty = "Elravo.SourceControl.Perforce.Depot.Empty";
			public const String MustHaveDoubleSlash = "Elravo.SourceControl.Perforce.Depot.MustHaveDoubleSlash";
			public const String ForbiddenChars = "Elravo.SourceControl.Perforce.Depot.ForbiddenChars";
            /// <summary>
            /// Returned only when the server forces the depot prefix and the depot does not start
            /// with it.
            /// </summary>
            public const String ForcedPrefixFail = "Elravo.SourceControl.Perforce.Depot.ForcedPrefixFail";
            /// <summary>
            /// Returned when no slash follows the depot name, or when that slash is the last
            /// character, as in "//depot/".
            /// </summary>
            public const String FolderRequired = "Elravo.SourceControl.Perforce.Depot.FolderRequired";
        }

		public static class EnterCredentials
		{
			public const String Title = "Elravo.SourceControl.Perforce.EnterCredentials.Title";
			public const String Description = "Elravo.SourceControl.Perforce.EnterCredentials.Description";
		}

		/// <summary>
		/// ValidateHostPort returns Empty both for blank input and when the parsed address has no
		/// host. It returns InvalidPortnumber when a colon follows the first character and the
		/// parsed port lies outside 1 to 65535, and InvalidHostPort when the Uri constructor
		/// throws. The validator uses literal copies of these strings.
		/// </summary>
		public static class HostPort
		{
			public const String Description = "Elravo.SourceControl.Perforce.HostPort.Description";
			public const String Caption = "Elravo.SourceControl.Perforce.HostPort.Caption";
			public const String Empty = "Elravo.SourceControl.Perforce.HostPort.Empty";
			public const String InvalidHostPort = "Elravo.SourceControl.Perforce.HostPort.InvalidHostPort";
			public const String InvalidPortnumber = "Elravo.SourceControl.Perforce.HostPort.InvalidPortnumber";
			/// <summary>
			/// Follows the same key pattern as its neighbours, so its text entry is found by this
			/// exact string.
			/// </summary>
			public const String MustContainColon = "Elravo.SourceControl.Perforce.HostPort.MustContainColon";
		}

		public static class HostPortDepot
		{
			public const String Caption = "Elravo.SourceControl.Perforce.HostPortDepot.Caption";
		}

		public static class Messages
		{
			public const String BreakLockForUser = "Elravo.SourceControl.Perforce.Messages.BreakLockForUser";
			public const String CreateWorkspace = "Elravo.SourceControl.Perforce.Messages.CreateWorkspace";
		}

		/// <summary>
		/// Each key sits under the UnableToCreateWorkspace group, so all of them share that middle
		/// segment of the key.
		/// </summary>
		public static class UnableToCreateWorkspace
		{
			public const String UnableToCreateFolder = "Elravo.SourceControl.Perforce.UnableToCreateWorkspace.UnableToCreateFolder";
			public const String ClientSpecInconsistent = "Elravo.SourceControl.Perforce.UnableToCreateWorkspace.ClientSpecInconsistent";
			public const String RootPathNotSet = "Elravo.SourceControl.Perforce.UnableToCreateWorkspace.RootPathNotSet";
			public const String WrongWorkspaceHostName = "Elravo.SourceControl.Perforce.UnableToCreateWorkspace.WrongWorkspaceHostName";
			public const String RootPathNotAccepted = "Elravo.SourceControl.Perforce.UnableToCreateWorkspace.RootPathNotAccepted";
			public const String FetchFormException = "Elravo.SourceControl.Perforce.UnableToCreateWorkspace.FetchFormException";
			public const String UnsupportedSubmitOptions = "Elravo.SourceControl.Perforce.UnableToCreateWorkspace.UnsupportedSubmitOptions";
		}

		public static class UseStandardWorkspace
		{
			public const String Description = "Elravo.SourceControl.Perforce.UseStandardWorkspace.Description";
			public const String Caption = "Elravo.SourceControl.Perforce.UseStandardWorkspace.Caption";
		}
		#endregion

		/// <summary>
		/// Top-level keys have no group segment; their values are the common prefix followed
		/// directly by the constant name.
		/// </summary>
		public const String DisplayName = "Elravo.SourceControl.Perforce.DisplayName";
		public const String ExceptionTitle = "Elravo.SourceControl.Perforce.ExceptionTitle";
		public const String AccessFailure = "Elravo.SourceControl.Perforce.AccessFailure";
		public const String UserCantLogin = "Elravo.SourceControl.Perforce.UserCantLogin";
		public const String P4PortMissing = "Elravo.SourceControl.Perforce.P4PortMissing";
		public const String MissingP4Client = "Elravo.SourceControl.Perforce.MissingP4Client";
		public const String WrongUserName = "Elravo.SourceControl.Perforce.WrongUserName";
		public const String WrongHostName = "Elravo.SourceControl.Perforce.WrongHostName";
		public const String WrongHostPort = "Elravo.SourceControl.Perforce.WrongHostPort";
		public const String CommandException = "Elravo.SourceControl.Perforce.CommandException";
		public const String ServerInvalid = "Elravo.SourceControl.Perforce.ServerInvalid";
		public const String UnableToConnectToServer = "Elravo.SourceControl.Perforce.UnableToConnectToServer";
		public const String UnableToImpersonate = "Elravo.SourceControl.Perforce.UnableToImpersonate";
		public const String UnableToImpersonateException = "Elravo.SourceControl.Perforce.UnableToImpersonateException";
		public const String SyncFailedWithException = "Elravo.SourceControl.Perforce.SyncFailedWithException";
		public const String EditFailedWithException = "Elravo.SourceControl.Perforce.EditFailedWithException";
		public const String DeleteFailedWithException = "Elravo.SourceControl.Perforce.DeleteFailedWithException";
		public const String AddFilesFailedWithException = "Elravo.SourceControl.Perforce.AddFilesFailedWithException";
		public const String MoveFilesFailedWithException = "Elravo.SourceControl.Perforce.MoveFilesFailedWithException";
		public const String RevertFailedWithException = "Elravo.SourceControl.Perforce.RevertFailedWithException";
		public const String LockFailedWithException = "Elravo.SourceControl.Perforce.LockFailedWithException";
		public const String UnlockFailedWithException = "Elravo.SourceControl.Perforce.UnlockFailedWithException";
		public const String SubmitFailedWithException = "Elravo.SourceControl.Perforce.SubmitFailedWithException";
		public const String ChangelistModificationFailedWithException = "Elravo.SourceControl.Perforce.ChangelistModificationFailedWithException";
		public const String ChangeListInvalid = "Elravo.SourceControl.Perforce.ChangeListInvalid";
		public const String ConnectionStateInvalid = "Elravo.SourceControl.Perforce.ConnectionStateInvalid";
	}
}
