/*
 * Builds a throwaway server root and working copy under the temp folder and points P4ROOT and
 * P4_EXECUTABLE at them. It also clears the other P4 and depot-prefix variables and resets the
 * shared SourceControlManager. Provider gets its settings through the view model's Model, and
 * helpers write, add and submit files or run the executable directly. Because the environment and
 * the manager are process-wide, the assembly attribute turns off parallel test runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Elravo.SourceControl.Perforce;
using Elravo.SourceControl.Perforce.Models;
using Elravo.SourceControl.Perforce.ViewModels;
using Elravo.SourceControl.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace P4SourceControlProvider.Tests
{
	/// <summary>
	/// A fresh depot of the p4 stand-in with the users alice (super user) and bob, a working copy,
	/// and a clean P4 environment. Providers are built as the handle builds them.
	/// </summary>
	public sealed class TestDepot : IDisposable
	{
		/// <summary>
		/// A new GUID per instance keeps each test's files apart; Dispose removes the whole tree.
		/// </summary>
		public readonly string Root = Path.Combine(Path.GetTempPath(), "p4test-" + Guid.NewGuid().ToString("N"));
		public string WorkingCopy => Path.Combine(Root, "wc");
		public static SourceControlManager Manager => SourceControlManager.Instance;

		public TestDepot()
		{
			Directory.CreateDirectory(Path.Combine(Root, "server"));
			Directory.CreateDirectory(WorkingCopy);
			// Each users line holds a name and a password, and a third field marks the super user.
			File.WriteAllText(Path.Combine(Root, "server", "users"), "alice:secret:super\nbob:pw\n");
			Environment.SetEnvironmentVariable("P4ROOT", Path.Combine(Root, "server"));
			Environment.SetEnvironmentVariable("P4_EXECUTABLE", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "p4.exe"));
			// Clearing these keeps values left by an earlier test or by the machine from changing
			// defaults or validation.
			foreach (var lName in new[] { "P4CLIENT", "P4USER", "P4PORT", "P4CONFIG", "ELRAVO_SERVER_P4_DEPOTPREFIX", "ELRAVO_SERVER_P4_DEPOTPREFIX_FORCED" })
				Environment.SetEnvironmentVariable(lName, null);
			Manager.Messages.Clear();
			Manager.Notifications.Clear();
			Manager.WorkingCopyPath = WorkingCopy;
			Manager.UserProjectToken = "Test";
		}

		public P4ProviderImpl Provider(string aHostPort = "localhost:1666", bool aStandardWorkspace = false)
		{
			// The depot ends with a slash here, which DepotValidation shows is accepted when a
			// folder precedes it.
			var lSettings = new P4ProjectConfigurationViewModel { HostPort = aHostPort, Depot = "//depot/main/", UseStandardWorkspace = aStandardWorkspace };
			return new P4ProviderImpl { ProjectSettings = (P4ProjectConfigurationModel)lSettings.Model };
		}

		public P4ProviderImpl LoggedIn(string aUser = "alice", string aPassword = "secret")
		{
			var lProvider = Provider();
			Assert.True(lProvider.Login(1, aUser, aPassword));
			return lProvider;
		}

		public string Write(string aName, string aContent = "content")
		{
			string lPath = Path.Combine(WorkingCopy, aName);
			Directory.CreateDirectory(Path.GetDirectoryName(lPath));
			File.WriteAllText(lPath, aContent);
			return lPath;
		}

		/// <summary>Adds and submits the files, returning their full paths.</summary>
		public string[] Submitted(P4ProviderImpl aProvider, params string[] aNames)
		{
			// Files are written first so they exist on disk before AddFiles, and all of them go
			// into one commit with the message "submitted".
			var lFiles = aNames.Select(n => Write(n)).ToArray();
			aProvider.AddFiles(1, lFiles);
			aProvider.CommitFiles(1, lFiles, "submitted");
			return lFiles;
		}

		public string LastMessage(LogEntryType aType)
		{
			// Last throws if no message of that type was logged, which fails the calling test.
			return Manager.Messages.Last(m => m.Type == aType).Text;
		}

		/// <summary>Runs the p4 stand-in directly, as another user would.</summary>
		public static string P4(string aInput, params string[] aArgs)
		{
			// Each argument is wrapped in double quotes so paths with spaces stay a single
			// argument.
			var lInfo = new ProcessStartInfo(Environment.GetEnvironmentVariable("P4_EXECUTABLE"), string.Join(" ", aArgs.Select(a => "\"" + a + "\"")))
			{ UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
			using (var lProcess = Process.Start(lInfo))
			{
				// Input is closed after writing so the process sees end of input, and output is
				// read in full before WaitForExit.
				lProcess.StandardInput.Write(aInput ?? string.Empty);
				lProcess.StandardInput.Close();
				string lOutput = lProcess.StandardOutput.ReadToEnd();
				lProcess.WaitForExit();
				return lOutput;
			}
		}

		public void Dispose()
		{
			// An IOException during cleanup is ignored, for example when a file is still held
			// open, which leaves the temp folder behind.
			try { Directory.Delete(Root, true); } catch (IOException) { }
		}
	}
}
