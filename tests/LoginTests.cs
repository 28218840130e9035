/*
 * Checks login and P4 environment handling of the Perforce provider. A plain login with given
 * credentials creates a per-user workspace. A wrong password is logged as an Info access failure,
 * an unreachable server as an Error. A "$P4Port" setting takes the port from P4PORT, and
 * standard-workspace mode checks P4CLIENT, P4USER, P4PORT or a P4CONFIG file against the login.
 * The tests set process-wide environment variables before creating providers through TestDepot.
 */
using System;
using System.IO;
using Elravo.SourceControl.Perforce;
using Elravo.SourceControl.Shared;
using Xunit;

namespace P4SourceControlProvider.Tests
{
	public class LoginTests : IDisposable
	{
		readonly TestDepot mDepot = new TestDepot();

		public void Dispose() { mDepot.Dispose(); }

		[Fact]
		public void LoginWithGivenCredentialsCreatesTheWorkspace()
		{
			var lProvider = mDepot.LoggedIn();
			Assert.True(lProvider.Client.Connected);
			Assert.Equal(mDepot.WorkingCopy, lProvider.Client.WorkspacePath);
			Assert.Equal("elravo:draft_client_alice_Test", lProvider.ClientName);
			// A workspace created by the provider has no automatic working copy path; only a
			// standard workspace reports its own root.
			Assert.Equal(string.Empty, lProvider.GetAutomaticWorkingCopyPath());
		}

		[Fact]
		public void RefusedPasswordIsReportedAsAccessFailure()
		{
			Assert.False(mDepot.Provider().Login(1, "alice", "wrong"));
			// A refused password is logged at Info level, while the unreachable server below is
			// logged at Error level.
			Assert.StartsWith("Elravo.SourceControl.Perforce.AccessFailure Elravo.SourceControl.Perforce.UserCantLogin alice", mDepot.LastMessage(LogEntryType.Info));
		}

		[Fact]
		public void UnreachableServerIsReportedAsError()
		{
			Environment.SetEnvironmentVariable("P4ROOT", Path.Combine(mDepot.Root, "missing"));
			Assert.False(mDepot.Provider().Login(1, "alice", "secret"));
			Assert.StartsWith("Elravo.SourceControl.Perforce.AccessFailure", mDepot.LastMessage(LogEntryType.Error));
		}

		[Fact]
		public void P4PortSettingTakesThePortFromTheEnvironment()
		{
			// With P4PORT unset, "$P4Port" fails with P4PortMissing; the lowercase "$p4port" below
			// also resolves, and the host is the part before the colon.
			Assert.False(mDepot.Provider("$P4Port").Login(1, "alice", "secret"));
			Assert.Equal("Elravo.SourceControl.Perforce.P4PortMissing", mDepot.LastMessage(LogEntryType.Error));

			Environment.SetEnvironmentVariable("P4PORT", "p4host:1777");
			var lProvider = mDepot.Provider("$p4port");
			Assert.True(lProvider.Login(1, "alice", "secret"));
			Assert.Equal("p4host", lProvider.Client.Host);
		}

		/// <summary>
		/// The rows cover a missing client, a user that differs from the login name, a different
		/// host, and a host that differs only in case but has another port. That last row reports
		/// WrongHostPort, so host names are compared without regard to case.
		/// </summary>
		[Theory]
		[InlineData(null, null, null, "Elravo.SourceControl.Perforce.MissingP4Client")]
		[InlineData("ws", "bob", null, "Elravo.SourceControl.Perforce.WrongUserName")]
		[InlineData("ws", "alice", "other:1666", "Elravo.SourceControl.Perforce.WrongHostName")]
		[InlineData("ws", null, "LOCALHOST:1777", "Elravo.SourceControl.Perforce.WrongHostPort")]
		public void StandardWorkspaceNeedsAMatchingP4Environment(string aClient, string aUser, string aPort, string aExpectedKey)
		{
			Environment.SetEnvironmentVariable("P4CLIENT", aClient);
			Environment.SetEnvironmentVariable("P4USER", aUser);
			Environment.SetEnvironmentVariable("P4PORT", aPort);
			Assert.False(mDepot.Provider(aStandardWorkspace: true).Login(1, "alice", "secret"));
			Assert.Equal(aExpectedKey, mDepot.LastMessage(LogEntryType.Error));
		}

		[Fact]
		public void StandardWorkspaceFromP4ConfigFileUsesItsOwnRoot()
		{
			string lRoot = Path.Combine(mDepot.Root, "standard");
			// Logs in and creates the "ws" client spec with its own root through the p4 command
			// line, feeding the password and spec on standard input.
			TestDepot.P4("secret\n", "-u", "alice", "login");
			TestDepot.P4("Client: ws\nOwner: alice\nRoot: " + lRoot + "\nView:\n\t//depot/main/... //ws/...\n", "-u", "alice", "-c", "ws", "client", "-i");
			string lConfig = Path.Combine(mDepot.Root, "p4config.txt");
			File.WriteAllText(lConfig, "P4CLIENT=ws\nP4USER=alice\nP4PORT=localhost:1666\n");
			Environment.SetEnvironmentVariable("P4CONFIG", lConfig);

			var lProvider = mDepot.Provider(aStandardWorkspace: true);
			Assert.Equal("alice", lProvider.GetVariable("P4USER"));
			Environment.SetEnvironmentVariable("P4USER", "bob");
			// P4USER keeps the value read before, even after the environment changes.
			Assert.Equal("alice", lProvider.GetVariable("P4USER"));
			// Cleared again so the changed value cannot affect the login below.
			Environment.SetEnvironmentVariable("P4USER", null);

			Assert.True(lProvider.Login(1, "alice", "secret"));
			Assert.Equal("ws", lProvider.ClientName);
			Assert.Equal(lRoot, lProvider.GetAutomaticWorkingCopyPath());
		}

		[Fact]
		public void FailedEnvironmentCheckRereadsTheVariables()
		{
			Environment.SetEnvironmentVariable("P4CLIENT", "ws");
			Environment.SetEnvironmentVariable("P4USER", "bob");
			var lProvider = mDepot.Provider(aStandardWorkspace: true);
			// The login fails because P4USER differs from the login name; after that failure
			// GetVariable returns the new environment value, unlike the case above.
			Assert.False(lProvider.Login(1, "alice", "secret"));
			Environment.SetEnvironmentVariable("P4USER", "carol");
			Assert.Equal("carol", lProvider.GetVariable("P4USER"));
		}

		[Fact]
		public void FormatExceptionShowsTheProviderMessageWithoutDeveloperDetails()
		{
			P4ProviderException lException;
			// Throwing and catching gives the exception a stack trace, which contains this test
			// method's name; the last assert checks that the dump leaves it out.
			try { throw new P4ProviderException("p4 failure"); } catch (P4ProviderException e) { lException = e; }
			string lDump = mDepot.Provider().FormatException(lException);
			Assert.StartsWith("Elravo.SourceControl.Perforce.ExceptionTitle", lDump);
			Assert.Contains("P4ProviderException", lDump);
			Assert.Contains("p4 failure", lDump);
			Assert.DoesNotContain(nameof(FormatExceptionShowsTheProviderMessageWithoutDeveloperDetails), lDump);
		}

		[Fact]
		public void ShutdownDisconnects()
		{
			var lProvider = mDepot.LoggedIn();
			// GetProjectConfiguration returns the same ProjectSettings instance.
			Assert.Same(lProvider.ProjectSettings, lProvider.GetProjectConfiguration());
			lProvider.Shutdown();
			Assert.False(lProvider.Client.Connected);
		}
	}
}
