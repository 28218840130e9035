/*
 * Stand-in for the Perforce server and its p4 command line program. It answers the p4 commands and
 * output forms that PerforceClient uses, and keeps a real depot on this machine in the folder that
 * the P4ROOT environment variable names: state.xml holds clients, changelists, file revisions, the
 * have list, open files and locks, archive/ holds the content of each revision, and the file
 * "users" lists the users as "name:password" lines, ":super" added for a super user. The -p host
 * and port are accepted as given and never reached over the network.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

/// <summary>
/// Runs one p4 command per process, loading the depot state from disk and writing it back only when
/// the command ends without a P4Error. A client here maps a single depot folder, ViewDepot, onto
/// its whole root, whereas a real Perforce client view can hold many mapping lines, exclusions and
/// remapped paths.
/// </summary>
public class ClientSpec { public string Name, Owner, Host, Root, ViewDepot; }
public class Change { public int Number; public string User, Client, Description; public bool Submitted; public long Time; }
public class Revision { public string DepotFile, Action; public int Rev, Change, Archive; public long Time; }
public class Have { public string Client, DepotFile; public int Rev; }
public class Opened { public string Client, User, DepotFile, Action, MovedFrom; public int Change; public bool Locked, ResolvePending; }

public class State
{
	public int LastChange, LastArchive;
	public List<string> Tickets = new List<string>();
	public List<ClientSpec> Clients = new List<ClientSpec>();
	public List<Change> Changes = new List<Change>();
	public List<Revision> Revisions = new List<Revision>();
	public List<Have> Haves = new List<Have>();
	public List<Opened> Opens = new List<Opened>();
}

class P4Error : Exception { public P4Error(string aMessage) : base(aMessage) { } }

static class Program
{
	static string msRoot, msPort, msUser, msClientName, msHost;
	static bool msTagged;
	static State msState;
	static List<string> msArgs;

	static int Main(string[] aArgs)
	{
		var lArgs = new List<string>(aArgs);
		while (lArgs.Count > 0 && lArgs[0].StartsWith("-"))
		{
			string lOption = lArgs[0];
			lArgs.RemoveAt(0);
			if (lOption == "-ztag") { msTagged = true; continue; }
			string lValue = lArgs[0];
			lArgs.RemoveAt(0);
			if (lOption == "-p") msPort = lValue;
			else if (lOption == "-u") msUser = lValue;
			else if (lOption == "-c") msClientName = lValue;
			else if (lOption == "-H") msHost = lValue;
			else if (lOption == "-z" && lValue == "tag") msTagged = true;
		}
		msHost = msHost ?? Environment.MachineName;
		msRoot = Environment.GetEnvironmentVariable("P4ROOT");
		if (lArgs.Count == 0 || string.IsNullOrEmpty(msRoot) || !Directory.Exists(msRoot))
		{
			Console.Error.WriteLine("Perforce client error:\n\tConnect to server failed; check $P4PORT.");
			return 1;
		}
		string lCommand = lArgs[0];
		msArgs = lArgs.Skip(1).ToList();
		msState = Load();
		try
		{
			// Every command except info and login needs a ticket here, and a ticket is only the
			// user name in Tickets, with no expiry. A real server at security level 0 lets a user
			// without a password run commands without logging in, and real tickets time out.
			if (lCommand != "info" && lCommand != "login" && !msState.Tickets.Contains(msUser))
				throw new P4Error("Perforce password (P4PASSWD) invalid or unset.");
			Run(lCommand);
			Save();
			return 0;
		}
		catch (P4Error aError)
		{
			Console.Error.WriteLine(aError.Message);
			return 1;
		}
	}

	static void Run(string aCommand)
	{
		switch (aCommand)
		{
			case "info": Record("serverAddress", msPort, "serverRoot", msRoot, "userName", msUser); break;
			case "login": Login(); break;
			// Arguments are ignored, and only super or write is reported. A real p4 protects lists
			// the protection table and, with -m, gives the highest level, which can also be list,
			// read, open or admin.
			case "protects": Record("permMax", IsSuper(msUser) ? "super" : "write"); break;
			case "client": ClientCommand(); break;
			case "change": ChangeCommand(); break;
			case "add": Add(); break;
			case "edit": Edit(); break;
			case "move": Move(); break;
			case "delete": Delete(); break;
			case "lock": Lock(); break;
			case "revert": Revert(); break;
			case "reopen": Reopen(); break;
			case "resolve": Resolve(); break;
			case "submit": Submit(); break;
			case "sync": Sync(); break;
			case "fstat": Fstat(); break;
			case "files": Files(); break;
			case "opened": OpenedCommand(); break;
			case "changes": Changes(); break;
			case "describe": Describe(); break;
			case "diff": Diff(); break;
			default: throw new P4Error("Unknown command.  Try 'p4 help' for info.");
		}
	}

	#region state

	static State Load()
	{
		string lFile = Path.Combine(msRoot, "state.xml");
		if (!File.Exists(lFile))
			return new State();
		using (var lStream = File.OpenRead(lFile))
			return (State)new XmlSerializer(typeof(State)).Deserialize(lStream);
	}

	static void Save()
	{
		using (var lStream = File.Create(Path.Combine(msRoot, "state.xml")))
			new XmlSerializer(typeof(State)).Serialize(lStream, msState);
	}

	static string[] UserLine(string aUser)
	{
		string lFile = Path.Combine(msRoot, "users");
		return (File.Exists(lFile) ? File.ReadAllLines(lFile) : new string[0])
			.Select(l => l.Trim().Split(':')).FirstOrDefault(p => p.Length >= 2 && p[0] == aUser);
	}

	static bool IsSuper(string aUser)
	{
		var lLine = UserLine(aUser);
		return lLine != null && lLine.Length > 2 && lLine[2] == "super";
	}

	static string ArchivePath(int aArchive) { return Path.Combine(msRoot, "archive", aArchive.ToString()); }

	#endregion

	#region output

	/// <summary>
	/// Untagged output here is only the values joined by spaces, while real p4 prints its own
	/// message text for each command, so only the tagged form follows real p4 closely.
	/// </summary>
	static void Record(params string[] aPairs)
	{
		if (msTagged)
		{
			for (int i = 0; i + 1 < aPairs.Length; i += 2)
				if (aPairs[i + 1] != null)
					Console.WriteLine("... " + aPairs[i] + " " + aPairs[i + 1]);
			Console.WriteLine();
		}
		else
			Console.WriteLine(string.Join(" ", aPairs.Where((p, i) => i % 2 == 1 && p != null)));
	}

	static void Warn(string aText) { Console.Error.WriteLine(aText); }

	static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

	#endregion

	#region paths

	static ClientSpec Client(bool aMustExist = true)
	{
		var lClient = msState.Clients.FirstOrDefault(c => c.Name == msClientName);
		if (lClient == null && aMustExist)
			throw new P4Error("Client '" + msClientName + "' unknown - use 'client' command to create it.");
		if (lClient != null && !string.IsNullOrEmpty(lClient.Host) && !lClient.Host.Equals(msHost, StringComparison.OrdinalIgnoreCase))
			throw new P4Error("Client '" + lClient.Name + "' can only be used from host '" + lClient.Host + "'.");
		return lClient;
	}

	static string Escape(string aName) { return aName.Replace("%", "%25").Replace("@", "%40").Replace("#", "%23").Replace("*", "%2A"); }

	static string LocalOf(ClientSpec aClient, string aDepotFile)
	{
		if (aClient == null || !aDepotFile.StartsWith(aClient.ViewDepot))
			return null;
		return Path.Combine(aClient.Root, Uri.UnescapeDataString(aDepotFile.Substring(aClient.ViewDepot.Length)).Replace('/', Path.DirectorySeparatorChar));
	}

	/// <summary>Depot, client ("//client/...") or local syntax, to depot syntax.</summary>
	static string DepotOf(ClientSpec aClient, string aPath)
	{
		aPath = aPath.Replace('\\', '/');
		if (aClient != null && aPath.StartsWith("//" + aClient.Name + "/"))
			return aClient.ViewDepot + aPath.Substring(aClient.Name.Length + 3);
		if (aPath.StartsWith("//"))
			return aPath;
		string lRoot = aClient == null ? null : aClient.Root.Replace('\\', '/').TrimEnd('/') + "/";
		string lFull = Path.GetFullPath(aPath).Replace('\\', '/');
		if (lRoot == null || !(lFull + "/").StartsWith(lRoot))
			throw new P4Error(aPath + " - file(s) not in client view.");
		return lFull.Length < lRoot.Length ? aClient.ViewDepot.TrimEnd('/') : aClient.ViewDepot + Escape(lFull.Substring(lRoot.Length));
	}

	/// <summary>A file argument: the depot pattern and the revision part after '#' or '@'.</summary>
	static Tuple<string, string> Spec(ClientSpec aClient, string aArgument)
	{
		int lRev = aArgument.IndexOfAny(new[] { '#', '@' });
		string lPath = lRev < 0 ? aArgument : aArgument.Substring(0, lRev);
		string lWildcard = lPath.EndsWith("...") ? "..." : lPath.EndsWith("*") ? "*" : "";
		string lBase = lPath.Substring(0, lPath.Length - lWildcard.Length);
		string lDepot = lWildcard.Length > 0 && !lBase.StartsWith("//") ? DepotOf(aClient, lBase.TrimEnd('/', '\\')) + "/" : DepotOf(aClient, lBase);
		return Tuple.Create(lDepot + lWildcard, lRev < 0 ? null : aArgument.Substring(lRev));
	}

	static bool Matches(string aPattern, string aDepotFile)
	{
		if (aPattern.EndsWith("..."))
			return aDepotFile.StartsWith(aPattern.Substring(0, aPattern.Length - 3));
		if (aPattern.EndsWith("*"))
		{
			string lFolder = aPattern.Substring(0, aPattern.Length - 1);
			return aDepotFile.StartsWith(lFolder) && aDepotFile.IndexOf('/', lFolder.Length) < 0;
		}
		return aDepotFile == aPattern;
	}

	static IEnumerable<string> DepotFiles() { return msState.Revisions.Select(r => r.DepotFile).Distinct(); }

	static Revision Head(string aDepotFile, int aMaxChange = int.MaxValue)
	{
		return msState.Revisions.Where(r => r.DepotFile == aDepotFile && r.Change <= aMaxChange).OrderBy(r => r.Rev).LastOrDefault();
	}

	/// <summary>The revision that a revision part names: "#n", "#head", "@n" or "@now".</summary>
	static Revision AtRevision(string aDepotFile, string aRev)
	{
		if (aRev == null || aRev == "#head" || aRev == "@now")
			return Head(aDepotFile);
		int lNumber = int.Parse(aRev.Substring(1));
		return aRev[0] == '#'
			? msState.Revisions.FirstOrDefault(r => r.DepotFile == aDepotFile && r.Rev == lNumber)
			: Head(aDepotFile, lNumber);
	}

	static Have HaveOf(string aDepotFile) { return msState.Haves.FirstOrDefault(h => h.Client == msClientName && h.DepotFile == aDepotFile); }

	static Opened OpenOf(string aDepotFile) { return msState.Opens.FirstOrDefault(o => o.Client == msClientName && o.DepotFile == aDepotFile); }

	static List<string> FileArgs() { return msArgs.Where(a => !a.StartsWith("-")).ToList(); }

	/// <summary>The files that the arguments name among aCandidates; an argument naming none is warned about.</summary>
	static List<string> Expand(ClientSpec aClient, IEnumerable<string> aArguments, IEnumerable<string> aCandidates, string aNoneText = "no such file(s).")
	{
		var lCandidates = aCandidates.ToList();
		var lResult = new List<string>();
		foreach (string lArgument in aArguments)
		{
			var lSpec = Spec(aClient, lArgument);
			var lFound = lCandidates.Where(f => Matches(lSpec.Item1, f)).OrderBy(f => f, StringComparer.Ordinal).ToList();
			if (lFound.Count == 0)
				Warn(lArgument + " - " + aNoneText);
			lResult.AddRange(lFound.Where(f => !lResult.Contains(f)));
		}
		return lResult;
	}

	/// <summary>
	/// Every command that opens files requires -c here. Real p4 puts files into the default
	/// changelist when -c is left out.
	/// </summary>
	static int ChangeOption(ClientSpec aClient)
	{
		int lIndex = msArgs.IndexOf("-c");
		if (lIndex < 0)
			throw new P4Error("Usage: a changelist must be given with -c.");
		int lNumber = int.Parse(msArgs[lIndex + 1]);
		msArgs.RemoveRange(lIndex, 2);
		if (!msState.Changes.Any(c => c.Number == lNumber && !c.Submitted && c.Client == aClient.Name))
			throw new P4Error("Change " + lNumber + " unknown.");
		return lNumber;
	}

	/// <summary>
	/// Files are written as writable. A real client with the default noallwrite option gets
	/// read-only files on sync, and edit makes them writable.
	/// </summary>
	static void WriteRevision(Revision aRevision, string aLocalFile)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(aLocalFile));
		File.Copy(ArchivePath(aRevision.Archive), aLocalFile, true);
	}

	#endregion

	#region commands

	static void Login()
	{
		if (msArgs.Count > 0)
		{
			if (!msState.Tickets.Contains(msUser) || !IsSuper(msUser))
				throw new P4Error("You don't have permission for this operation.");
			msState.Tickets.Add(msArgs[0]);
			Console.WriteLine("User " + msArgs[0] + " logged in.");
			return;
		}
		string lPassword = Console.In.ReadLine() ?? string.Empty;
		var lLine = UserLine(msUser);
		if (lLine == null || lLine[1] != lPassword)
			throw new P4Error("Password invalid.");
		if (!msState.Tickets.Contains(msUser))
			msState.Tickets.Add(msUser);
		Console.WriteLine("Enter password: \nUser " + msUser + " logged in.");
	}

	/// <summary>Reads a spec form: "Name: value" lines, and the tab-indented lines below a name.</summary>
	static Dictionary<string, List<string>> ReadForm()
	{
		var lForm = new Dictionary<string, List<string>>();
		List<string> lCurrent = null;
		string lLine;
		while ((lLine = Console.In.ReadLine()) != null)
		{
			if (lLine.StartsWith("\t") && lCurrent != null)
				lCurrent.Add(lLine.Trim());
			else if (lLine.Contains(":") && !lLine.StartsWith("#"))
			{
				int lColon = lLine.IndexOf(':');
				lForm[lLine.Substring(0, lColon)] = lCurrent = new List<string>();
				if (lLine.Substring(lColon + 1).Trim().Length > 0)
					lCurrent.Add(lLine.Substring(lColon + 1).Trim());
			}
		}
		return lForm;
	}

	static string FormValue(Dictionary<string, List<string>> aForm, string aName)
	{
		return aForm.TryGetValue(aName, out var lValues) ? string.Join("\n", lValues) : string.Empty;
	}

	/// <summary>
	/// Only the depot side of the first View line is kept, and Options, LineEnd and the other
	/// fields of a real client spec are neither printed nor read.
	/// </summary>
	static void ClientCommand()
	{
		if (msArgs.Contains("-o"))
		{
			string lName = msArgs.Last();
			var lClient = msState.Clients.FirstOrDefault(c => c.Name == lName) ?? new ClientSpec { Name = lName, Owner = msUser, Root = "", Host = "" };
			Console.WriteLine("Client:\t{0}\n\nOwner:\t{1}\n\nHost:\t{2}\n\nRoot:\t{3}\n\nView:", lClient.Name, lClient.Owner, lClient.Host, lClient.Root);
			if (lClient.ViewDepot != null)
				Console.WriteLine("\t{0}... //{1}/...", lClient.ViewDepot, lClient.Name);
			return;
		}
		var lForm = ReadForm();
		string lView = FormValue(lForm, "View").Split('\n')[0].Split(' ')[0];
		if (!lView.StartsWith("//") || !lView.EndsWith("/..."))
			throw new P4Error("Error in client specification.\nMapping '" + lView + "' is not under '//'.");
		var lSpec = new ClientSpec
		{
			Name = FormValue(lForm, "Client"), Owner = FormValue(lForm, "Owner"), Host = FormValue(lForm, "Host"),
			Root = FormValue(lForm, "Root"), ViewDepot = lView.Substring(0, lView.Length - 3)
		};
		msState.Clients.RemoveAll(c => c.Name == lSpec.Name);
		msState.Clients.Add(lSpec);
		Console.WriteLine("Client " + lSpec.Name + " saved.");
	}

	/// <summary>
	/// The form is read from standard input whatever the flags, as with p4 change -i. Its Files
	/// field is ignored, whereas real p4 moves the listed files into the new change.
	/// </summary>
	static void ChangeCommand()
	{
		var lForm = ReadForm();
		var lChange = new Change { Number = ++msState.LastChange, User = msUser, Client = msClientName, Description = FormValue(lForm, "Description"), Time = Now() };
		msState.Changes.Add(lChange);
		Console.WriteLine("Change " + lChange.Number + " created.");
	}

	static void Add()
	{
		var lClient = Client();
		int lChange = ChangeOption(lClient);
		foreach (string lArgument in FileArgs())
		{
			string lDepotFile = DepotOf(lClient, lArgument);
			var lHead = Head(lDepotFile);
			if (OpenOf(lDepotFile) != null)
				Warn(lDepotFile + " - currently opened");
			else if (lHead != null && !lHead.Action.Contains("delete"))
				Warn(lDepotFile + " - can't add existing file");
			else
			{
				msState.Opens.Add(new Opened { Client = lClient.Name, User = msUser, DepotFile = lDepotFile, Action = "add", Change = lChange });
				Record("depotFile", lDepotFile, "action", "add");
			}
		}
	}

	static void Edit()
	{
		var lClient = Client();
		int lChange = ChangeOption(lClient);
		foreach (string lDepotFile in Expand(lClient, FileArgs(), msState.Haves.Where(h => h.Client == lClient.Name).Select(h => h.DepotFile), "file(s) not on client."))
		{
			// An already opened file is skipped silently, while real p4 warns that it is currently
			// opened.
			if (OpenOf(lDepotFile) != null)
				continue;
			msState.Opens.Add(new Opened { Client = lClient.Name, User = msUser, DepotFile = lDepotFile, Action = "edit", Change = lChange });
			Record("depotFile", lDepotFile, "action", "edit");
		}
	}

	static void Move()
	{
		var lClient = Client();
		int lChange = ChangeOption(lClient);
		var lFiles = FileArgs();
		string lFrom = DepotOf(lClient, lFiles[0]), lTo = DepotOf(lClient, lFiles[1]);
		var lOpen = OpenOf(lFrom);
		if (lOpen == null || lOpen.Action.Contains("delete"))
			throw new P4Error(lFrom + " - file(s) not opened for edit.");
		if (lOpen.Action == "add")
			msState.Opens.Remove(lOpen);
		else
			lOpen.Action = "move/delete";
		msState.Opens.Add(new Opened { Client = lClient.Name, User = msUser, DepotFile = lTo, Action = lOpen.Action == "add" ? "add" : "move/add", MovedFrom = lFrom, Change = lChange });
		string lFromLocal = LocalOf(lClient, lFrom), lToLocal = LocalOf(lClient, lTo);
		if (File.Exists(lFromLocal) && !File.Exists(lToLocal))
		{
			Directory.CreateDirectory(Path.GetDirectoryName(lToLocal));
			File.Move(lFromLocal, lToLocal);
		}
		Record("depotFile", lTo, "fromFile", lFrom);
	}

	static void Delete()
	{
		var lClient = Client();
		int lChange = ChangeOption(lClient);
		foreach (string lDepotFile in Expand(lClient, FileArgs(), msState.Haves.Where(h => h.Client == lClient.Name).Select(h => h.DepotFile), "file(s) not on client."))
		{
			if (OpenOf(lDepotFile) != null)
				continue;
			msState.Opens.Add(new Opened { Client = lClient.Name, User = msUser, DepotFile = lDepotFile, Action = "delete", Change = lChange });
			File.Delete(LocalOf(lClient, lDepotFile));
			Record("depotFile", lDepotFile, "action", "delete");
		}
	}

	static void Lock()
	{
		var lClient = Client();
		foreach (string lDepotFile in Expand(lClient, FileArgs(), msState.Opens.Where(o => o.Client == lClient.Name).Select(o => o.DepotFile), "file(s) not opened on this client."))
		{
			var lHolder = msState.Opens.FirstOrDefault(o => o.DepotFile == lDepotFile && o.Locked && o.Client != lClient.Name);
			if (lHolder != null)
				Warn(lDepotFile + " - already locked by " + lHolder.User + "@" + lHolder.Client);
			else
			{
				OpenOf(lDepotFile).Locked = true;
				Record("depotFile", lDepotFile, "action", "locking");
			}
		}
	}

	static void Revert()
	{
		var lClient = Client();
		bool lKeep = msArgs.Contains("-k");
		var lOpened = msState.Opens.Where(o => o.Client == lClient.Name).Select(o => o.DepotFile);
		var lFiles = Expand(lClient, FileArgs(), lOpened, "file(s) not opened on this client.");
		// Reverting either half of a move reverts both.
		lFiles.AddRange(msState.Opens.Where(o => o.Client == lClient.Name && o.MovedFrom != null && lFiles.Contains(o.MovedFrom)).Select(o => o.DepotFile).ToList());
		lFiles.AddRange(msState.Opens.Where(o => o.Client == lClient.Name && o.Action == "move/add" && lFiles.Contains(o.DepotFile)).Select(o => o.MovedFrom).ToList());
		foreach (string lDepotFile in lFiles.Distinct().ToList())
		{
			var lOpen = OpenOf(lDepotFile);
			msState.Opens.Remove(lOpen);
			string lLocal = LocalOf(lClient, lDepotFile);
			var lHave = HaveOf(lDepotFile);
			if (!lKeep && lOpen.Action == "move/add")
				File.Delete(lLocal);
			else if (!lKeep && lOpen.Action != "add" && lHave != null)
				WriteRevision(msState.Revisions.First(r => r.DepotFile == lDepotFile && r.Rev == lHave.Rev), lLocal);
			Record("depotFile", lDepotFile, "oldAction", lOpen.Action, "action", "reverted");
		}
	}

	static void Reopen()
	{
		var lClient = Client();
		int lChange = ChangeOption(lClient);
		foreach (string lDepotFile in Expand(lClient, FileArgs(), msState.Opens.Where(o => o.Client == lClient.Name).Select(o => o.DepotFile), "file(s) not opened on this client."))
		{
			OpenOf(lDepotFile).Change = lChange;
			Record("depotFile", lDepotFile, "action", "reopened; change " + lChange);
		}
	}

	/// <summary>
	/// Every pending file is resolved as if with -ay, keeping the workspace content, whatever
	/// resolve flags are given; real p4 honours flags such as -am, -at and -as.
	/// </summary>
	static void Resolve()
	{
		var lClient = Client();
		var lPending = msState.Opens.Where(o => o.Client == lClient.Name && o.ResolvePending).Select(o => o.DepotFile);
		foreach (string lDepotFile in Expand(lClient, FileArgs(), lPending, "no file(s) to resolve."))
		{
			OpenOf(lDepotFile).ResolvePending = false;
			Record("depotFile", lDepotFile, "how", "ignored");
		}
	}

	/// <summary>
	/// The change keeps its number. A real server renumbers a pending change on submit when later
	/// changes exist and reports it as renamed.
	/// </summary>
	static void Submit()
	{
		var lClient = Client();
		int lNumber = ChangeOption(lClient);
		var lOpens = msState.Opens.Where(o => o.Client == lClient.Name && o.Change == lNumber).ToList();
		if (lOpens.Count == 0)
			throw new P4Error("No files to submit.");
		if (lOpens.Any(o => o.ResolvePending))
			throw new P4Error("Merges still pending -- use 'resolve' to merge files.");
		var lMissing = lOpens.FirstOrDefault(o => !o.Action.Contains("delete") && !File.Exists(LocalOf(lClient, o.DepotFile)));
		if (lMissing != null)
			throw new P4Error(LocalOf(lClient, lMissing.DepotFile) + " - missing, unable to submit.\nSubmit failed -- fix problems above then use 'p4 submit -c " + lNumber + "'.");
		var lChange = msState.Changes.First(c => c.Number == lNumber);
		lChange.Submitted = true;
		lChange.Time = Now();
		foreach (var lOpen in lOpens)
		{
			var lHead = Head(lOpen.DepotFile);
			var lRevision = new Revision { DepotFile = lOpen.DepotFile, Rev = lHead == null ? 1 : lHead.Rev + 1, Change = lNumber, Action = lOpen.Action, Time = lChange.Time, Archive = -1 };
			msState.Revisions.Add(lRevision);
			msState.Opens.Remove(lOpen);
			msState.Haves.RemoveAll(h => h.Client == lClient.Name && h.DepotFile == lOpen.DepotFile);
			if (!lOpen.Action.Contains("delete"))
			{
				lRevision.Archive = ++msState.LastArchive;
				Directory.CreateDirectory(Path.GetDirectoryName(ArchivePath(lRevision.Archive)));
				File.Copy(LocalOf(lClient, lOpen.DepotFile), ArchivePath(lRevision.Archive));
				msState.Haves.Add(new Have { Client = lClient.Name, DepotFile = lOpen.DepotFile, Rev = lRevision.Rev });
			}
			Record("depotFile", lOpen.DepotFile, "rev", lRevision.Rev.ToString(), "action", lOpen.Action);
		}
		Record("submittedChange", lNumber.ToString());
	}

	static void Sync()
	{
		var lClient = Client();
		bool lForce = msArgs.Contains("-f");
		var lInView = DepotFiles().Concat(msState.Haves.Where(h => h.Client == lClient.Name).Select(h => h.DepotFile)).Distinct()
			.Where(f => f.StartsWith(lClient.ViewDepot)).ToList();
		bool lAny = false;
		// With no file arguments, nothing is synced and only the up-to-date warning is printed.
		// Real p4 sync with no arguments syncs the whole client view.
		foreach (string lArgument in FileArgs())
		{
			var lSpec = Spec(lClient, lArgument);
			foreach (string lDepotFile in lInView.Where(f => Matches(lSpec.Item1, f)).OrderBy(f => f, StringComparer.Ordinal))
			{
				var lTarget = AtRevision(lDepotFile, lSpec.Item2);
				if (lTarget != null && lTarget.Action.Contains("delete"))
					lTarget = null;
				var lHave = HaveOf(lDepotFile);
				var lOpen = OpenOf(lDepotFile);
				string lLocal = LocalOf(lClient, lDepotFile);
				string lAction;
				if (lTarget == null)
				{
					if (lHave == null || lOpen != null)
						continue;
					msState.Haves.Remove(lHave);
					File.Delete(lLocal);
					lAction = "deleted";
				}
				else if (lHave != null && lHave.Rev == lTarget.Rev && !lForce)
					continue;
				else
				{
					if (lHave == null)
						msState.Haves.Add(lHave = new Have { Client = lClient.Name, DepotFile = lDepotFile });
					lAction = lHave.Rev == 0 ? "added" : lHave.Rev == lTarget.Rev ? "refreshed" : "updated";
					// An open file keeps its content; the new revision must be resolved first.
					if (lOpen != null)
						lOpen.ResolvePending |= lHave.Rev != lTarget.Rev;
					else
						WriteRevision(lTarget, lLocal);
					lHave.Rev = lTarget.Rev;
				}
				lAny = true;
				Record("depotFile", lDepotFile, "clientFile", lLocal, "rev", lTarget == null ? null : lTarget.Rev.ToString(), "action", lAction);
			}
		}
		if (!lAny)
			Warn("File(s) up-to-date.");
	}

	static void Fstat()
	{
		var lClient = Client(false);
		var lCandidates = DepotFiles().Concat(msState.Opens.Where(o => o.Client == msClientName).Select(o => o.DepotFile)).Distinct();
		foreach (string lDepotFile in Expand(lClient, FileArgs(), lCandidates))
		{
			var lHead = Head(lDepotFile);
			var lHave = HaveOf(lDepotFile);
			var lOpen = OpenOf(lDepotFile);
			var lOtherLock = msState.Opens.FirstOrDefault(o => o.DepotFile == lDepotFile && o.Locked && o.Client != msClientName);
			// headModTime here is the submit time of the change. Real p4 reports the file's
			// modification time there, gives the change time as headTime, and prints many more
			// fields.
			Record("depotFile", lDepotFile, "clientFile", LocalOf(lClient, lDepotFile),
				"headAction", lHead?.Action, "headChange", lHead?.Change.ToString(), "headRev", lHead?.Rev.ToString(), "headModTime", lHead?.Time.ToString(),
				"haveRev", lHave?.Rev.ToString(), "action", lOpen?.Action, "change", lOpen?.Change.ToString(), "actionOwner", lOpen?.User,
				"ourLock", lOpen != null && lOpen.Locked ? "" : null,
				"otherLock", lOtherLock != null ? "" : null, "otherLock0", lOtherLock != null ? lOtherLock.User + "@" + lOtherLock.Client : null);
		}
	}

	static void Files()
	{
		var lClient = Client(false);
		bool lExisting = msArgs.Contains("-e");
		int lMax = msArgs.Contains("-m") ? int.Parse(msArgs[msArgs.IndexOf("-m") + 1]) : int.MaxValue;
		var lArguments = FileArgs().Where(a => !Regex.IsMatch(a, @"^\d+$"));
		var lFiles = Expand(lClient, lArguments, DepotFiles().Where(f => !lExisting || !Head(f).Action.Contains("delete")));
		foreach (string lDepotFile in lFiles.Take(lMax))
		{
			var lHead = Head(lDepotFile);
			Record("depotFile", lDepotFile, "rev", lHead.Rev.ToString(), "change", lHead.Change.ToString(), "action", lHead.Action, "time", lHead.Time.ToString());
		}
	}

	static void OpenedCommand()
	{
		int lIndex = msArgs.IndexOf("-c");
		foreach (var lOpen in msState.Opens.Where(o => lIndex < 0 ? o.Client == msClientName : o.Change == int.Parse(msArgs[lIndex + 1])))
			Record("depotFile", lOpen.DepotFile, "action", lOpen.Action, "change", lOpen.Change.ToString(), "user", lOpen.User, "client", lOpen.Client);
	}

	/// <summary>
	/// Pending changes are never listed here. Real p4 changes without -s submitted lists pending
	/// changes too.
	/// </summary>
	static void Changes()
	{
		var lClient = Client(false);
		bool lLong = msArgs.Contains("-l");
		int lMax = msArgs.Contains("-m") ? int.Parse(msArgs[msArgs.IndexOf("-m") + 1]) : int.MaxValue;
		var lArguments = FileArgs().Where(a => !Regex.IsMatch(a, @"^\d+$") && a != "submitted").ToList();
		var lChanges = msState.Changes.Where(c => c.Submitted).ToList();
		if (lArguments.Count > 0)
		{
			var lSelected = new HashSet<int>();
			foreach (string lArgument in lArguments)
			{
				var lSpec = Spec(lClient, lArgument);
				var lRange = Regex.Match(lSpec.Item2 ?? "", @"^@(\d+),@?(\d+|now)$");
				int lFrom = lRange.Success ? int.Parse(lRange.Groups[1].Value) : 0;
				int lTo = lRange.Success && lRange.Groups[2].Value != "now" ? int.Parse(lRange.Groups[2].Value) : int.MaxValue;
				foreach (var lRevision in msState.Revisions.Where(r => Matches(lSpec.Item1, r.DepotFile) && r.Change >= lFrom && r.Change <= lTo))
					lSelected.Add(lRevision.Change);
			}
			lChanges = lChanges.Where(c => lSelected.Contains(c.Number)).ToList();
		}
		foreach (var lChange in lChanges.OrderByDescending(c => c.Number).Take(lMax))
		{
			string lDescription = lLong || lChange.Description.Length <= 31 ? lChange.Description : lChange.Description.Substring(0, 31);
			Record("change", lChange.Number.ToString(), "time", lChange.Time.ToString(), "user", lChange.User, "client", lChange.Client, "status", "submitted", "desc", lDescription.Replace("\n", " "));
		}
	}

	/// <summary>
	/// A pending change lists no files here, because only submitted revisions are read. Real p4
	/// describe lists the files opened in a pending change.
	/// </summary>
	static void Describe()
	{
		int lNumber = int.Parse(FileArgs().Last());
		var lChange = msState.Changes.FirstOrDefault(c => c.Number == lNumber);
		if (lChange == null)
			throw new P4Error("Change " + lNumber + " unknown.");
		var lPairs = new List<string> { "change", lNumber.ToString(), "user", lChange.User, "client", lChange.Client, "time", lChange.Time.ToString(),
			"desc", lChange.Description, "status", lChange.Submitted ? "submitted" : "pending" };
		var lRevisions = msState.Revisions.Where(r => r.Change == lNumber).OrderBy(r => r.DepotFile, StringComparer.Ordinal).ToList();
		for (int i = 0; i < lRevisions.Count; i++)
			lPairs.AddRange(new[] { "depotFile" + i, lRevisions[i].DepotFile, "action" + i, lRevisions[i].Action, "rev" + i, lRevisions[i].Rev.ToString() });
		Record(lPairs.ToArray());
	}

	/// <summary>
	/// Flags are ignored, and the command always acts like p4 diff -se together with -sd, printing
	/// the local name of each unopened file that differs or is missing. Without -s, real p4 prints
	/// the differences themselves.
	/// </summary>
	static void Diff()
	{
		var lClient = Client();
		var lUnopened = msState.Haves.Where(h => h.Client == lClient.Name && OpenOf(h.DepotFile) == null).Select(h => h.DepotFile);
		foreach (string lDepotFile in Expand(lClient, FileArgs(), lUnopened, "file(s) not on client."))
		{
			string lLocal = LocalOf(lClient, lDepotFile);
			var lHave = HaveOf(lDepotFile);
			string lArchive = ArchivePath(msState.Revisions.First(r => r.DepotFile == lDepotFile && r.Rev == lHave.Rev).Archive);
			if (!File.Exists(lLocal) || !File.ReadAllBytes(lLocal).SequenceEqual(File.ReadAllBytes(lArchive)))
				Console.WriteLine(lLocal);
		}
	}

	#endregion
}
