/*
 * The Perforce settings of a project: the server's host:port address, the depot path and whether
 * the standard workspace from the P4 environment is used. The settings view model edits it, the
 * provider handle hands it to the provider, and the host stores it as the blob written by
 * CombineSettingsToBlob.
 */
using System;
using System.ComponentModel;
using System.Xml.Linq;
using Elravo.SourceControl.Shared;

namespace Elravo.SourceControl.Perforce.Models
{
    public class P4ProjectConfigurationModel : IScpSettingsModel
    {
        private string mHostPort = string.Empty;
        private string mDepot = string.Empty;
        private bool mUseStandardWorkspace;

        public event PropertyChangedEventHandler PropertyChanged;

        public string HostPort
        {
            get { return mHostPort; }
            set { mHostPort = value; RaisePropertyChanged(nameof(HostPort)); }
        }

        public string Depot
        {
            get { return mDepot; }
            set { mDepot = value; RaisePropertyChanged(nameof(Depot)); }
        }

        public bool UseStandardWorkspace
        {
            get { return mUseStandardWorkspace; }
            set { mUseStandardWorkspace = value; RaisePropertyChanged(nameof(UseStandardWorkspace)); }
        }

        public string CombineSettingsToBlob()
        {
            return new XElement("P4Settings",
                new XAttribute(nameof(HostPort), HostPort ?? string.Empty),
                new XAttribute(nameof(Depot), Depot ?? string.Empty),
                new XAttribute(nameof(UseStandardWorkspace), UseStandardWorkspace)).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Takes the values from a blob of CombineSettingsToBlob; an empty blob leaves the settings
        /// as they are.
        /// </summary>
        public void InitializeModelFromBlob(string aBlob)
        {
            if (string.IsNullOrEmpty(aBlob))
                return;

            var lSettings = XElement.Parse(aBlob);
            HostPort = (string)lSettings.Attribute(nameof(HostPort)) ?? string.Empty;
            Depot = (string)lSettings.Attribute(nameof(Depot)) ?? string.Empty;
            UseStandardWorkspace = (bool?)lSettings.Attribute(nameof(UseStandardWorkspace)) ?? false;
        }

        /// <summary>
        /// Detaches all listeners; the values stay readable.
        /// </summary>
        public void Dispose()
        {
            PropertyChanged = null;
        }

        private void RaisePropertyChanged(string aPropertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(aPropertyName));
        }
    }
}
