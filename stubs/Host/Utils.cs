/*
 * Stand-in for the host authoring tool's utility library (Elravo.Utils and its namespaces): the
 * application manifest, logging, exception dumps, credentials, file, registry and string helpers
 * that a plug-in calls. The helpers do their work for real; the UI dispatcher runs its work on the
 * calling thread, as there is no UI thread here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Windows.Threading;
using Elravo.Localization;
using Microsoft.Win32;

namespace Elravo.Utils.Manifests
{
	public class ApplicationManifest
	{
		public static ApplicationManifest Instance { get; } = new ApplicationManifest();

		public bool IsDevelopment { get; set; }
		public bool IsUnitTested { get; set; }
		public bool IsInteractive { get; set; }
		public ApplicationTextRepository TextRepository { get; set; } = new ApplicationTextRepository();
		public UiDispatcher UiDispatcher { get; set; } = new UiDispatcher();

		static readonly Logger msLogger = new Logger();
		public static Logger GetLogger() { return msLogger; }
	}

	/// <summary>Runs work for the UI thread; with no UI thread here it runs on the caller's.</summary>
	public class UiDispatcher
	{
		public void Invoke(Action aCallback, DispatcherPriority aPriority)
		{
			aCallback();
		}
	}

	public class Logger
	{
		public void Warning(string aMessage)
		{
			Console.Error.WriteLine("warning: " + aMessage);
		}

		public void DumpException(Exception aException, string aFormat, params object[] aArgs)
		{
			Console.Error.WriteLine("error: " + string.Format(aFormat, aArgs) + Environment.NewLine + aException);
		}
	}
}

namespace Elravo.Localization
{
	/// <summary>
	/// The host's texts by key. This stand-in holds no translations, so a key stands for its own
	/// text, followed by its parameters.
	/// </summary>
	public class ApplicationTextRepository
	{
		public string LocalizeStringNoFormat(string aKey)
		{
			return aKey;
		}

		public string LocalizeString(string aKey, params object[] aArgs)
		{
			string lPattern = aKey.Replace("{", "{{").Replace("}", "}}")
				+ string.Concat(Enumerable.Range(0, aArgs.Length).Select(i => " {" + i + "}"));
			return string.Format(lPattern, aArgs);
		}
	}
}

namespace Elravo.ModelFramework
{
	public class RootModel
	{
		public static RootModel Instance { get; } = new RootModel();

		public ApplicationTextRepository TextRepository
		{
			get { return Elravo.Utils.Manifests.ApplicationManifest.Instance.TextRepository; }
		}
	}
}

namespace Elravo.Utils
{
	/// <summary>A titled node of a text tree, with text entries and child nodes.</summary>
	public class StringTreeNode
	{
		public string Name { get; }
		public string Details { get; set; }
		public bool Sorted { get; set; }
		readonly List<KeyValuePair<string, string>> mEntries = new List<KeyValuePair<string, string>>();

		public StringTreeNode(string aName) { Name = aName; }

		public void AddTextEntry(string aKey, string aValue)
		{
			mEntries.Add(new KeyValuePair<string, string>(aKey, aValue));
		}

		public void Write(StringBuilder aOut, string aIndent)
		{
			aOut.Append(aIndent).AppendLine(Name);
			var lEntries = Sorted ? mEntries.OrderBy(e => e.Key, StringComparer.Ordinal).ToList() : mEntries;
			foreach (var lEntry in lEntries)
				aOut.Append(aIndent).Append("  ").Append(lEntry.Key).Append(": ").AppendLine(lEntry.Value);
			if (!string.IsNullOrEmpty(Details))
				aOut.Append(aIndent).Append("  ").AppendLine(Details);
		}
	}

	public static class ExceptionFormatterRegistry
	{
		static readonly Dictionary<Type, Func<Exception, bool, StringTreeNode>> msFormatters = new Dictionary<Type, Func<Exception, bool, StringTreeNode>>();

		public static void RegisterFormatter(Type aType, Func<Exception, bool, StringTreeNode> aFormatter)
		{
			msFormatters[aType] = aFormatter;
		}

		/// <summary>
		/// Writes the title and one node for each exception of the chain, outermost first, through
		/// the formatter registered for its type or a base type. A formatter may return null to
		/// leave an exception out.
		/// </summary>
		public static string BuildDump(Exception aException, string aTitle, bool aIncludeDevDetails)
		{
			var lOut = new StringBuilder();
			lOut.AppendLine(aTitle);
			for (var lException = aException; lException != null; lException = lException.InnerException)
			{
				var lNode = FindFormatter(lException.GetType())(lException, aIncludeDevDetails);
				lNode?.Write(lOut, "  ");
			}
			return lOut.ToString();
		}

		static Func<Exception, bool, StringTreeNode> FindFormatter(Type aType)
		{
			for (var lType = aType; lType != null; lType = lType.BaseType)
				if (msFormatters.TryGetValue(lType, out var lFormatter))
					return lFormatter;
			return (e, dev) => new StringTreeNode(e.GetType().Name) { Details = dev ? e.ToString() : e.Message };
		}
	}

	public static class StringExtensions
	{
		/// <summary>Splits at the separator, trims each part and leaves out empty parts.</summary>
		public static string[] SplitAndTrim(this string aText, string aSeparator)
		{
			return aText.Split(new[] { aSeparator }, StringSplitOptions.None).Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
		}

		/// <summary>Replaces every character that a file name can't hold with '_'.</summary>
		public static string ToFilename(this string aText)
		{
			var lInvalid = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
			return new string(aText.Select(c => lInvalid.Contains(c) ? '_' : c).ToArray());
		}

		public static byte[] ToByteArray(this string aText)
		{
			return Encoding.UTF8.GetBytes(aText);
		}

		/// <summary>Adds a trailing directory separator when the path names an existing folder.</summary>
		public static string CleanPathIfDirectory(this string aPath)
		{
			return Directory.Exists(aPath) ? StaticUtils.FileUtils.CleanPath(aPath) : aPath;
		}

		public static SecureString ToSecureString(this string aText)
		{
			var lSecure = new SecureString();
			foreach (char c in aText ?? string.Empty)
				lSecure.AppendChar(c);
			lSecure.MakeReadOnly();
			return lSecure;
		}

		public static string SecureStringToString(this SecureString aSecure)
		{
			if (aSecure == null)
				return null;
			IntPtr lPtr = Marshal.SecureStringToGlobalAllocUnicode(aSecure);
			try { return Marshal.PtrToStringUni(lPtr); }
			finally { Marshal.ZeroFreeGlobalAllocUnicode(lPtr); }
		}

		/// <summary>Asserts the condition; a failed one is logged with the message.</summary>
		public static bool Verify(this bool aCondition, string aMessage)
		{
			if (!aCondition)
				Manifests.ApplicationManifest.GetLogger().Warning(aMessage);
			return aCondition;
		}
	}

	public static class ByteExtensions
	{
		/// <summary>Folds the bytes into one 16-bit word, even bytes low and odd bytes high.</summary>
		public static ushort CollapseToWord(this byte[] aBytes)
		{
			ushort lWord = 0;
			for (int i = 0; i < aBytes.Length; i++)
				lWord ^= (ushort)(aBytes[i] << ((i % 2) * 8));
			return lWord;
		}
	}
}

namespace Elravo.Utils.Credentials
{
	public class ElravoCredential
	{
		public string Key { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public string Comment { get; set; }

		public static string CreateTargetKey(params string[] aParts)
		{
			return string.Join("|", aParts);
		}
	}

	/// <summary>The credential store, kept in memory for this process.</summary>
	public static class CredentialHelper
	{
		static readonly Dictionary<string, ElravoCredential> msStore = new Dictionary<string, ElravoCredential>();

		public static void SaveCredential(ElravoCredential aCredential) { msStore[aCredential.Key] = aCredential; }

		public static bool TryGetCredential(string aKey, out ElravoCredential aCredential)
		{
			return msStore.TryGetValue(aKey, out aCredential);
		}

		public static void DeleteCredential(string aKey) { msStore.Remove(aKey); }
	}
}

namespace Elravo.Utils.Data
{
	/// <summary>Reads "NAME=VALUE" lines; a missing name gives null.</summary>
	public class PropertyDictionary
	{
		readonly Dictionary<string, string> mValues = new Dictionary<string, string>();

		public PropertyDictionary(string aText)
		{
			foreach (var lLine in aText.Split('\n'))
			{
				int lEquals = lLine.IndexOf('=');
				if (lEquals > 0 && !lLine.TrimStart().StartsWith("#"))
					mValues[lLine.Substring(0, lEquals).Trim()] = lLine.Substring(lEquals + 1).Trim();
			}
		}

		public string this[string aName]
		{
			get { return mValues.TryGetValue(aName, out var lValue) ? lValue : null; }
		}
	}
}

namespace Elravo.Utils.StaticUtils
{
	public static class FileUtils
	{
		/// <summary>The full path with one trailing directory separator.</summary>
		public static string CleanPath(string aPath)
		{
			return Path.GetFullPath(aPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		}

		/// <summary>
		/// Copies the folder tree; aFilter, when given, picks the files to copy. Existing files are
		/// replaced only with aOverwrite. Adds the number of copied files to aCopiedFiles.
		/// </summary>
		public static void CopyRecursive(string aSource, string aTarget, Func<FileInfo, bool> aFilter, ref long aCopiedFiles, bool aOverwrite)
		{
			Directory.CreateDirectory(aTarget);
			foreach (var lFile in new DirectoryInfo(aSource).GetFiles())
			{
				string lTarget = Path.Combine(aTarget, lFile.Name);
				if ((aFilter == null || aFilter(lFile)) && (aOverwrite || !File.Exists(lTarget)))
				{
					lFile.CopyTo(lTarget, aOverwrite);
					aCopiedFiles++;
				}
			}
			foreach (var lDir in new DirectoryInfo(aSource).GetDirectories())
				CopyRecursive(lDir.FullName, Path.Combine(aTarget, lDir.Name), aFilter, ref aCopiedFiles, aOverwrite);
		}

		/// <summary>
		/// Calls aVisitor for the entries below aPath, files and, with aIncludeFolders, folders,
		/// going into subfolders with aRecursive. A visitor that returns true stops the walk.
		/// </summary>
		public static bool RecurseDirectories(string aPath, Func<FileSystemInfo, object, bool> aVisitor, object aUserData, bool aIncludeFolders, bool aRecursive)
		{
			var lDir = new DirectoryInfo(aPath);
			if (!lDir.Exists)
				return false;
			foreach (var lEntry in lDir.GetFileSystemInfos())
			{
				bool lIsFolder = lEntry is DirectoryInfo;
				if ((!lIsFolder || aIncludeFolders) && aVisitor(lEntry, aUserData))
					return true;
				if (lIsFolder && aRecursive && RecurseDirectories(lEntry.FullName, aVisitor, aUserData, aIncludeFolders, aRecursive))
					return true;
			}
			return false;
		}
	}

	public static class RegistryUtils
	{
		public enum RegWow64Options { None = 0, RegWOW64_64Key = 0x0100, RegWOW64_32Key = 0x0200 }

		public static object GetRegistryObject(RegistryKey aRoot, string aSubKey, string aName)
		{
			try
			{
				using (var lKey = aRoot.OpenSubKey(aSubKey))
					return lKey?.GetValue(aName);
			}
			catch (Exception)
			{
				return null;
			}
		}

		public static object GetRegistryObjectEx(RegistryKey aRoot, string aSubKey, string aName, RegWow64Options aView)
		{
			try
			{
				var lHive = aRoot == Registry.LocalMachine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
				var lView = aView == RegWow64Options.RegWOW64_32Key ? RegistryView.Registry32
					: aView == RegWow64Options.RegWOW64_64Key ? RegistryView.Registry64 : RegistryView.Default;
				using (var lBase = RegistryKey.OpenBaseKey(lHive, lView))
					return GetRegistryObject(lBase, aSubKey, aName);
			}
			catch (Exception)
			{
				return null;
			}
		}
	}

	public static class DebugUtils
	{
		/// <summary>Runs the action; an exception is logged and swallowed.</summary>
		public static void DoGracefully(Action aAction)
		{
			try { aAction(); }
			catch (Exception lException) { Manifests.ApplicationManifest.GetLogger().DumpException(lException, "Ignored: {0}", lException.Message); }
		}
	}

	public static class NetUtils
	{
		public static string GetMachineName() { return Environment.MachineName; }
	}

	public static class CommandLineParams
	{
		/// <summary>True when the process was started with -name or /name.</summary>
		public static bool HasSwitch(string aName)
		{
			return Environment.GetCommandLineArgs().Skip(1)
				.Any(a => (a.StartsWith("-") || a.StartsWith("/")) && string.Equals(a.TrimStart('-', '/'), aName, StringComparison.OrdinalIgnoreCase));
		}
	}
}

namespace Elravo.Utils.Win32
{
	public static class User32
	{
		[DllImport("user32.dll")]
		public static extern short GetKeyState(int aVirtualKey);
	}
}
