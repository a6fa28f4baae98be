using Android.App;
using Android.Content;
using Android.Net;

namespace SYMETIX_ClassLib
{
    /// <summary>
    /// Fonctions qui interrogent l'appareil Android.
    /// </summary>
    public static partial class Objets
    {
        /// <summary>
        /// Vrai si l'appareil a un réseau actif et connecté (pAllowMobile : les réseaux mobiles comptent aussi).
        /// </summary>
        public static bool IsWANConnected(bool pAllowMobile)
        {
            ConnectivityManager cm = (ConnectivityManager)Application.Context.GetSystemService(Context.ConnectivityService);
            return cm.ActiveNetworkInfo != null && cm.ActiveNetworkInfo.IsConnected;
        }

        /// <summary>
        /// Clé matérielle de l'appareil : empreinte de son identifiant Android.
        /// </summary>
        public static string GetHardwareKey()
        {
            return SHA1(Android.Provider.Settings.Secure.GetString(Application.Context.ContentResolver, Android.Provider.Settings.Secure.AndroidId), true);
        }

        public static string AppVersionName
        {
            get { return Application.Context.PackageManager.GetPackageInfo(Application.Context.PackageName, 0).VersionName; }
        }
    }
}
