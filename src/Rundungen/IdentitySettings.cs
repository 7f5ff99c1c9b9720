/*
 * View model for a dialog that chooses the endpoint identity as DNS, SPN or UPN and holds the SPN
 * and UPN texts. The three Has flags act as one choice: setting one to true clears the other two
 * through its change handler, and each change raises PropertyChanged for binding. The constructor
 * preselects a choice from which strings are non-empty. DefaultCommand closes the dialog with true
 * through the delegate assigned to CloseDialog.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using Telrovik.Rundungen.Presentation;

namespace Telrovik.Rundungen
{
    /// <summary>
    /// Names IdentitySettingsWindow as the window for this view model.
    /// </summary>
    [Window(typeof(IdentitySettingsWindow))]
    class IdentitySettings : INotifyPropertyChanged, ICloseDialog
    {
        private bool hasDnsIdentity;
        private bool hasSpnIdentity;
        private bool hasUpnIdentity;
        private string spnIdentity;
        private string upnIdentity;
        private Action<bool?> closeDialog;        

        public IdentitySettings(string spnIdentity, string upnIdentity)
        {
            DefaultCommand = new RelayCommand(OnDefault);
            SpnIdentity = spnIdentity;
            UpnIdentity = upnIdentity;
            // If both strings are set, HasSpnIdentity is set first and HasUpnIdentity then clears
            // it, so UPN ends up selected.
            HasDnsIdentity = String.IsNullOrEmpty(SpnIdentity) && String.IsNullOrEmpty(upnIdentity);
            HasSpnIdentity = !String.IsNullOrEmpty(SpnIdentity);
            HasUpnIdentity = !String.IsNullOrEmpty(UpnIdentity);
        }

        public bool HasDnsIdentity
        {
            get => hasDnsIdentity;
            set
            {
                if (hasDnsIdentity != value)
                {
                    hasDnsIdentity = value;
                    OnHasDnsIdentityChanged();
                    OnPropertyChanged("HasDnsIdentity");
                }
            }
        }

        /// <summary>
        /// Only a change to true clears the others, so setting a flag to false can leave all three
        /// false. The recursion stops because setters ignore unchanged values: clearing an already
        /// false flag does nothing.
        /// </summary>
        void OnHasDnsIdentityChanged()
        {
            if (HasDnsIdentity)
            {
                HasSpnIdentity = false;
                HasUpnIdentity = false;
            }
        }

        public bool HasSpnIdentity
        {
            get => hasSpnIdentity;
            set
            {
                if (hasSpnIdentity != value)
                {
                    hasSpnIdentity = value;
                    OnHasSpnIdentityChanged();
                    OnPropertyChanged("HasSpnIdentity");
                }
            }
        }

        void OnHasSpnIdentityChanged()
        {
            if (HasSpnIdentity)
            {
                HasDnsIdentity = false;
                HasUpnIdentity = false;
            }
        }

        public bool HasUpnIdentity
        {
            get => hasUpnIdentity;
            set
            {
                if (hasUpnIdentity != value)
                {
                    hasUpnIdentity = value;
                    OnHasUpnIdentityChanged();
                    OnPropertyChanged("HasUpnIdentity");
                }
            }
        }

        void OnHasUpnIdentityChanged()
        {
            if (HasUpnIdentity)
            {
                HasDnsIdentity = false;
                HasSpnIdentity = false;
            }
        }

        public string SpnIdentity
        {
            get => spnIdentity;
            set
            {
                // Notifies only on a real change under ordinal comparison; a change between null
                // and an empty string counts as a change.
                if (!String.Equals(spnIdentity, value, StringComparison.Ordinal))
                {
                    spnIdentity = value;
                    OnPropertyChanged("SpnIdentity");
                }
            }
        }

        public string UpnIdentity
        {
            get => upnIdentity;
            set
            {
                if (!String.Equals(upnIdentity, value, StringComparison.Ordinal))
                {
                    upnIdentity = value;
                    OnPropertyChanged("UpnIdentity");
                }
            }
        }

        public ICommand DefaultCommand { get; }

        /// <summary>
        /// The parameter is ignored. CloseDialog must have been assigned before the command runs.
        /// </summary>
        void OnDefault(object parameter)
        {
            CloseDialog(true);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public Action<bool?> CloseDialog
        {
            // Only this class invokes the delegate; the host supplies it through the public
            // setter.
            private get => closeDialog;
            set
            {
                // Delegate equality compares target and method, so assigning the same handler
                // again raises no notification.
                if (!Equals(closeDialog, value))
                {
                    closeDialog = value;
                    OnPropertyChanged("CloseDialog");
                }
            }
        }
    }
}
