/*
 * Settings page that shares the login page's VM_Login. It registers itself on the view model,
 * loads the auto-sync flag and the server choice from it, and writes each later change straight
 * back.
 */
using System;
using AlteBex.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlteBex.View
{
    public partial class LoginParametrage : ContentPage
    {
        private bool _isBusy;
        public bool MyIsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                OnPropertyChanged("MyIsBusy");
            }
        }
        public void ShowWaiter()
        {

            waiter.IsRunning = true;
            waiter.IsVisible = true;
        }

        public void HideWaiter()
        {

            waiter.IsRunning = false;
            waiter.IsVisible = false;
        }

        public LoginParametrage(AlteBex.ViewModel.VM_Login viewmodel)
		{
			BindingContext = viewmodel;
			viewmodel.LoginParametrageView = this;
			InitializeComponent();
			// These setters need the controls that InitializeComponent creates; setAutoSync also
			// skips a null checkbox.
			setAutoSync(viewmodel.AutoSync);
			setServer(viewmodel.Server);
            // Subscribed only after setServer, so loading the initial server does not write it
            // back into the view model.
            pkServeur.SelectedIndexChanged += PkServeur_SelectedIndexChanged;
        }

        private void PkServeur_SelectedIndexChanged(object sender, EventArgs e)
        {
            ((VM_Login)BindingContext).Server = this.getServer();
        }

        public  bool getAutoSync()
        {

            return AutoSync.Checked;
        }

        public  void setAutoSync(bool value)
        {

            if (AutoSync != null)
                AutoSync.Checked = value;
        }

		public void onAutoSyncChange(object sender, EventArgs args)
		{
            ((VM_Login)BindingContext).AutoSync = this.getAutoSync();
        }


        public  void setServer(string pServer)
        {

            pkServeur.SelectedItem = pServer;
        }

        public  string getServer()
        {
            // SelectedIndex is -1 when nothing is selected, for instance when setServer got a
            // value not in Items, and indexing with it throws.
            return pkServeur.Items[pkServeur.SelectedIndex];
        }

	}
}
