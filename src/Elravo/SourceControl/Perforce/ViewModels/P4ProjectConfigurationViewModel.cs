/*
 * Builds and validates the settings for linking a project to a Perforce server: a host:port
 * address, a depot path and a flag for using the standard workspace. The constructor fills a
 * P4ProjectConfigurationModel with defaults taken from server properties and the build mode, and
 * the pass-through properties trim and store edits directly on that model. Validation runs through
 * the column indexer, which records each failing property's message key in mPropertyErrors.
 * HasErrors re-runs both checks before counting entries, and Error localizes whatever entries are
 * stored. The serialized form of the settings is read and written through ConfigurationBlob, which
 * defers to the model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using Elravo.ModelFramework;
using Elravo.SourceControl.Perforce.Models;
using Elravo.Utils.Manifests;
using Elravo.SourceControl.Shared;
using Elravo.SourceControl.Shared.ViewModels;
using Elravo.Utils;
using Elravo.Server.Client;

namespace Elravo.SourceControl.Perforce.ViewModels
{
    public class P4ProjectConfigurationViewModel : ScpProjectConfigurationViewModel
    {
        // remark: a depot name can't contain some special chars.
        private const string ForbiddenDepotChars = @"\""<>*?|";

        // remark: if set, the admin can specify, that the new depot MUST start with the depot prefix.
        // TASK-1839
        private readonly AwsConnector mAws;
        /// <summary>
        /// True when the server marks "P4.DepotPrefix" as forced, which makes ValidateDepot require
        /// mPrefix at the start of the depot.
        /// </summary>
        private readonly bool mPrefixForced;
        /// <summary>
        /// Value of the "P4.DepotPrefix" server property, or empty when it is unset; it is also
        /// used as the first part of the default depot.
        /// </summary>
        private readonly string mPrefix;

        /// <summary>
        /// Maps a property name to the message key of its latest failed validation; an entry is
        /// present only while that property is invalid, so the entry count drives HasErrors.
        /// </summary>
        private readonly Dictionary<string, string> mPropertyErrors = new Dictionary<string, string>();

        #region constructor
        public P4ProjectConfigurationViewModel()
        {
            var p4ConfigModel = new P4ProjectConfigurationModel();
            ApplicationManifest man = ApplicationManifest.Instance;
            mAws = AwsConnector.Instance;

            // Development and unit-test runs get filled-in defaults so a project can be created
            // without typing anything.
            var isDev = man.IsDevelopment || man.IsUnitTested;

            this.mPrefix = this.mAws.GetServerProperty("P4.DepotPrefix", String.Empty);
            this.mPrefixForced = this.mAws.IsServerPropertyForced("P4.DepotPrefix");

            // The prefix is inserted as given, so it must begin with "//" to pass ValidateDepot.
            // With no prefix in a normal run this yields "//depot/<Project_Name>", which
            // ValidateDepot rejects because '<' and '>' are forbidden, so the user must replace
            // the placeholder. In development runs it yields "//depot/<user name>/Project_<UTC
            // time as yyyy-MM-dd_HHmmss>", which is unique per second.
            p4ConfigModel.Depot = string.Format("{0}{1}",
                String.IsNullOrEmpty(this.mPrefix)
                    ? "//depot"
                    : this.mPrefix,
                isDev
                    ? string.Format(
                        "/{0}/Project_{1}",
                        Environment.UserName,
                        DateTime.UtcNow.ToString("yyyy-MM-dd_HHmmss")
                        )
                    : "/<Project_Name>");
            // The server property wins when set; otherwise development runs get a fixed address
            // and normal runs start empty, which fails ValidateHostPort until filled in.
            p4ConfigModel.HostPort = this.mAws.GetServerProperty("P4.HostPort",
                isDev
                    ? "p4server.example:1666"
                    : String.Empty);

            // Model must be assigned before the next line, which reads the flag back through
            // Model.
            this.Model = p4ConfigModel;
            this.mIsWorkingCopyEditable = !((this.Model as P4ProjectConfigurationModel).UseStandardWorkspace);
        }
        #endregion

        #region overrides
        public override string ConfigurationBlob
        {
            // Returns null when Model does not implement IScpSettingsModel.
            get { return (Model as IScpSettingsModel)?.CombineSettingsToBlob(); }
            set
            {
                if (Model == null)
                {
                    // A blob can arrive before any model exists, so an empty Perforce model is
                    // created to receive it.
                    Model = new P4ProjectConfigurationModel();
                }
                (Model as IScpSettingsModel).InitializeModelFromBlob(value);
            }
        }

        public override bool HasErrors
        {
            get
            {
                // Both fields are revalidated on every read, so the count is current even if the
                // bound controls never queried the indexer.
                ForceRevalidation();
                return (mPropertyErrors.Count != 0);
            }
        }

        private bool mIsWorkingCopyEditable = true;
        public override bool IsWorkingCopyEditable
        {
            get { return this.mIsWorkingCopyEditable; }
            set
            {
                this.mIsWorkingCopyEditable = value;
                this.RaisePropertyChanged(nameof(this.IsWorkingCopyEditable), false);
            }
        }

        public override string Error
        {
            get
            {
                // Null means no error; otherwise each stored key is localized and put on its own
                // line.
                if (mPropertyErrors.Count == 0)
                {
                    return null;
                }

                StringBuilder sb = new StringBuilder();

                foreach (string msg in mPropertyErrors.Values)
                {
                    sb.AppendLine(RootModel.Instance.TextRepository.LocalizeStringNoFormat(msg));
                }

                return sb.ToString();
            }
        }

        public bool UseStandardWorkspace
        {
            get
            {
                return (this.Model as P4ProjectConfigurationModel).UseStandardWorkspace;
            }
            set
            {
                (this.Model as P4ProjectConfigurationModel).UseStandardWorkspace = value;
                // A standard workspace makes the working copy fixed, so editability is always the
                // inverse of this flag.
                this.IsWorkingCopyEditable = !value;
            }
        }

        public override void PropertyChangePipeline(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(this.UseStandardWorkspace))
            {
                // Keeps editability in step when the flag changes through a notification rather
                // than through the setter above.
                this.IsWorkingCopyEditable = !((this.Model as P4ProjectConfigurationModel).UseStandardWorkspace);
            }
            base.PropertyChangePipeline(sender, e);
        }
        #endregion

        #region 'pass throughs to model'

        public string HostPort
        {
            get
            {
                return (Model as P4ProjectConfigurationModel).HostPort;
            }
            set
            {
                (Model as P4ProjectConfigurationModel).HostPort = (value ?? string.Empty).Trim();
            }
        }

        public bool HostPortEditable
        {
            get
            {
                return !this.mAws.IsServerPropertyForced("P4.HostPort");
            }
        }
        public string Depot
        {
            get
            {
                return (Model as P4ProjectConfigurationModel).Depot;
            }
            set
            {
                (Model as P4ProjectConfigurationModel).Depot = (value ?? string.Empty).Trim();
            }
        }

        #endregion

        #region validation

        /// <summary>
        /// Returns the message key for HostPort or Depot, or null when valid; any other name always
        /// yields null. It also adds or removes the name in mPropertyErrors so HasErrors and Error
        /// stay in line with the last check.
        /// </summary>
        public override string this[string aColumnName]
        {
            get
            {
                string result = null;


                if (aColumnName == nameof(this.HostPort))
                {
                    result = this.ValidateHostPort();
                }

                else if (aColumnName == nameof(this.Depot))
                {
                    result = this.ValidateDepot();
                }


                if (result != null)
                {
                    // An existing entry takes the new key, so Error shows the latest reason.
                    mPropertyErrors[aColumnName] = result;
                }
                if (result == null && mPropertyErrors.ContainsKey(aColumnName))
                {
                    mPropertyErrors.Remove(aColumnName);
                }
                return result;
            }
        }

        private string ValidateHostPort()
        {
            string hostPortString = this.HostPort;

            if (string.IsNullOrEmpty(hostPortString))
            {
                return "Elravo.SourceControl.Perforce.HostPort.Empty";
            }
            // The comparison ignores case, so "$p4port" is accepted as well.
            if (hostPortString.Equals("$P4Port", StringComparison.InvariantCultureIgnoreCase))
            {
                // When p4config is used, $P4Port serves as a placeholder and should be accepted.
                return null;
            }

            try
            {
                // For "host:1666" this parses with Host "host" and Port 1666, so the value passes.
                // Input the Uri parser cannot accept throws and ends up as InvalidHostPort.
                var hostPort = new Uri($"perforce://{hostPortString}");
                // remark: creating the Uri instance might not fail, if the hostPortString is something like ".:.". See TASK-1813.
                // Anyway, something like TCP has to provide a hostname/port e.g. appended with a colon.
                if (hostPortString.IndexOf(":", StringComparison.Ordinal) > 0)
                {
                    // The check runs only when a colon appears after the first character; plain
                    // "host" skips it and is judged by its host name alone.
                    if (hostPort.Port <= 0 || hostPort.Port > 65535)
                    {
                        return "Elravo.SourceControl.Perforce.HostPort.InvalidPortnumber";
                    }
                }
                if (string.IsNullOrEmpty(hostPort.Host))
                {
                    return "Elravo.SourceControl.Perforce.HostPort.Empty";
                }
            }
            catch (UriFormatException)
            {
                return "Elravo.SourceControl.Perforce.HostPort.InvalidHostPort";
            }

            return null;
        }

        private string ValidateDepot()
        {
            string depotString = this.Depot;

            // Anything shorter than three characters cannot hold "//" plus a name, so it is
            // treated as empty.
            if (string.IsNullOrEmpty(depotString) || depotString.Length < 3)
            {
                return "Elravo.SourceControl.Perforce.Depot.Empty";
            }
            if (!(depotString.StartsWith("//")))
            {
                return "Elravo.SourceControl.Perforce.Depot.MustHaveDoubleSlash";
            }
            if (depotString.IndexOfAny(P4ProjectConfigurationViewModel.ForbiddenDepotChars.ToCharArray()) >= 0)
            {
                return "Elravo.SourceControl.Perforce.Depot.ForbiddenChars";
            }
            if (this.mPrefixForced && !depotString.StartsWith(this.mPrefix))
            {
                return "Elravo.SourceControl.Perforce.Depot.ForcedPrefixFail";
            }

            // The search starts after the leading "//" and looks for the slash that ends the depot
            // name. For "//depot/Proj" it finds index 7, which is not the last index (11), so the
            // value passes. "//depot" gives -1 and "//depot/" gives 7, the last index, so both
            // fail.
            var folderIndex = depotString.IndexOf('/', 2);

            if (folderIndex == -1 || folderIndex == depotString.Length - 1)
            {
                return "Elravo.SourceControl.Perforce.Depot.FolderRequired";
            }

            return null;
        }

        private string ForceRevalidation()
        {
            string error = string.Empty;

            // Each indexer call updates mPropertyErrors. Only the Depot result is returned, and
            // HasErrors ignores the return value.
            error = this[nameof(this.HostPort)];

            error = this[nameof(this.Depot)];

            return error;
        }

        #endregion
    }
}
