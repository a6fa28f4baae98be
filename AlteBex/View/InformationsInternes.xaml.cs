/*
 * Page bound to a VM_BonSAV. It always applies ReadOnlyStyle as myStyle, and it drops focus from
 * its editor whenever the view model reports read-only.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlteBex.View
{
    public partial class InformationsInternes : ContentPage
    {
		public ViewModel.VM_BonSAV viewmodel;
		public InformationsInternes(ViewModel.VM_BonSAV pviewmodel)
		{
			viewmodel = pviewmodel;
			this.BindingContext = viewmodel;
			InitializeComponent();
			this.Resources["myStyle"] = this.Resources["ReadOnlyStyle"];
		}


		public void onEditorFocused(object sender, FocusEventArgs e)
		{
			if (!viewmodel.IsNotReadOnly)
			    EditorInfos.Unfocus();
		}


	}

}
