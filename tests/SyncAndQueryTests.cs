/*
 * Exercises the provider against a depot seeded by the super user mAlice with two submitted files,
 * one of them in a subfolder. Tests then act as that user or log in as bob with a separate working
 * copy under the depot root. They cover full and partial updates, export, checkout to a new path,
 * change history, local file status and detection of edited files. After seeding, the constructor
 * points the shared manager's WorkingCopyPath at bob's copy and clears its notifications, so only
 * events raised by the test itself are checked.
 */
using System;
using System.IO;
using System.Linq;
using Elravo.SourceControl.Perforce;
using Elravo.SourceControl.Shared;
using Xunit;

namespace P4SourceControlProvider.Tests
{
	public class SyncAndQueryTests : IDisposable
	{
		readonly TestDepot mDepot = new TestDepot();
		readonly P4ProviderImpl mAlice;
		readonly string mBobCopy;

		public SyncAndQueryTests()
		{
			// Seeding runs while the manager's working copy is still the depot's own, so the files
			// land in mDepot.WorkingCopy.
			mAlice = mDepot.LoggedIn();
			mDepot.Submitted(mAlice, "a.txt", "sub/b.txt");
			mBobCopy = Path.Combine(mDepot.Root, "bob");
			TestDepot.Manager.WorkingCopyPath = mBobCopy;
			TestDepot.Manager.Notifications.Clear();
		}

		public void Dispose() { mDepot.Dispose(); }

		string Bob(string aName) { return Path.Combine(mBobCopy, aName); }

		[Fact]
		public void UpdateWorkingCopyFetchesEveryFile()
		{
			mDepot.LoggedIn("bob", "pw").UpdateWorkingCopy(1, mBobCopy);
			Assert.True(File.Exists(Bob("a.txt")));
			Assert.True(File.Exists(Bob("sub/b.txt")));
		}

		[Fact]
		public void UpdateFilesAndFoldersFetchesTheGivenItems()
		{
			var lBob = mDepot.Provider();
			Assert.True(lBob.Login(1, "bob", "pw"));
			// The folder is passed with a trailing separator, and the test expects everything
			// under it to be fetched along with the single file.
			lBob.UpdateFilesAndFolders(1, new[] { Bob("a.txt"), Bob("sub") + Path.DirectorySeparatorChar }, mBobCopy);
			Assert.True(File.Exists(Bob("a.txt")));
			Assert.True(File.Exists(Bob("sub/b.txt")));
			var lEvents = TestDepot.Manager.Notifications;
			Assert.All(lEvents, e => Assert.Equal(ScmActionNotificationEventArgs.ScmCommandType.Update, e.CommandType));
			// Every notification must be an Update; the event for a.txt and the final event are
			// both expected to be plain messages rather than errors.
			Assert.Equal(ScmActionNotificationEventArgs.ScmMessageType.Message, lEvents.First(e => e.FullFilename == Bob("a.txt")).MessageType);
			Assert.Equal(ScmActionNotificationEventArgs.ScmMessageType.Message, lEvents.Last().MessageType);
		}

		[Fact]
		public void ExportCopiesTheWorkspace()
		{
			string lExport = Path.Combine(mDepot.Root, "export");
			mAlice.Export(1, lExport);
			Assert.Equal("content", File.ReadAllText(Path.Combine(lExport, "sub", "b.txt")));
		}

		[Fact]
		public void CheckoutMovesTheWorkspaceAndSyncs()
		{
			string lCopy = Path.Combine(mDepot.Root, "second");
			mAlice.Checkout(1, lCopy);
			Assert.Equal(lCopy, mAlice.Client.WorkspacePath);
			Assert.True(File.Exists(Path.Combine(lCopy, "sub", "b.txt")));
			// Moving the workspace is expected to log a message whose text begins with the
			// workspace-creation key.
			Assert.StartsWith("Elravo.SourceControl.Perforce.Messages.CreateWorkspace", mDepot.LastMessage(LogEntryType.Message));
		}

		[Fact]
		public void LogEntriesListTheChangesWithTheirFiles()
		{
			// The one change found for a.txt lists both files because Submitted commits them in a
			// single call; a file never submitted yields null rather than an empty list.
			var lEntry = mAlice.GetLogEntries(1, new[] { Path.Combine(mDepot.WorkingCopy, "a.txt") }.ToList(), 0, 10).Single();
			Assert.Equal("alice", lEntry.Author);
			Assert.Equal("submitted", lEntry.Message.Trim());
			Assert.Equal(new[] { "//depot/main/a.txt", "//depot/main/sub/b.txt" }, lEntry.ChangedFiles);
			Assert.Null(mAlice.GetLogEntries(1, new[] { Path.Combine(mDepot.WorkingCopy, "none.txt") }.ToList(), 0, 10));
		}

		[Fact]
		public void LocalFileInformationCoversServerAndPendingFiles()
		{
			// The working copy is switched back so that c.txt is written and submitted from the
			// super user's copy. It is then switched to a new path before bob logs in.
			TestDepot.Manager.WorkingCopyPath = mDepot.WorkingCopy;
			mDepot.Submitted(mAlice, "c.txt");
			string lCopy = Path.Combine(mDepot.Root, "Bob");
			TestDepot.Manager.WorkingCopyPath = lCopy;
			var lBob = mDepot.LoggedIn("bob", "pw");
			string lNew = Path.Combine(lCopy, "new.txt");
			File.WriteAllText(lNew, "new");
			lBob.AddFiles(1, new[] { lNew });
			// Server files that bob has not synced are expected with ExistsInWorkingCopy false,
			// while the newly added file is scheduled as Added.
			var lInfo = lBob.GetLocalFileInformation(1, new[] { lCopy });
			Assert.Equal(ScmSchedule.Added, lInfo.Values.Single(i => i.WorkingCopyFullFilename == lNew).Schedule);
			Assert.False(lInfo.Values.Single(i => i.WorkingCopyFullFilename == Path.Combine(lCopy, "a.txt")).ExistsInWorkingCopy);
			Assert.False(lInfo.Values.Single(i => i.WorkingCopyFullFilename == Path.Combine(lCopy, "c.txt")).ExistsInWorkingCopy);
		}

		[Fact]
		public void ModifiedFilesAreThoseChangedWithoutBeingOpened()
		{
			string lFile = Path.Combine(mDepot.WorkingCopy, "a.txt");
			// Setting Normal attributes clears any read-only flag so the write succeeds; since the
			// file is changed without being opened, it should be reported as modified.
			File.SetAttributes(lFile, FileAttributes.Normal);
			File.WriteAllText(lFile, "changed");
			Assert.Equal(new[] { lFile }, mAlice.GetModifiedFiles(1, mDepot.WorkingCopy));
		}
	}
}
