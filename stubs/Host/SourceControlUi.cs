/*
 * Stand-in for the host authoring tool's source-control user interface: the base view model of a
 * provider's settings page (Elravo.SourceControl.Shared.ViewModels) and the password dialog
 * (Elravo.SourceControl.Shared.Dialogs). The dialog is a plain console prompt here: it asks on
 * standard input and counts an empty or closed input as a cancel.
 */
using System;
using System.ComponentModel;
using Elravo.Utils.Credentials;

namespace Elravo.SourceControl.Shared.ViewModels
{
	public abstract class ScpProjectConfigurationViewModel : INotifyPropertyChanged, IDataErrorInfo
	{
		private object mModel;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>True once a property was changed through the view model.</summary>
		public bool IsModified { get; private set; }

		/// <summary>The settings model; its change notifications run through PropertyChangePipeline.</summary>
		public object Model
		{
			get { return mModel; }
			set
			{
				if (mModel is INotifyPropertyChanged lOld)
					lOld.PropertyChanged -= PropertyChangePipeline;
				mModel = value;
				if (mModel is INotifyPropertyChanged lNew)
					lNew.PropertyChanged += PropertyChangePipeline;
			}
		}

		public abstract string ConfigurationBlob { get; set; }
		public abstract bool HasErrors { get; }
		public abstract bool IsWorkingCopyEditable { get; set; }
		public abstract string Error { get; }
		public abstract string this[string aColumnName] { get; }

		public virtual void PropertyChangePipeline(object sender, PropertyChangedEventArgs e)
		{
			RaisePropertyChanged(e.PropertyName, true);
		}

		protected void RaisePropertyChanged(string aPropertyName, bool aMarkModified)
		{
			if (aMarkModified)
				IsModified = true;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(aPropertyName));
		}
	}
}

namespace Elravo.SourceControl.Shared.Dialogs
{
	public class GenericPasswordDialog
	{
		public string Title { get; set; }
		public string Text { get; set; }
		public string Param1 { get; set; }
		public string Param2 { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public string ErrorText { get; set; }

		/// <summary>
		/// Offers a stored credential first, then asks for user name and password; an empty answer keeps the prefilled user name. Returns
		/// false when the input is closed, as a cancelled dialog does.
		/// </summary>
		public bool GetPassword(string aCredentialKey, bool aImmediateDialog, string aComment, out ElravoCredential aCredential)
		{
			aCredential = null;
			// A stored credential is used without asking, unless the dialog must show at once.
			if (!aImmediateDialog && CredentialHelper.TryGetCredential(aCredentialKey, out aCredential))
			{
				Username = aCredential.Username;
				Password = aCredential.Password;
				return true;
			}
			var lTexts = Elravo.Utils.Manifests.ApplicationManifest.Instance.TextRepository;
			if (!string.IsNullOrEmpty(ErrorText))
				Console.WriteLine(lTexts.LocalizeStringNoFormat(ErrorText));
			Console.WriteLine(lTexts.LocalizeString(Text, Param1, Param2));
			Console.Write("User [{0}]: ", Username);
			string lUser = Console.ReadLine();
			if (lUser == null)
				return false;
			Console.Write("Password: ");
			string lPassword = Console.ReadLine();
			if (lPassword == null)
				return false;
			if (lUser.Trim().Length > 0)
				Username = lUser.Trim();
			Password = lPassword;
			aCredential = new ElravoCredential { Key = aCredentialKey, Username = Username, Password = Password, Comment = aComment };
			CredentialHelper.SaveCredential(aCredential);
			return true;
		}
	}
}
