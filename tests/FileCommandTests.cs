/*
 * Runs the provider's file commands end to end against a throwaway test depot. Each test logs in
 * through TestDepot, writes files into the working copy and runs add, lock, commit, move, delete,
 * revert, rollback or repository commands. It then checks the file schedules, listings and lock
 * data, and the notifications recorded on the static TestDepot.Manager. xUnit builds a new class
 * instance for each test, so every test gets its own TestDepot, which Dispose releases afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Elravo.SourceControl.Shared;
using Xunit;

namespace P4SourceControlProvider.Tests
{
	public class FileCommandTests : IDisposable
	{
		readonly TestDepot mDepot = new TestDepot();

		public void Dispose() { mDepot.Dispose(); }

		/// <summary>
		/// Reads the schedule through GetLocalFileInformation, which returns null for files that
		/// are not opened (see the revert and delete tests), so calling this on such a file throws
		/// instead of returning a schedule.
		/// </summary>
		ScmSchedule Schedule(Elravo.SourceControl.Perforce.P4ProviderImpl aProvider, string aFile)
		{
			return aProvider.GetLocalFileInformation(1, aFile).Schedule;
		}

		[Fact]
		public void AddOpensTheFileAndNotifies()
		{
			var lProvider = mDepot.LoggedIn();
			string lFile = mDepot.Write("a.txt");
			lProvider.AddFiles(1, new[] { lFile });
			Assert.Equal(ScmSchedule.Added, Schedule(lProvider, lFile));
			// Single() requires exactly one recorded notification, so login and writing the file
			// must not raise any; only the add may.
			var lEvent = TestDepot.Manager.Notifications.Single();
			Assert.Equal(ScmActionNotificationEventArgs.ScmCommandType.Add, lEvent.CommandType);
			Assert.Equal(lFile, lEvent.FullFilename);
		}

		[Fact]
		public void PendingChangelistIsNamedAfterTheDepot()
		{
			var lProvider = mDepot.LoggedIn();
			lProvider.AddFiles(1, new[] { mDepot.Write("a.txt") });
			string lState = File.ReadAllText(Path.Combine(mDepot.Root, "server", "state.xml"));
			// Only the shape of the pending changelist name stored in the server state is checked:
			// the fixed prefix and depot path parts, then four uppercase hex digits.
			Assert.Matches("elravo:draft_depot_main_[0-9A-F]{4}", lState);
		}

		[Fact]
		public void FileCommandsSkipFolderEntries()
		{
			var lProvider = mDepot.LoggedIn();
			// A trailing separator makes this a folder entry; add, lock and commit must each
			// ignore it, leaving no notifications and nothing submitted.
			string lFolder = Path.GetDirectoryName(mDepot.Write("sub/a.txt")) + Path.DirectorySeparatorChar;
			lProvider.AddFiles(1, new[] { lFolder });
			lProvider.LockFiles(1, new[] { lFolder }, "lock");
			lProvider.CommitFiles(1, new[] { lFolder }, "submit");
			Assert.Empty(TestDepot.Manager.Notifications);
			Assert.Empty(lProvider.ListFiles(1, null, true));
		}

		[Fact]
		public void CommitSubmitsTheFiles()
		{
			var lProvider = mDepot.LoggedIn();
			// The repository path counts as existing only once something has been submitted to it.
			Assert.False(lProvider.DoesRepositoryPathExist(1));
			mDepot.Submitted(lProvider, "a.txt", "sub/b.txt");
			Assert.True(lProvider.DoesRepositoryPathExist(1));
			// Listing order is not part of the contract, hence OrderBy; recursive names are
			// relative to the depot root with forward slashes.
			Assert.Equal(new[] { "a.txt", "sub/b.txt" }, lProvider.ListFiles(1, null, true).Select(f => f.RelativeFilename).OrderBy(f => f));
			// Even a non-recursive listing of "sub" returns root-relative names, so Substring(4)
			// strips "sub/", e.g. "sub/b.txt" becomes "b.txt".
			Assert.Equal(new[] { "b.txt" }, lProvider.ListFiles(1, "sub", false).Select(f => f.RelativeFilename.Substring(4)));
			Assert.Equal(ScmActionNotificationEventArgs.ScmCommandType.Commit, TestDepot.Manager.Notifications.Last().CommandType);
			// The first submit in a fresh depot is reported as revision 1.
			Assert.Equal(1, TestDepot.Manager.Notifications.Last().Revision);
		}

		[Fact]
		public void MoveOpensBothHalvesAsConflicted()
		{
			var lProvider = mDepot.LoggedIn();
			string lFrom = mDepot.Submitted(lProvider, "a.txt")[0];
			string lTo = Path.Combine(mDepot.WorkingCopy, "b.txt");
			lProvider.MoveFiles(1, new[] { lFrom }, new[] { lTo });
			// The move target is reported as Conflicted rather than Added, and the file is moved
			// on disk; both source and target must be committed together.
			Assert.Equal(ScmSchedule.Conflicted, Schedule(lProvider, lTo));
			Assert.True(File.Exists(lTo));
			lProvider.CommitFiles(1, new[] { lFrom, lTo }, "move");
			Assert.Equal(new[] { "b.txt" }, lProvider.ListFiles(1, null, true).Select(f => f.RelativeFilename));
		}

		[Fact]
		public void DeleteOpensSubmittedFilesAndRevertsNewOnes()
		{
			var lProvider = mDepot.LoggedIn();
			string lOld = mDepot.Submitted(lProvider, "old.txt")[0];
			string lNew = mDepot.Write("new.txt");
			lProvider.AddFiles(1, new[] { lNew });
			lProvider.DeleteFiles(1, new[] { lOld, lNew }, "delete");
			Assert.Equal(ScmSchedule.Deleted, Schedule(lProvider, lOld));
			// A file only opened for add is reverted by delete instead of being opened for delete,
			// so it has no local information afterwards.
			Assert.Null(lProvider.GetLocalFileInformation(1, lNew));
			lProvider.CommitFiles(1, new[] { lOld }, "delete");
			Assert.Empty(lProvider.ListFiles(1, null, true));
		}

		[Fact]
		public void LockOpensForEditAndBreakLocksReleasesIt()
		{
			var lProvider = mDepot.LoggedIn();
			string lFile = mDepot.Submitted(lProvider, "sub/a.txt")[0];
			lProvider.LockFiles(1, new[] { lFile }, "lock");
			var lInfo = lProvider.GetLocalFileInformation(1, lFile);
			Assert.Equal(ScmSchedule.Modified, lInfo.Schedule);
			Assert.True(lInfo.IsLocked);
			Assert.NotNull(lProvider.GetLockInformation(1, "/sub/a.txt"));
			// Lock results for a folder are keyed by the name relative to the queried folder, here
			// "a.txt" under "/sub".
			Assert.Equal("alice", lProvider.GetLockInformationForPath(1, "/sub", true)["a.txt"].Locker);
			Assert.True(lProvider.ListFiles(1, null, true).Single().IsLocked);

			lProvider.BreakLocks(1, new[] { lFile });
			Assert.Null(lProvider.GetLockInformation(1, "/sub/a.txt"));
			Assert.Equal(ScmActionNotificationEventArgs.ScmCommandType.Unlock, TestDepot.Manager.Notifications.Last().CommandType);
		}

		[Fact]
		public void RemoteBreakLocksReleasesAnotherUsersLock()
		{
			var lAlice = mDepot.LoggedIn();
			mDepot.Submitted(lAlice, "a.txt");
			// Changing the manager's working copy path before the second login gives that user a
			// separate working copy, which UpdateWorkingCopy then syncs.
			TestDepot.Manager.WorkingCopyPath = Path.Combine(mDepot.Root, "bob");
			var lBob = mDepot.LoggedIn("bob", "pw");
			lBob.UpdateWorkingCopy(1, TestDepot.Manager.WorkingCopyPath);
			string lNotSynced = Path.Combine(TestDepot.Manager.WorkingCopyPath, "e.txt");
			File.WriteAllText(lNotSynced, "e");
			lBob.AddFiles(1, new[] { lNotSynced });
			lBob.CommitFiles(1, new[] { lNotSynced }, "e");
			// Locks both a file synced from the first user and one this user just submitted.
			lBob.LockFiles(1, new[] { Path.Combine(TestDepot.Manager.WorkingCopyPath, "a.txt"), lNotSynced }, "lock");
			Assert.False(lBob.HasSuperUserRights(1));
			Assert.True(lAlice.HasSuperUserRights(1));
			Assert.Equal("bob", lAlice.GetLockInformationForPath(1, "", true)["e.txt"].Locker);

			// RemoteBreakLocks takes depot-relative names rather than local paths, and it is
			// called by the user with super-user rights.
			lAlice.RemoteBreakLocks(1, new[] { "a.txt", "e.txt" });
			Assert.Equal("Elravo.SourceControl.Perforce.Messages.BreakLockForUser 2 bob", mDepot.LastMessage(LogEntryType.Message));
			Assert.DoesNotContain(lAlice.ListFiles(1, null, true), f => f.IsLocked);
		}

		[Fact]
		public void RevertDropsTheOpenedAdd()
		{
			var lProvider = mDepot.LoggedIn();
			string lFile = mDepot.Write("a.txt");
			lProvider.AddFiles(1, new[] { lFile });
			// Revert drops the opened add but leaves the file on disk, as the next two asserts
			// check.
			lProvider.RevertFiles(1, new[] { lFile });
			Assert.Null(lProvider.GetLocalFileInformation(1, lFile));
			Assert.True(File.Exists(lFile));
		}

		[Fact]
		public void RollbackBringsBackAnOlderRevision()
		{
			var lProvider = mDepot.LoggedIn();
			string lFile = mDepot.Write("a.txt", "first");
			lProvider.AddFiles(1, new[] { lFile });
			lProvider.CommitFiles(1, new[] { lFile }, "first");
			// Locking opens the file for edit, which is what allows the changed content to be
			// submitted.
			lProvider.LockFiles(1, new[] { lFile }, "edit");
			File.WriteAllText(lFile, "second");
			lProvider.CommitFiles(1, new[] { lFile }, "second");

			// The lowest revision in the file's log is its first submit, change 1 here, since the
			// second submit is change 2.
			int lFirstChange = lProvider.GetLogEntries(1, new[] { lFile }.ToList(), 0, 10).Min(e => e.Revision);
			lProvider.Rollback(1, lFirstChange, new[] { lFile });
			Assert.Equal("first", File.ReadAllText(lFile));
			lProvider.CommitFiles(1, new[] { lFile }, "rollback");
			// The rollback submit is the third change (first, second, rollback), so the working
			// copy now has revision 3.
			Assert.Equal(3, lProvider.GetLocalFileInformation(1, lFile).WorkingCopyRevision);
		}

		[Fact]
		public void RemoveRemoteRepositoryDeletesEveryFile()
		{
			var lProvider = mDepot.LoggedIn();
			lProvider.CreateRemoteRepository(1, "create");
			Assert.StartsWith("Elravo.SourceControl.Perforce.Messages.CreateWorkspace elravo:draft_client_alice_Test", mDepot.LastMessage(LogEntryType.Message));
			mDepot.Submitted(lProvider, "a.txt", "sub/b.txt");
			// The provider must report it is not busy once the submits have finished.
			Assert.False(lProvider.IsBusy());
			lProvider.RemoveRemoteRepository(1, "remove");
			Assert.Empty(lProvider.ListFiles(1, null, true));
		}
	}
}
