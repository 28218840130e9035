/*
 * Checks the project settings view model in several ways. It covers the defaults with and without
 * development mode, and the message key that the string indexer returns for host/port and depot
 * values. It also covers the forced depot prefix, the HasErrors and Error summary, and whether
 * ConfigurationBlob carries every setting into a new instance. Each test builds a TestDepot first,
 * and its constructor clears the P4 and prefix environment variables, so values set by one test do
 * not reach the next.
 */
using System;
using Elravo.SourceControl.Perforce.ViewModels;
using Elravo.Utils.Manifests;
using Xunit;

namespace P4SourceControlProvider.Tests
{
	public class SettingsTests : IDisposable
	{
		readonly TestDepot mDepot = new TestDepot();

		public void Dispose()
		{
			// The development flag lives on a shared singleton, so it is reset here; otherwise
			// later tests would start from development defaults.
			ApplicationManifest.Instance.IsDevelopment = false;
			mDepot.Dispose();
		}

		[Fact]
		public void DefaultsComeFromServerPropertiesAndBuildMode()
		{
			var lSettings = new P4ProjectConfigurationViewModel();
			Assert.Equal("//depot/<Project_Name>", lSettings.Depot);
			Assert.Equal(string.Empty, lSettings.HostPort);

			// Development mode plus a prefix variable switches the defaults: the depot is expected
			// to start with the prefix, the user name and "/Project_", and a host/port is filled
			// in.
			ApplicationManifest.Instance.IsDevelopment = true;
			Environment.SetEnvironmentVariable("ELRAVO_SERVER_P4_DEPOTPREFIX", "//projects");
			lSettings = new P4ProjectConfigurationViewModel();
			Assert.StartsWith("//projects/" + Environment.UserName + "/Project_", lSettings.Depot);
			Assert.Equal("p4server.example:1666", lSettings.HostPort);
		}

		[Theory]
		[InlineData("", "Elravo.SourceControl.Perforce.HostPort.Empty")]
		[InlineData("$p4port", null)]
		[InlineData("srv:1666", null)]
		[InlineData("srv:0", "Elravo.SourceControl.Perforce.HostPort.InvalidPortnumber")]
		[InlineData("srv:port", "Elravo.SourceControl.Perforce.HostPort.InvalidHostPort")]
		public void HostPortValidation(string aHostPort, string aExpectedKey)
		{
			var lSettings = new P4ProjectConfigurationViewModel { HostPort = aHostPort };
			// The indexer gives a message key for the named property, or null when the value is
			// accepted; port 0 yields a different key than a non-numeric port, and "$p4port"
			// yields none.
			Assert.Equal(aExpectedKey, lSettings[nameof(lSettings.HostPort)]);
		}

		[Theory]
		[InlineData("//", "Elravo.SourceControl.Perforce.Depot.Empty")]
		[InlineData("/depot/main", "Elravo.SourceControl.Perforce.Depot.MustHaveDoubleSlash")]
		[InlineData("//depot/ma*in", "Elravo.SourceControl.Perforce.Depot.ForbiddenChars")]
		[InlineData("//depot/", "Elravo.SourceControl.Perforce.Depot.FolderRequired")]
		[InlineData("//depot", "Elravo.SourceControl.Perforce.Depot.FolderRequired")]
		[InlineData("//depot/main", null)]
		public void DepotValidation(string aDepot, string aExpectedKey)
		{
			var lSettings = new P4ProjectConfigurationViewModel { Depot = aDepot };
			// A depot of only "//" reports Empty, a single leading slash reports
			// MustHaveDoubleSlash, and a depot with no folder after its first segment reports
			// FolderRequired whether or not it ends in a slash.
			Assert.Equal(aExpectedKey, lSettings[nameof(lSettings.Depot)]);
		}

		[Fact]
		public void ForcedDepotPrefixMustLeadTheDepot()
		{
			Environment.SetEnvironmentVariable("ELRAVO_SERVER_P4_DEPOTPREFIX", "//projects");
			Environment.SetEnvironmentVariable("ELRAVO_SERVER_P4_DEPOTPREFIX_FORCED", "true");
			var lSettings = new P4ProjectConfigurationViewModel { Depot = "//depot/main" };
			// With the forced flag set, a depot outside "//projects" is rejected; the same
			// instance accepts it once Depot changes, so the indexer follows the current value.
			Assert.Equal("Elravo.SourceControl.Perforce.Depot.ForcedPrefixFail", lSettings[nameof(lSettings.Depot)]);
			lSettings.Depot = "//projects/main";
			Assert.Null(lSettings[nameof(lSettings.Depot)]);
		}

		[Fact]
		public void HasErrorsRevalidatesAndErrorListsEachMessage()
		{
			var lSettings = new P4ProjectConfigurationViewModel { HostPort = "", Depot = "depot" };
			// Error stays null until HasErrors is read, which the test expects to revalidate and
			// fill Error with every failing message.
			Assert.Null(lSettings.Error);
			Assert.True(lSettings.HasErrors);
			Assert.Contains("Elravo.SourceControl.Perforce.HostPort.Empty", lSettings.Error);
			Assert.Contains("Elravo.SourceControl.Perforce.Depot.MustHaveDoubleSlash", lSettings.Error);

			lSettings.HostPort = "srv";
			lSettings.Depot = "//depot/main";
			// Once both values are fixed, reading HasErrors is expected to clear Error again.
			Assert.False(lSettings.HasErrors);
			Assert.Null(lSettings.Error);
		}

		[Fact]
		public void BlobRoundTripKeepsAllSettings()
		{
			var lSettings = new P4ProjectConfigurationViewModel { HostPort = " srv:1777 ", Depot = "//depot/main", UseStandardWorkspace = true };
			// Choosing the standard workspace is expected to make the working copy path not
			// editable.
			Assert.False(lSettings.IsWorkingCopyEditable);
			var lCopy = new P4ProjectConfigurationViewModel { ConfigurationBlob = lSettings.ConfigurationBlob };
			// HostPort is expected back without the surrounding spaces given to the original
			// instance.
			Assert.Equal("srv:1777", lCopy.HostPort);
			Assert.Equal("//depot/main", lCopy.Depot);
			Assert.True(lCopy.UseStandardWorkspace);
		}
	}
}
