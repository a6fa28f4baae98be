/*
 * Login page that creates its VM_Login with itself as view and gives it the entered credentials.
 * It shows or hides a spinner on request, and its gear button opens the settings window through
 * that view model.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlteBex.View
{
    public partial class Login : ContentPage
    {
        private bool _isBusy;

        public Login()
        {
            BindingContext = new ViewModel.VM_Login(this);
            InitializeComponent();
        }

    public bool MyIsBusy
    {
        get { return _isBusy; }
        set
        {
            _isBusy = value;
            OnPropertyChanged ("MyIsBusy");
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

		public string getLogin()
		{
			// Normalised: "  User1 " becomes "user1", while getPassword returns the password
			// exactly as typed.
			return this.login.Text.ToLower().Trim();
		}
		public void setLogin(string value)
		{
			if (value != null && this.login != null)
			{
				this.login.Text = value;	
			}
		}
		public string getPassword()
		{
			return this.password.Text;
		}

		public void OnGearClick(object sender, System.EventArgs args)
		{
			((ViewModel.VM_Login)BindingContext).openFenetreParametrage();
	    }




    }
}
