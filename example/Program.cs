/*
 * Plays the host authoring tool's part: creates the provider handle as the host does, edits the
 * settings through the view model, creates the provider, logs in and runs one provider command per
 * argument against a working-copy folder, printing results, reported messages and notifications.
 *
 * ExampleHost <host:port> <depot> <user> <password> <working copy> <command>...
 * Commands (files are relative to the working copy, several are joined by ','):
 *   add:F  commit:F  lock:F  breaklocks:F  remotebreaklocks:F  revert:F  delete:F  move:F=G
 *   rollback:REV:F  update  updateitems:F  export:DIR  checkout:DIR  lockinfo:F  lockpath:DIR
 *   log:F  status:DIR  statusfile:F  modified  list  config  createrepo  removerepo  autopath
 *   super  exists  busy  format
 */
using System;
using System.IO;
using System.Linq;
using Elravo.SourceControl.Perforce;
using Elravo.SourceControl.Perforce.Models;
using Elravo.SourceControl.Perforce.ViewModels;
using Elravo.SourceControl.Shared;
using Elravo.Utils.Manifests;

static class Program
{
	/// <summary>
	/// Returns 2 when fewer than five arguments are given, 1 when the settings have errors, the
	/// login fails or any command throws, and 0 otherwise.
	/// </summary>
	static int Main(string[] aArgs)
	{
		// Only five arguments are required; with exactly five the provider still starts and logs
		// in, but the command loop runs nothing.
		if (aArgs.Length < 5)
		{
			Console.Error.WriteLine("usage: ExampleHost <host:port> <depot> <user> <password> <working copy> <command>...");
			return 2;
		}
		var manager = SourceControlManager.Instance;
		// The manager is a shared singleton whose WorkingCopyPath is read later by Files and Run,
		// so it must be set first; GetFullPath makes a relative working copy absolute, which keeps
		// every path built from it absolute.
		manager.WorkingCopyPath = Path.GetFullPath(aArgs[4]);
		manager.UserProjectToken = "Example";
		// Subscribed before the provider exists, so any notification raised from startup onwards
		// is printed.
		manager.Notification += (s, e) => Console.WriteLine("notification: {0} {1} {2} rev {3} locked {4}",
			e.CommandType, e.MessageType, e.FullFilename, e.Revision, e.HasLockInfo);

		P4ProjectConfigurationViewModel settings;
		Func<IScpSettingsModel, IScmProvider> createProvider;
		try
		{
			// The host finds the handle by reflection; the class is internal to the plug-in.
			var handleType = typeof(P4ProviderImpl).Assembly.GetType("Elravo.SourceControl.Perforce.P4ProviderHandle", true);
			// Passing true lets Activator use a non-public parameterless constructor.
			var handle = (ScmProviderHandle)Activator.CreateInstance(handleType, true);
			// Initialize is called before the handle is asked for its info, view model or
			// provider, as the host would call it.
			handle.Initialize();
			var info = handle.GetInfo();
			Console.WriteLine("provider: {0} {1} {2}", info.Techname, info.ProviderGuid, info.SupportedActions);
			settings = (P4ProjectConfigurationViewModel)handle.CreateProjectConfigurationViewModel();
			// Only the method is kept here; the provider is made later, from the model after it
			// has been edited.
			createProvider = handle.CreateProvider;
		}
		catch (TypeLoadException)
		{
			// P4ProviderHandle.SetupResources names a WPF type, so the handle only loads where WPF
			// runs; elsewhere its parts are built directly and the depot must end with '/'.
			Console.WriteLine("P4ProviderHandle needs WPF, which this runtime lacks: building its parts directly");
			settings = new P4ProjectConfigurationViewModel();
			// The cast throws if the view model's Model is not a P4ProjectConfigurationModel.
			createProvider = aModel => new P4ProviderImpl { ProjectSettings = (P4ProjectConfigurationModel)aModel };
		}
		// Printed before the arguments overwrite them, to show the view model's starting values.
		Console.WriteLine("defaults: {0} {1}", settings.HostPort, settings.Depot);
		settings.HostPort = aArgs[0];
		settings.Depot = aArgs[1];
		// Checked only after both values are assigned, so an error in either one ends the run with
		// 1 before any provider is made.
		if (settings.HasErrors)
		{
			Console.WriteLine("settings errors: " + settings.Error);
			return 1;
		}
		Console.WriteLine("settings: " + settings.ConfigurationBlob);

		var provider = createProvider((IScpSettingsModel)settings.Model);
		provider.Startup();
		// If the login fails, result stays 1 and the loop below runs no command.
		bool loggedIn = provider.Login(1, aArgs[2], aArgs[3]);
		Console.WriteLine("login: " + loggedIn);
		int result = loggedIn ? 0 : 1;
		// loggedIn is not changed inside the loop, so either every command runs or none does.
		for (int i = 5; i < aArgs.Length && loggedIn; i++)
		{
			try
			{
				// Each command has its own try, so a failure is printed through the provider's
				// FormatException and the later commands still run.
				Run(provider, aArgs[i]);
			}
			catch (Exception e)
			{
				Console.WriteLine("{0} failed: {1}", aArgs[i], provider.FormatException(e));
				result = 1;
			}
		}
		// Messages are collected by the manager during all commands and are printed once, before
		// Shutdown.
		foreach (var message in manager.Messages)
			Console.WriteLine("message: {0} {1}", message.Type, message.Text);
		provider.Shutdown();
		return result;
	}

	/// <summary>
	/// "a.txt,b.txt" becomes two paths under the working copy; an empty list becomes one entry, the
	/// working copy itself, because Path.Combine with an empty second part returns the first.
	/// </summary>
	static string[] Files(string aList)
	{
		return aList.Split(',').Select(f => Path.Combine(SourceControlManager.Instance.WorkingCopyPath, f)).ToArray();
	}

	static void Run(IScmProvider aProvider, string aCommand)
	{
		// Splits only at the first colon, so "rollback:5:a.txt" gives "rollback" and "5:a.txt",
		// which the rollback case splits again; a command without a colon gets an empty argument.
		var parts = aCommand.Split(new[] { ':' }, 2);
		string arg = parts.Length > 1 ? parts[1] : string.Empty;
		string wc = SourceControlManager.Instance.WorkingCopyPath;
		Console.WriteLine("> " + aCommand);
		switch (parts[0])
		{
			case "add": aProvider.AddFiles(2, Files(arg)); break;
			case "commit": aProvider.CommitFiles(2, Files(arg), "Example commit"); break;
			case "lock": aProvider.LockFiles(2, Files(arg), "Example lock"); break;
			case "breaklocks": aProvider.BreakLocks(2, Files(arg)); break;
			case "remotebreaklocks": aProvider.RemoteBreakLocks(2, arg.Split(',')); break;
			case "revert": aProvider.RevertFiles(2, Files(arg)); break;
			case "delete": aProvider.DeleteFiles(2, Files(arg), "Example delete"); break;
			case "move":
				// The argument must hold '='; without it, pair[1] throws and Main reports the
				// command as failed.
				var pair = arg.Split('=');
				aProvider.MoveFiles(2, Files(pair[0]), Files(pair[1]));
				break;
			case "rollback":
				var rev = arg.Split(new[] { ':' }, 2);
				// A revision that is not a number makes int.Parse throw, which Main reports.
				aProvider.Rollback(2, int.Parse(rev[0]), Files(rev[1]));
				break;
			case "update": aProvider.UpdateWorkingCopy(2, wc); break;
			case "updateitems": aProvider.UpdateFilesAndFolders(2, Files(arg), wc); break;
			case "export": aProvider.Export(2, Path.GetFullPath(arg)); break;
			case "checkout": aProvider.Checkout(2, Path.GetFullPath(arg)); break;
			case "lockinfo":
				// The file skips Files and is passed relative to the working copy with a leading
				// separator, so "lockinfo:a.txt" sends "\a.txt" on Windows.
				Console.WriteLine(aProvider.GetLockInformation(2, Path.DirectorySeparatorChar + arg) != null ? "locked" : "not locked");
				break;
			case "lockpath":
				// An empty argument is passed as empty rather than as a lone separator.
				foreach (var entry in aProvider.GetLockInformationForPath(2, arg.Length > 0 ? Path.DirectorySeparatorChar + arg : arg, true))
					Console.WriteLine("{0} locked by {1}", entry.Key, entry.Value.Locker);
				break;
			case "log":
				// A null result is replaced with an empty list, so the loop prints nothing.
				foreach (var entry in aProvider.GetLogEntries(2, Files(arg).ToList(), 0, 10) ?? new System.Collections.Generic.List<ScmLogEntry>())
					Console.WriteLine("{0} {1} {2:u} {3} [{4}]", entry.Revision, entry.Author, entry.Time, entry.Message, string.Join(" ", entry.ChangedFiles));
				break;
			case "status":
				foreach (var entry in aProvider.GetLocalFileInformation(2, Files(arg)).Values)
					Console.WriteLine("{0} {1} rev {2} local {3}", entry.WorkingCopyFullFilename, entry.Schedule, entry.WorkingCopyRevision, entry.ExistsInWorkingCopy);
				break;
			case "statusfile":
				// Only the first file of the list is queried.
				var file = aProvider.GetLocalFileInformation(2, Files(arg)[0]);
				Console.WriteLine(file == null ? "unknown" : string.Format("{0} {1} rev {2} locked {3}", file.WorkingCopyFullFilename, file.Schedule, file.WorkingCopyRevision, file.IsLocked));
				break;
			case "modified": Console.WriteLine(string.Join(Environment.NewLine, aProvider.GetModifiedFiles(2, wc))); break;
			case "list":
				foreach (var entry in aProvider.ListFiles(2, arg, true))
					Console.WriteLine("{0} locked {1}", entry.RelativeFilename, entry.IsLocked);
				break;
			case "config": Console.WriteLine(aProvider.GetProjectConfiguration().CombineSettingsToBlob()); break;
			case "createrepo": aProvider.CreateRemoteRepository(2, "Example"); break;
			case "removerepo": aProvider.RemoveRemoteRepository(2, "Example"); break;
			case "autopath": Console.WriteLine("automatic working copy: " + aProvider.GetAutomaticWorkingCopyPath()); break;
			case "super": Console.WriteLine("super user: " + aProvider.HasSuperUserRights(2)); break;
			case "exists": Console.WriteLine("depot exists: " + aProvider.DoesRepositoryPathExist(2)); break;
			case "busy": Console.WriteLine("busy: " + aProvider.IsBusy()); break;
			case "format": Console.WriteLine(aProvider.FormatException(new P4ProviderException("Example failure"))); break;
			default: Console.WriteLine("unknown command"); break;
		}
	}
}
