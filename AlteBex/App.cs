/*
 * Acts as the Xamarin.Forms application root and holds the shared SQLite connection, the
 * SQLiteServices instance and the native library object that other screens read through
 * App.Current. The two-argument constructor stores these and opens a navigation page on Login. It
 * then pre-fills that page with the stored "login" setting and the "AutoSync" flag. The
 * parameterless constructor assigns nothing, so cnx, connexionServices and ilb stay null.
 * RefreshListesAppels reloads only the list view models that have been assigned to the public
 * fields.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SQLite;
using AlteBex.Service;
using SYMETIX_ClassLib;
using AlteBex.View;
using SylaTor;

namespace AlteBex
{
    public class App : Application
    {

        /// <summary>
        /// Set only by the two-argument constructor and handed out unchanged by connexion().
        /// </summary>
        SQLiteConnection cnx = null;
        public SQLiteServices connexionServices;
        public const string DBName = "BonsSAV.db";

        // Services
        public SylaTor.ILibNative ilb;
        /// <summary>
        /// Read-only access to ilb; modAlteBex.AddLog_static logs through this property.
        /// </summary>
        public ILibNative LibNative
        {
            get { return ilb; }
        }


        /// <summary>
        /// These three fields start null and are only assigned from outside App.
        /// </summary>
        public ViewModel.VM_Appel_et_ListeAppels VMListeAppels = null;
        public ViewModel.VM_EcranSelectionEtatsAppels VM_EcranSelectionEtatsAppels = null;
        public View.vwEcranSelectionEtatDemandeReappro CurrentvwEcranSelectionEtatDemandeReappro = null;

        /// <summary>
        /// Each refresh step runs only when its view model is non-null, so calling this before
        /// either screen exists does nothing.
        /// </summary>
        public void RefreshListesAppels()
        {
            if (VMListeAppels != null)
                VMListeAppels.ReloadAllListeAppel();


            if (VM_EcranSelectionEtatsAppels != null)
                VM_EcranSelectionEtatsAppels.initString();



        }

        public App()
        {

        }

        public App(SQLiteConnection Cnx, ILibNative ilibnative)
        {
            cnx = Cnx;
            connexionServices = new SQLiteServices();
            ilb = ilibnative;
            // The root page of your application
            var MaPage = new Login();
            var MonPageNavigation = new NavigationPage(MaPage);
            MonPageNavigation.Title = "MINEVEL Bons SAV";
            MainPage = MonPageNavigation;

            string LastLogin = ilb.GetSetting("login");
            // A missing setting defaults to "True"; any stored value other than exactly "True",
            // such as "true", gives false.
            bool AutoSync = ilb.GetSetting("AutoSync", "True") == "True" ? true : false;
            // The following cast requires Login's BindingContext to be a VM_Login, otherwise it
            // throws InvalidCastException.
            MaPage.setLogin(LastLogin);
            ((ViewModel.VM_Login)MaPage.BindingContext).AutoSync = AutoSync;
        }


        public SQLiteConnection connexion()
        {
            return cnx;
        }

        protected override void OnStart()
        {
            // Handle when your app starts

        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps

        }

        protected override void OnResume()
        {
            // Handle when your app resumes

        }

        /// <summary>
        /// Because the method is async void, callers cannot await the alert or see when it is
        /// dismissed.
        /// </summary>
        public static async void ShowException(Page pPage, Exception ex)
        {

            await pPage.DisplayAlert("ERREUR", "Une exception s'est produite :\r\n\r\n" + Objets.StrDumpException(ex, 10) + "\r\n", "Ok");

        }

        public void AddLog(string pMessage, int pLogLevel = 0)
        {
            // Uses the same "M2M" tag as modAlteBex.AddLog_static, so both logging paths produce
            // matching entries.
            this.ilb.AddLog_nonstatic(pMessage, pLogLevel, "M2M");
        }

    }
}
