/*
 * Describes a Perforce provider to the host and builds it from project settings. GetInfo returns
 * one static descriptor, and SetupResources merges this assembly's XAML dictionary into the given
 * element's resources. Initialize clears P4CLIENT for the whole process, while CreateProvider
 * normalises the depot path on the settings object it is handed.
 */
using System;
using Elravo.SourceControl.Perforce.Models;
using Elravo.SourceControl.Perforce.ViewModels;
using Elravo.SourceControl.Shared;
using Elravo.SourceControl.Shared.ViewModels;

namespace Elravo.SourceControl.Perforce
{
	class P4ProviderHandle : ScmProviderHandle
	{
		/// <summary>
		/// One shared instance, returned by GetInfo on each call, with supported actions combined
		/// as bit flags.
		/// </summary>
		public static readonly ScmProviderInfo msInfo = new ScmProviderInfo() {
			SortOrder = 200,
			ProviderGuid = new Guid("{B9A694B1-1900-48a4-8A26-768384281267}"),
			Techname = "ScmPerforce",
			DisplayNameLid = "Elravo.SourceControl.Perforce.DisplayName",
			RemoteUrlLabelLid = "Elravo.SourceControl.Perforce.HostPortDepot.Caption",
			SupportedActions =
				SupportedActions.AddToSourceControl |
				SupportedActions.CheckOut |
				SupportedActions.Revert |
				SupportedActions.Diff |
				SupportedActions.Pull |
				SupportedActions.History |
				SupportedActions.Submit |
				SupportedActions.AskBeforeActions |
				SupportedActions.CreateWorkspace |
				SupportedActions.CreateExcludeFiles,
			HasConfiguration = true,
			RequiresCredentials = true
		};


		public override void SetupResources(System.Windows.FrameworkElement aFrameworkElement)
		{
			var providerResources = new System.Windows.ResourceDictionary();
			providerResources.Source = new Uri("/P4SourceControlProvider;component/ProviderResources.xaml", UriKind.Relative);
			aFrameworkElement.Resources.MergedDictionaries.Add(providerResources);
		}


		public override ScmProviderInfo GetInfo()
		{
			return msInfo;
		}


		public override bool Initialize()
		{
			// unset P4CLIENT, because p4.exe uses it to determine its client
			// causing p4.exe to behave like it is in the current directory and not the one we specified in C# 
			Environment.SetEnvironmentVariable("P4CLIENT", "");
			return true;
		}


		/// <summary>
		/// The settings must be a P4ProjectConfigurationModel whose Depot is not blank after
		/// trimming.
		/// </summary>
		public override IScmProvider CreateProvider(IScpSettingsModel aProjectConfiguration)
		{
			var impl = new P4ProviderImpl();
			impl.ProjectSettings = aProjectConfiguration as P4ProjectConfigurationModel;
			// For example, " //depot/main " becomes "//depot/main/", and "//depot/main/" stays as
			// it is.
			var depotTrimmed = impl.ProjectSettings.Depot.Trim();
			if (depotTrimmed[depotTrimmed.Length - 1] != '/')
			{
				depotTrimmed += '/';
			}
			// Writes the normalised path back into the caller's settings model, not a copy.
			impl.ProjectSettings.Depot = depotTrimmed;
			return impl;
		}


		public override ScpProjectConfigurationViewModel CreateProjectConfigurationViewModel()
		{
			return new P4ProjectConfigurationViewModel();
		}
	}
}
