/*
 * Connects an Android Xamarin.Forms app to a server through a local SQLite database and one shared
 * FTP helper, and every exchanged file has a hashed name. Login stores the user and the FTP
 * directory names derived from it in static fields, so CheckLogin (or SetB1MLogin followed by
 * initVarsFTP) has to run before any sync method. Downloads start in ScanDownloadAndRunDataUpdate,
 * which lists the incoming directory and passes each recognised file to a getter (download,
 * decrypt and decompress, integrate into tables) or to the ACK, NACK, log and database handlers.
 * Uploads start in SendDatas, which selects rows whose StatutSynchro is 'A envoyer', serialises
 * them as a DataSet, compresses and encrypts the XML, uploads it and drops a notification file for
 * the server. Encryption keys are Kcom plus the login, plus the hardware key once the server has
 * acknowledged it, and running flags taken through DemarreSiLibre stop two downloads from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

using Android.Content;
using System.IO;
using AndroidX.Core.Content;
using System.Xml.Schema;
using System.Data;
using ZenviTo;
using SQLite;
using static AlteBex.App;
using Xamarin.Forms;
using static SYMETIX_ClassLib.Objets;
using SYMETIX_SQLiteTools;
using static SYMETIX_FTPClientHelper.FTPClientHelper;
using Xamarin.Forms.PlatformConfiguration;
using Android.App;
using SYMETIX_FTPClientHelper;
using Android.Util;
using System.Diagnostics;
using LanveTra;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using System.Web;

namespace SylaTor
{
    /// <summary>
    /// All fields are static, so every instance shares one login, one FTP helper, one SQLite
    /// connection and the context of the last instance constructed.
    /// </summary>
    public class LanveTra : ILibNative
    {
        /// <summary>
        /// Set by each constructor call; TEMP builds its path from this context's cache directory,
        /// and InstallFtpVersion uses it to reach external storage and to start the installer.
        /// </summary>
        static private Android.Content.Context MyAppContext;
        /// <summary>
        /// Built over cnSQL by SetSQLiteConnexion_static; every query, integration and send method
        /// reads through it, so a connection must be installed before they run.
        /// </summary>
        static private SYMETIX_SQLiteTools_Android sqlTools;
        public const string AppName = "MINEVEL-Mobile";
        private const string K = "<KEY>";
        /// <summary>
        /// Every encryption key built in this class starts with Kcom, followed by the login and
        /// then by HK once HKACK is true, or followed by "tous" for the files shared by all users.
        /// </summary>
        private const string Kcom = "<ENCRYPTION_KEY>";
        /// <summary>
        /// Field separator of the login parameter file, which CheckLogin reads as the character
        /// that follows the file's first 40 characters.
        /// </summary>
        static private char Sep;
        /// <summary>
        /// Taken through DemarreSiLibre and cleared by the holder when its work ends;
        /// ScanDownloadAndRunDataUpdate, DirectDownloadAppels and DirectDownloadCheckListParams
        /// share it, so only one of them downloads at a time.
        /// </summary>
        static private bool ScanDownloadAndRunDataUpdate_AlreadyRunning = false;
        /// <summary>
        /// Shared by GetACK_simple and GetACK_multi; GetACK runs them one after the other, and each
        /// clears it in its finally block so the next one can take it.
        /// </summary>
        static private bool GetACK_AlreadyRunning = false;
        /// <summary>
        /// Hashed incoming file names. ScanDownloadAndRunDataUpdate recomputes all of them whenever
        /// FileNameHKACK no longer matches the hash for the current login, so a change of user
        /// refreshes the whole set.
        /// </summary>
        static private string FileNameHKACK = "";
        static private string FileNameACK = "";
        static private string FileNameNACK = "";
        static private string FileNameARTICLES = "";
        static private string FileNameAPPELS = "";
        static private string FileNameCONGES = "";
        static private string FileNameDEMANDESREAPPRO = "";
        static private string FileNameDEMANDELOGS = "";
        static private string FileNameDEMANDEDB = "";
        /// <summary>
        /// Hashed from a name shared by all users rather than from a login, so it is computed once
        /// when the type is initialised.
        /// </summary>
        static private string FileNameCHECKLISTPARAMS = SYMETIX_ClassLib.Objets.SHA1("pour:tous:CHECKLISTPARAMS", false);
        static private string FileNameRESTORE = "";

        /// <summary>
        /// Lower-cased, trimmed login set by CheckLogin or SetB1MLogin; all FTP directory names,
        /// file names, settings sections and keys are derived from it.
        /// </summary>
        static private string B1MLogin;
        /// <summary>
        /// These three values are decrypted from the per-login settings at successful login;
        /// GetNewIdBonSAV builds slip ids from them and writes LastIdBonSAV back.
        /// </summary>
        static private string empID;
        static private string IdSociete;
        static private string LastIdBonSAV;

        /// <summary>
        /// Loaded from the AutoSync setting by LoadEnableBackgroundSyncFromPrefs, and true when
        /// that setting is missing.
        /// </summary>
        public static bool EnableBackgroundSync = false;

        public const int GetDataTimeout = 60 * 1000; // Temps maximal pour recevoir les fichiers RESTORE, INFOS, APPELS, ARTICLES, FICHEVISUTYPE : 60 sec
        public const int SendDataTimeout = 30 * 1000; // Temps maximal pour envoyer chaque fichier (BONSAV, LOGSINTEGR, ...) : 30 sec
        public const int DownloadAppTimeout = 5 * 60 * 1000; // Temps maximal pour télécharger une nouvelle version de l'apk : 5 min

        /// <summary>
        /// Automatic retry count given to the FTP helper by the constructor;
        /// ScanDownloadAndRunDataUpdate lowers it to 1 only while listing the incoming directory
        /// and then restores it.
        /// </summary>
        private const int FTPNbAutoRetry = 5;

        /// <summary>
        /// Shared connection; the constructor runs the database file check only while neither this
        /// field nor the constructor's argument is set.
        /// </summary>
        private static SQLite.SQLiteConnection cnSQL = null;

        /// <summary>
        /// Clé de la tablette
        /// </summary>
        private static string HK = GetHardwareKey();

        /// <summary>
        /// Incoming directory "/" + SHA1("SERVER-" + login) and outgoing directory "/" + SHA1(login
        /// + "-SERVER"); the two word orders give each direction its own directory for the same
        /// login.
        /// </summary>
        static string FTPDirGet;
        static string FTPDirSend;
        /// <summary>
        /// Directory where every notification file is dropped, whatever the login.
        /// </summary>
        static string FTPDirNotif = SHA1("NOTIFSERVER", false);

        /// <summary>
        /// In-memory copy of the per-login HKACK setting; CheckLogin, SendDataSet and the getter
        /// constructor reload it from settings, so the stored setting is the reference value.
        /// </summary>
        static private bool HKACK = false;

        /// <summary>
        /// CheckLogin sets this when the server parameters cannot be fetched; LastErrorMessage
        /// collects failures of background downloads until resetLastErrorMessage clears it.
        /// </summary>
        public static string LastLoginMessage = "";
        public static string LastErrorMessage;

        public static string FTPError { get { return FTP.LastErrorMessage; } }
        /// <summary>
        /// Name of the notification file, the same hash as FTPDirSend but without the leading
        /// slash.
        /// </summary>
        static string NomFicNotif;

        /// <summary>
        /// Messages whose level is at most this value are written to the log file, and every
        /// message goes to the Android log; level 0 marks errors and higher numbers add detail.
        /// </summary>
        static private int LogLevel = 5;
        public static string LogFile = "";
        private static object lockLogFile = new Object();
        private static object lockSendLogs = new Object(); // un envoi des logs à la fois ; lockLogFile n'est pris que pour copier et vider le journal, les logs ne bloquent pas pendant l'envoi
        /// <summary>
        /// Guards only the test-and-set in DemarreSiLibre, so two threads cannot both see a flag as
        /// free.
        /// </summary>
        private static object lockAlreadyRunning = new Object();

        /// <summary>
        /// Cache directory with a trailing slash, so callers append file names directly; it yields
        /// an empty string while no context has been given.
        /// </summary>
        public static string TEMP
        {
            get
            {
                if (MyAppContext == null)
                    return "";

                return $"{MyAppContext.CacheDir}/";
            }
        }

        private const int FTPNbAutoRetry2 = 1;
        /// <summary>
        /// Single FTP helper shared by every method and nested class; its connection and
        /// LastErrorMessage are global state, which is why FTPError reads it and why ReinitDB and
        /// the directory listing lock it.
        /// </summary>
        private static FTPClientHelper FTP = new FTPClientHelper("", "", "", true, false, "", "/", false, true);
        /// <summary>
        /// Raised when the database check fails and lowered only when SendNotifCorruption uploads
        /// its marker; SendDatas sends the notice again while it stays raised.
        /// </summary>
        public static bool NeedSendAlertCorruption = false;

        /// <summary>
        /// Sets the login without any check; initVarsFTP must follow so the FTP directory names and
        /// the notification name match it.
        /// </summary>
        public void SetB1MLogin(string pB1MLogin)
        {
            B1MLogin = pB1MLogin;
        }

        /// <summary>
        /// Reads the "login" entry of the "Params" section; the constructor's corruption path uses
        /// it to name the notices and the uploaded support files.
        /// </summary>
        public string GetLastLoginUsed()
        {
            return GetSetting("login");
        }

        /// <summary>
        /// Sets up logging first so every later step can log, selects the FTP server from the saved
        /// setting, fixes the helper's defaults, then checks the database file when no connection
        /// exists yet. A failed check raises the corruption flag, tries to notify the server, warns
        /// the user and uploads the logs and the database under the last login with "_CORRUPTED"
        /// appended; an exception during the check is only logged, so the constructor goes on.
        /// </summary>
        public LanveTra(Android.Content.Context pContext, SQLiteConnection pCnSQL = null)
        {
            MyAppContext = pContext;

            try
            {
                // Log file in the documents folder named after the product; it has to be set
                // before AddLog writes, since AddLog appends to this path.
                LogFile = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), My.Application.Info.ProductName + ".log");
                AddLog("Starting " + My.Application.Info.ProductName + " ; SysInfo=" + SYMETIX_ClassLib.Objets.GetSystemInfos(), 3); ;
            }
            catch (Exception e)
            {
                Alert("Exception", e.Message + e.StackTrace);
            }

            // "Principal" is the default; SetServer_static treats every name other than its two
            // test names as the main server.
            SetServer(GetSetting("Server", "Principal"));

            // Helper-wide defaults for every later transfer: deletion on get and overwriting are
            // on, FTPNbAutoRetry retries with a delay of 5, and tracing is off.
            FTP.AutoDeleteOnGet = true;
            FTP.AutoOverwrite = true;
            FTP.AutoRetry = FTPNbAutoRetry;
            FTP.AutoRetry_Delay = 5;
            FTP.TraceEnabled = false;

            // The file check runs only when no connection is supplied and none is installed;
            // otherwise a supplied connection is installed and no check is made.
            if (pCnSQL == null && cnSQL == null)
            {
                string DBFileName = "BonsSAV.db";
                string DBFullPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), DBFileName);

                var chrono = new Stopwatch();

                try
                {
                    chrono.Start();

                    if (CheckDB(DBFullPath) == true)
                    {
                        chrono.Stop();
                        TimeSpan elapsed = chrono.Elapsed;
                        // Formats hours, minutes, seconds and hundredths, so 1 234 ms gives
                        // "00:00:01.23".
                        var elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                        elapsed.Hours, elapsed.Minutes, elapsed.Seconds,
                        elapsed.Milliseconds / 10);
                        long len = FileSize(DBFullPath, true);
                        AddLog("Vérification de la base de données " + DBFullPath + " : Ok.      Temps passé : " + elapsedTime + " pour " + len.ToString() + " octets", 3);
                    }
                    else
                    {
                        chrono.Stop();
                        AddLog("Vérification de la base de données " + DBFullPath + " : ECHEC. -> La base de données est corrompue. Réinitialisez les données dès que possible.", 0);
                        // The flag stays raised until a later SendNotifCorruption succeeds, so
                        // SendDatas sends the notice again.
                        NeedSendAlertCorruption = true;
                        try
                        {
                            // Both notices are best-effort: an FTP failure here must not stop the
                            // alert and the uploads that follow.
                            SendNotifCorruption(GetLastLoginUsed());
                            SendServerNotif(GetLastLoginUsed());
                        }
                        catch { }
                        Alert("Vérification de la base", "ATTENTION : Votre base de données est corrompue. Il se peut que vous ne receviez plus les appels qui vous sont attribués et que vos enregistrements soient incohérents.\n\nUn mail a été envoyé automatiquement pour prise en charge de cet incident, cependant en cas d'absence d'informations complémentaires veuillez contacter votre responsable avant utilisation de l'application.");

                        // The suffix sets these support uploads apart from routine ones, since the
                        // remote file names begin with the login passed in.
                        string lastU = GetLastLoginUsed() + "_CORRUPTED";
                        SendLogs(lastU);
                        SendDB(lastU);
                    }
                }
                catch (Exception e)
                {
                    AddLog("Une exception s'est produite à la vérification de la base de données : " + e.Message + e.StackTrace, 1);
                }
            }
            else
            {
                if (pCnSQL != null)
                    SetSQLiteConnexion_static(pCnSQL);
            }
        }

        /// <summary>
        /// With no argument, takes the connection held by the running application object; sqlTools
        /// is rebuilt in both cases, so it follows the connection just installed.
        /// </summary>
        static public void SetSQLiteConnexion_static(SQLiteConnection pCnx = null)
        {
            if (pCnx == null)
                cnSQL = ((AlteBex.App)Xamarin.Forms.Application.Current).connexionServices.cnx;
            else
                cnSQL = pCnx;

            sqlTools = new SYMETIX_SQLiteTools_Android(cnSQL);
        }

        public void SetSQLiteConnexion(SQLiteConnection pCnx = null)
        {
            SetSQLiteConnexion_static(pCnx);
        }

        public void SetServer(string pServer)
        {
            SetServer_static(pServer);
        }

        /// <summary>
        /// "Développement" and "Démonstration" select test parameter sets; any other name,
        /// "Principal" included, selects the main server's parameters.
        /// </summary>
        static public void SetServer_static(string pServer)
        {
            AddLog("SetServer(" + pServer + ")", 2);

            if (pServer == "Développement")
            {
                FTP.SetParams(pHost: "ftp-test.example"
                                    , pUser: "mobiletest_user"
                                    , pPassword: "<TEST_FTP_PASSWORD>"
                                    , false, false, SYMETIX_ClassLib.Objets.AppPath, "/", false, false);
            }
            else if (pServer == "Démonstration")
            {
                FTP.SetParams(pHost: "ftp-demo.example"
                                    , pUser: "demo_user"
                                    , pPassword: "<DEMO_FTP_PASSWORD>"
                                    , false, false, SYMETIX_ClassLib.Objets.AppPath, "/", false, false);
            }
            else
            {
                FTP.SetParams(pHost: "ftp.example"
                                    , pUser: "mobiledata_user"
                                    , pPassword: "<FTP_PASSWORD>"
                                    , false, false, SYMETIX_ClassLib.Objets.AppPath, "/", false, false);
            }
        }

        static public void SetLogLevel(int pLogLevel)
        {
            LogLevel = pLogLevel;
        }

        public void SetLogLevel_nonstatic(int pLogLevel)
        {
            SetLogLevel(pLogLevel);
        }

        /// <summary>
        /// Writes "[yyyy-MM-dd HH:mm:ss.fff] - level - message" to the log file when pLevel is at
        /// most LogLevel: with LogLevel 5, a level 3 call is written and a level 6 call is not. The
        /// Android log receives the stamped line in the first case and the bare message in the
        /// second. lockLogFile orders these appends with the copy and truncation done in
        /// SendLogs_static.
        /// </summary>
        static public void AddLog(string pMessage, int pLevel = 0, string pTag = "M2M")
        {
            string Texte = pMessage;

            if (pLevel <= LogLevel)
            {
                lock (lockLogFile)
                {
                    /* Temps */
                    string timestamp = DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss.fff]");
                    Texte = timestamp + " - " + pLevel + " - " + pMessage;
                    // Throws when LogFile cannot be written; callers that must not fail use
                    // AddLog_NoFail.
                    System.IO.File.AppendAllText(LogFile, Texte + "\r\n");
                }
            }
            Android.Util.Log.Info(pTag, Texte);
        }

        /// <summary>
        /// Errors go out at level 0, so they reach the file at any non-negative LogLevel; other
        /// messages use level 3.
        /// </summary>
        public static void AddLog(string pMessage, bool isError)
        {
            if (isError)
                AddLog(pMessage);
            else
                AddLog(pMessage, 3);
        }

        public String getLogFile()
        {
            return LogFile;
        }

        public void setLogFile(String pLogFile)
        {
            LogFile = pLogFile;
        }

        public void AddLog_nonstatic(string pMessage, int pLevel = 0, string pTag = "M2M")
        {
            AddLog(pMessage, pLevel, pTag);
        }

        public string UrlEncode(string sourceStr)
        {
            return HttpUtility.UrlEncode(sourceStr);
        }

        /// <summary>
        /// Returns false without opening anything when the base URL is null or empty or the
        /// parameters are null; otherwise it opens baseUrl followed by the encoded parameters and
        /// returns true.
        /// </summary>
        public bool openUri(string baseUrl, string parametersToFormat)
        {
            if ((baseUrl == null) || (baseUrl.Length == 0) || (parametersToFormat == null))
                return false;

            // Line breaks and both kinds of slash become spaces before encoding, so "a/b\nc" is
            // appended as "a+b+c".
            parametersToFormat = parametersToFormat.Replace('\r', ' ');
            parametersToFormat = parametersToFormat.Replace('\n', ' ');
            parametersToFormat = parametersToFormat.Replace('/', ' ');
            parametersToFormat = parametersToFormat.Replace('\\', ' ');

            Xamarin.Forms.Device.OpenUri(new Uri(baseUrl + HttpUtility.UrlEncode(parametersToFormat)));
            return true;
        }

        /// <summary>
        /// True while no password hash is stored for this login, so CheckLogin has to reach the
        /// server before it can accept it.
        /// </summary>
        public bool isFirstConnection(string pLogin)
        {
            return (LocalGetSetting(AppName, pLogin, "Password") == "");
        }

        /// <summary>
        /// Same derivation as the start of CheckLogin; needed after SetB1MLogin, or the FTP
        /// directories and the notification name stay those of the previous login.
        /// </summary>
        public void initVarsFTP()
        {
            FTPDirGet = "/" + SHA1("SERVER-" + B1MLogin, false);
            FTPDirSend = "/" + SHA1(B1MLogin + "-SERVER", false);
            NomFicNotif = SHA1(B1MLogin + "-SERVER", false);
        }

        /// <summary>
        /// Accepts the login when SHA1 of the typed password equals the stored hash. The server's
        /// parameter file is fetched first when no hash is stored yet or the device is online, so a
        /// password changed on the server replaces the local one; offline, the stored hash alone
        /// decides. Returns false on a wrong password or when no hash could be obtained, with the
        /// fetch failure left in LastLoginMessage.
        /// </summary>
        public bool CheckLogin(string pLogin, string pPassword)
        {
            string[] Authentification = null;
            string Password = null;

            string NomFicParams = null;
            bool online = IsWANConnected(true);

            LastLoginMessage = "";


            // Normalised once here; every hash and settings key below uses this form, so "Abc "
            // and "abc" are the same user.
            B1MLogin = pLogin.Trim().ToLower();
            FTPDirGet = "/" + SHA1("SERVER-" + B1MLogin, false);
            FTPDirSend = "/" + SHA1(B1MLogin + "-SERVER", false);
            NomFicNotif = SHA1(B1MLogin + "-SERVER", false);


            Password = SYMETIX_ClassLib.Objets.LocalGetSetting(AppName, B1MLogin, "Password");

            // Si on n'a pas encore d'info sur cet utilisateur, ou que le téléphone est en ligne, alors on récupère les infos sur le serveur (les valeurs sur le serveur sont à jour)
            if ((string.IsNullOrEmpty(Password)) | online)
            {
                try
                {
                    // The parameter file name is hashed from "pour:" + login + ":params" and
                    // fetched by bare name, outside FTPDirGet.
                    NomFicParams = SHA1("pour:" + B1MLogin + ":params", false);
                    // ON COMMENCE PAR CHECKER LE MDP ET RECUPERER LES INFOS DES COMMERCIAUX
                    if (!FTP.FTPGet(NomFicParams
                                        , TEMP
                                        , pAutoDeleteFromFTP: true))
                    {
                        // A "(550)" reply, the FTP code for a missing file, is tolerated when a
                        // local hash exists, so the local check below decides; any other failure
                        // is raised.
                        if (!String.IsNullOrEmpty(Password)) // SERVER unaivalable but local data are present.
                        {
                            if (!FTPError.Contains("(550)")) // a network issue occured, not a server issue.
                            {
                                FTP.Disconnect();
                                LastLoginMessage = "Impossible de récupérer le paramétrage sur le serveur FTP : " + FTPError;
                                AddLog("Impossible de récupérer le paramétrage " + NomFicParams + " sur le serveur FTP : " + FTPError);
                                // This exception, like the one below, is caught by the catch at
                                // the end of this try, which only logs; the method then falls
                                // through to the hash check, so callers get true or false, never
                                // the exception.
                                throw new SylaTorException("Impossible de récupérer le paramétrage sur le serveur FTP : " + FTPError);
                            }
                        }
                        else
                        {
                            FTP.Disconnect();
                            LastLoginMessage = "Impossible de récupérer le paramétrage sur le serveur FTP : " + FTPError;
                            AddLog("Impossible de récupérer le paramétrage " + NomFicParams + " sur le serveur FTP : " + FTPError);
                            throw new SylaTorException("Impossible de récupérer le paramétrage sur le serveur FTP : " + FTPError);
                        }
                    }
                    else
                    {
                        String paramLoginFile = FileRead(TEMP + NomFicParams);
                        // The 41st character is the separator, so field 0, the password hash, is
                        // expected to be exactly 40 characters; fields 1 to 4 hold the name,
                        // employee id, company id and last slip id, encrypted with Kcom plus the
                        // login.
                        Sep = paramLoginFile.ToCharArray()[40];
                        Authentification = paramLoginFile.Split(Sep);
                        My.Computer.FileSystem.DeleteFile(TEMP + NomFicParams);
                        Password = Authentification[0];
                        // Only the name is decrypted before saving; the three ids are saved
                        // encrypted and decrypted again at each successful login.
                        LocalSaveSetting(AppName, B1MLogin, "empName", StrDecrypt(Authentification[1], Kcom + B1MLogin, false));
                        LocalSaveSetting(AppName, B1MLogin, "empID", Authentification[2]);
                        LocalSaveSetting(AppName, B1MLogin, "IdSociete", Authentification[3]);
                        LocalSaveSetting(AppName, B1MLogin, "LastIdBonSAV", Authentification[4]);
                    }

                    // PUIS ON GARDE LE PWD DU SERVEUR (vérifié ci-dessous) : un mot de passe changé sur le serveur remplace l'ancien
                    LocalSaveSetting(AppName, B1MLogin, "Password", Password);

                    FTP.Disconnect();
                }
                catch (Exception e)
                {
                    AddLog("CheckLogin : Une exception imprévue s'est produite : " + e.Message + e.StackTrace);
                    FTP.Disconnect();
                }
            }

            // Reads the stored hash, which at this point holds the server's value when the
            // parameter file was just fetched.
            if (SHA1(pPassword, false) == LocalGetSetting(AppName, B1MLogin, "Password"))
            {
                empID = StrDecrypt(LocalGetSetting(AppName, B1MLogin, "empID"), Kcom + B1MLogin, false);
                IdSociete = StrDecrypt(LocalGetSetting(AppName, B1MLogin, "IdSociete"), Kcom + B1MLogin, false);
                LastIdBonSAV = StrDecrypt(LocalGetSetting(AppName, B1MLogin, "LastIdBonSAV"), Kcom + B1MLogin, false);

                // Saves the login as typed, not in its normalised form.
                LocalSaveSetting(AppName, "Config", "LastLogin", pLogin);
                // Restores this user's hardware-key acknowledgement so SendDataSet and the getters
                // choose the right key.
                HKACK = LocalGetSetting(AppName, B1MLogin, "HKACK", "false") == "true";


                // SendHK uploads the encrypted hardware key and a notification; its outcome does
                // not change the login result.
                if (online) // Si on est connecté to Internet, on notifie le serveur de notre présence, et on vérifie que le login & mdp sont toujours valides
                    SendHK();
                return true;
            }
            else
            {
                return false;
            }
        }

        public void LoadEnableBackgroundSyncFromPrefs()
        {
            EnableBackgroundSync = (GetSetting("AutoSync", "True") == "True");
        }

        /// <summary>
        /// Starts from placeholder versions and, when online, reads "/updates/versions.dat":
        /// UpdateAvailable compares the installed version with the latest one, UpdateRequired with
        /// the minimal one. Offline or after a failed download, the placeholders are what gets
        /// compared.
        /// </summary>
        public SoftwareUpdateInfos GetSoftwareUpdateInfos()
        {
            SoftwareUpdateInfos UpdateInfos = new SoftwareUpdateInfos();
            UpdateInfos.InstalledVersion = My.Application.Info.Version;
            UpdateInfos.MinimalVersion = "1.0.0.0def";
            UpdateInfos.LastVersion = "1.0.0.0def";
            UpdateInfos.UpdateMessage = "";

            if (SYMETIX_ClassLib.Objets.IsWANConnected(true))
            {
                try
                {
                    FTP.LastErrorMessage = "";
                    // Mise a jour des version en cours.
                    if (FTP.FTPGet("/updates/versions.dat", TEMP, pAutoDeleteFromFTP: true))
                    {
                        // The file holds three lines in this order: minimal version, latest
                        // version, then a free update message.
                        var vers = new System.IO.StringReader(SYMETIX_ClassLib.Objets.FileRead(TEMP + "/versions.dat"));
                        UpdateInfos.MinimalVersion = vers.ReadLine().Trim();
                        UpdateInfos.LastVersion = vers.ReadLine().Trim();
                        UpdateInfos.UpdateMessage = vers.ReadLine();

                        AddLog("GetSoftwareUpdateInfos : Current=" + UpdateInfos.InstalledVersion + ", Minimal =" + UpdateInfos.MinimalVersion + ", LastVersion=" + UpdateInfos.LastVersion + ", UpdateMessage=" + UpdateInfos.UpdateMessage, 4);
                    }
                    else
                    {
                        AddLog("GetSoftwareUpdateInfos : Le téléchargement a échoué : " + FTP.LastErrorMessage, 1);
                    }
                }
                catch (Exception ex)
                {
                    AddLog("GetSoftwareUpdateInfos : EXCEPTION : " + ex.Message + ex.StackTrace);
                    UpdateInfos.LastVersion = UpdateInfos.LastVersion + ex.Message + ex.StackTrace;
                }
            }
            else
                AddLog("GetSoftwareUpdateInfos : Pas connecté à internet", 4);

            UpdateInfos.UpdateAvailable = SYMETIX_ClassLib.Objets.IsUpperVersion(UpdateInfos.InstalledVersion, UpdateInfos.LastVersion);
            UpdateInfos.UpdateRequired = SYMETIX_ClassLib.Objets.IsUpperVersion(UpdateInfos.InstalledVersion, UpdateInfos.MinimalVersion);
            AddLog("GetSoftwareUpdateInfos : UpdateAvailable=" + UpdateInfos.UpdateAvailable.ToString() + ", UpdateRequired=" + UpdateInfos.UpdateRequired.ToString(), 4);
            return UpdateInfos;
        }

        /// <summary>
        /// Downloads the installer package into the app's external files directory with a
        /// five-minute limit, then asks Android to install it through a FileProvider content URI
        /// with read permission granted. Nothing happens when offline; a failed download or install
        /// is logged and shown in an alert.
        /// </summary>
        public void InstallFtpVersion()
        {
            try
            {
                if (IsWANConnected(true))
                {
                    string storage = MyAppContext.GetExternalFilesDir(null).AbsolutePath;

                    if (FTP.FTPGet("/updates/fr.zalteren.minevel.bonssav.apk", storage, pAutoDeleteFromFTP: true, pTimeout: DownloadAppTimeout))
                    {
                        Android.Content.Intent intent = new Android.Content.Intent(Android.Content.Intent.ActionView);
                        intent.SetDataAndType(FileProvider.GetUriForFile(MyAppContext, "MINEVELMobile.provider", new Java.IO.File(storage + "/fr.zalteren.minevel.bonssav.apk")), "application/vnd.android.package-archive");
                        // NewTask is needed to start an activity from a context that is not itself
                        // an Activity.
                        intent.AddFlags(ActivityFlags.NewTask);
                        intent.AddFlags(ActivityFlags.GrantReadUriPermission);
                        MyAppContext.StartActivity(intent);
                    }
                    else
                    {
                        AddLog("Le téléchargement de la mise à jour a échoué: " + FTP.LastErrorMessage);
                        Alert("Mise à jour échouée", "Le téléchargement de la mise à jour a échoué : " + FTP.LastErrorMessage);
                    }
                }
            }
            catch (System.Exception e)
            {
                AddLog("L'installation de la mise à jour a échoué: " + e.Message);
                Alert("Mise à jour échouée", "L'installation de la mise à jour a échoué: " + e.Message);
            }
        }

        /// <summary>
        /// Posts the work to the main thread, where dialogs must be built, so it can be called from
        /// sync threads; it returns before the dialog appears.
        /// </summary>
        static public void Alert(string pTitle, string pMessage, bool pShowOkButton = true)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                Android.App.AlertDialog.Builder dialog = new Android.App.AlertDialog.Builder(Forms.Context);
                dialog.SetTitle(pTitle);
                dialog.SetMessage(pMessage);
                if (pShowOkButton)
                    dialog.SetNeutralButton("Ok", delegate { return; });
                dialog.Show();
            });
        }

        /// <summary>
        /// Asks the server to reinitialise the given login, or the current one, by uploading an
        /// empty "REINIT" marker and a notification, then deletes the local database file. Returns
        /// false without deleting when either upload fails or throws. It also switches FTPDirSend
        /// and NomFicNotif to that login.
        /// </summary>
        public bool ReinitDB(string pLogin = "")
        {
            string aLogin;

            if (pLogin != "")
                aLogin = pLogin;
            else
                aLogin = B1MLogin;

            aLogin = aLogin.ToLower().Trim();

            string NomFic = SHA1("de:" + aLogin + ":REINIT", false);
            FTPDirSend = "/" + SHA1(aLogin + "-SERVER", false);

            FileWrite(TEMP + NomFic, "");
            try
            {

                AddLog("ReInitDB : FTPSend(" + TEMP + NomFic + ", " + FTPDirSend + ")", 4);
                // Locking FTP keeps the marker and its notification from interleaving with the
                // directory listing, which locks the same object.
                lock (FTP)
                {
                    if (!FTP.FTPSend(TEMP + NomFic, FTPDirSend, null, true, "", false, null, -1))
                    {
                        return false;
                    }

                    NomFicNotif = SYMETIX_ClassLib.Objets.SHA1(aLogin + "-SERVER", false);
                    if (!SendServerNotif(""))
                    {
                        AddLog("ReInitDB : L'envoi de la demande de reinit a réussi, mais pas l'envoi de la notif au serveur.", 1);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                AddLog("ReinitDB:FTPSend Exception (server?):" + ex.Message + ex.StackTrace, 0);
                return false;
            }
            string DBFileName = "BonsSAV.db";

            string DBFullPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), DBFileName);
            // Reached only after both uploads have succeeded.
            System.IO.File.Delete(DBFullPath);
            return true;
        }


        public bool SendDB(string pLogin)
        {
            return SendDB_static(pLogin);
        }

        /// <summary>
        /// Compresses the database to a .gz beside it and uploads it to "/support" as
        /// login_yyyyMMdd_HHmmss_BonsSAV.db.gz, up to nRetry attempts with a five-minute limit
        /// each. The logged time and rate are those of the last attempt, since the stopwatch is
        /// reset every time; the .gz is deleted afterwards. Returns whether an attempt succeeded.
        /// </summary>
        static public bool SendDB_static(string pLogin, int nRetry = FTPNbAutoRetry2)
        {
            var chrono = new Stopwatch();

            string DBFileName = "BonsSAV.db";

            string DBFullPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), DBFileName);
            string DBGZipName = DBFullPath + ".gz";
            try
            {
                // Removes a leftover archive before compressing; any error there is ignored.
                System.IO.File.Delete(DBGZipName);
            }
            catch (Exception) { }
            SYMETIX_GZip.FileCompress(DBFullPath, DBGZipName);

            bool FtpOK = false;
            int nbTentatives = 0;

            while ((!FtpOK) && (nbTentatives < nRetry))
            {
                nbTentatives++;
                chrono.Reset();
                chrono.Start();
                FtpOK = FTP.FTPSend(DBGZipName, "/support", null, true, pLogin + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_BonsSAV.db.gz", true, null, DownloadAppTimeout);
                chrono.Stop();
            }

            TimeSpan elapsed = chrono.Elapsed;
            var elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}",
                   elapsed.Hours, elapsed.Minutes, elapsed.Seconds,
                   elapsed.Milliseconds / 10);
            long len = FileSize(DBGZipName, true);
            string s = "ERREUR : " + FTP.LastErrorMessage + " (Temps passé : " + elapsedTime + " pour " + len.ToString() + " octets à envoyer) ";

            if (FtpOK)
            {
                // Rate in KiB per second: 2 097 152 bytes sent in 4 s gives 2097152 / 4 / 1024 =
                // 512 ko/s.
                s = "Ok (Temps passé : " + elapsedTime + " pour " + len.ToString() + " octets ; soit " + ((int)(len / elapsed.TotalSeconds / 1024.0)).ToString() + " ko/s)";
            }

            s = s + " (" + nbTentatives.ToString() + " tentatives sur " + nRetry.ToString() + ")";

            AddLog("Envoi de la base de données " + DBGZipName + " : " + s, 3);
            My.Computer.FileSystem.DeleteFile(DBGZipName);
            return FtpOK;
        }

        public bool SendLogs(string pLogin)
        {
            return SendLogs_static(pLogin);
        }

        /// <summary>
        /// Holds lockSendLogs for the whole upload and takes lockLogFile only around the
        /// compression, where it notes the file length, and again around the final truncation.
        /// After a successful upload only the bytes written since compression are kept, so nothing
        /// logged during the transfer is lost.
        /// </summary>
        static public bool SendLogs_static(string pLogin, int nRetry = FTPNbAutoRetry2)
        {
            int nbTentatives = 0;
            long sentLength;
            bool sent;
            lock (lockSendLogs)
            {
                try
                {
                    AddLog("Envoi des logs au support", 3);
                    var LogFileGZipName = LogFile + ".gz";
                    lock (lockLogFile)
                    {
                        try
                        {
                            System.IO.File.Delete(LogFileGZipName);
                        }
                        catch (Exception) { }
                        SYMETIX_GZip.FileCompress(LogFile, LogFileGZipName);
                        sentLength = new FileInfo(LogFile).Length;
                    }

                    // The upload runs before the counter is checked, so up to nRetry + 1 attempts
                    // are made, 10 s apart: with nRetry 1, two attempts.
                    while (!(sent = FTP.FTPSend(LogFileGZipName, "/support", null, true, pLogin + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".log.gz", true, null, DownloadAppTimeout)) && (nbTentatives < nRetry))
                    {
                        AddLog("Envoi des logs au support échoué : Tentative " + nbTentatives + "/" + nRetry, 2);
                        Thread.Sleep(10000);
                        nbTentatives++;
                    }

                    if (sent)
                    {
                        lock (lockLogFile)
                        {
                            // On garde les lignes écrites pendant l'envoi
                            byte[] logs = System.IO.File.ReadAllBytes(LogFile);
                            // Keeps what was appended while sending: a log of 10 000 bytes at
                            // compression and 10 400 bytes now is cut down to its last 400 bytes.
                            System.IO.File.WriteAllBytes(LogFile, logs[(int)sentLength..]);
                        }
                    }
                    return sent;
                }

                catch (Exception e)
                {
                    AddLog("Echec d'envoi des logs : " + e.Message + e.StackTrace);
                    Alert("Echec d'envoi des logs", e.Message + e.StackTrace);
                    return false;
                }
            }
        }

        /// <summary>
        /// Swallows any logging failure, so shutdown code can log without risking an exception.
        /// </summary>
        static public void AddLog_NoFail(string pMessage, int pLogLevel, string pTag = "MINEVEL")
        {
            try
            {
                AddLog(pMessage, pLogLevel, pTag);
            }
            catch { }
        }

        /// <summary>
        /// Closes the shared connection and then the application's own connection, forces a
        /// collection with finalizers, then kills the process. A failure on the first close skips
        /// the second and is only logged.
        /// </summary>
        static public void KillMyApp_static()
        {
            AddLog_NoFail("Fermeture de l'application : Fermeture des connexions", 4, "MINEVEL");
            try
            {
                cnSQL.Close();
                try
                {
                    ((AlteBex.App)Xamarin.Forms.Application.Current).connexionServices.cnx.Close();
                }
                catch (Exception eee)
                {
                    AddLog_NoFail("KillMyApp_static.CloseConnectionPCL : EXCEPTION : " + eee.Message + eee.StackTrace, 1, "MINEVEL");
                }

                global::System.GC.Collect();
                global::System.GC.WaitForPendingFinalizers();
            }
            catch (Exception ex)
            {
                AddLog_NoFail("KillMyApp_static.CloseConnection : EXCEPTION : " + ex.Message + ex.StackTrace, 1, "MINEVEL");
            }

            AddLog_NoFail("Fermeture de l'application", 3, "MINEVEL");
            Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
        }

        public void KillMyApp()
        {
            KillMyApp_static();
        }

        private void ShowTables()
        {
        }

        /// <summary>
        /// App settings use the "Params" section; per-login values such as the password hash use
        /// the login as their section instead.
        /// </summary>
        public void SaveSetting(string pName, string pValue)
        {
            SYMETIX_ClassLib.Objets.LocalSaveSetting(AppName, "Params", pName, pValue);
        }

        public string GetSetting(string pName, string pDefaultValue = "")
        {
            return SYMETIX_ClassLib.Objets.LocalGetSetting(AppName, "Params", pName, pDefaultValue);
        }

        public string GetSetting(string pName)
        {
            return SYMETIX_ClassLib.Objets.LocalGetSetting(AppName, "Params", pName);
        }

        public String GetSelect(string pReqSql)
        {
            return sqlTools.GetSelect(pReqSql);
        }

        /// <summary>
        /// Looks at the latest time record before today and lists which of the four day and
        /// lunch-break times are missing, an empty or "00:00:00" value counting as missing. Returns
        /// an empty string when nothing is missing, when no earlier record exists or when the query
        /// fails.
        /// </summary>
        public string CheckPointage()
        {
            string err = "";

            // Dates are stored as dd/MM/yyyy; the substr pieces rebuild yyyy-MM-dd (characters 7
            // to 10, then 4 and 5, then 1 and 2) so they sort and compare with date('now').
            string aQuery = "SELECT * FROM SYMETIX_M2M_POINTAGE WHERE substr(`date`, 7, 10) || '-' || substr(`date`, 4, 2) || '-' || substr(`date`, 1, 2) < date('now') ORDER BY substr(`date`, 7, 10) || '-' || substr(`date`, 4, 2) || '-' || substr(`date`, 1, 2) DESC LIMIT 1";

            try
            {
                DataTable dt = sqlTools.QueryToDataTable(aQuery);

                if (dt.Rows.Count > 0)
                {
                    DataRow dr = dt.Rows[0];
                    if (SYMETIX_ClassLib.Objets.GetStr(dr["hDebutJournee"]) is "" or "00:00:00") // 00:00:00 : heure jamais saisie sur la page
                        err = err + "\r\n" + "L'heure de début de journée est manquante.";

                    if (SYMETIX_ClassLib.Objets.GetStr(dr["hFinJournee"]) is "" or "00:00:00")
                        err = err + "\r\n" + "L'heure de fin de journée est manquante.";

                    if (SYMETIX_ClassLib.Objets.GetStr(dr["hDebutPause"]) is "" or "00:00:00")
                        err = err + "\r\n" + "L'heure de début de la pause déjeuner est manquante.";

                    if (SYMETIX_ClassLib.Objets.GetStr(dr["hFinPause"]) is "" or "00:00:00")
                        err = err + "\r\n" + "L'heure de fin de la pause déjeuner est manquante.";

                    if (err != "")
                        err = "Il manque des informations de remontées sociales pour la journée du " + dr["date"]?.ToString() + " : " + "\r\n" + err;

                }
            }
            catch (Exception e)
            {
                AddLog("CheckPointage : " + e.Message + e.StackTrace);
            }
            return err;
        }

        public int ExecuteQuery(string pReqSql)
        {
            return sqlTools.ExecuteQuery(pReqSql);
        }

        public bool TableExists(string pTableName)
        {
            return sqlTools.TableExists(pTableName);
        }

        public bool FieldExists(string pTableName, string pFieldName)
        {
            return sqlTools.FieldExists(pTableName, pFieldName);
        }

        public bool CheckDB(string pFileName)
        {
            return SYMETIX_SQLiteTools_Android.CheckDB(pFileName);
        }

        public List<Dictionary<string, object>> QueryToListOfDictionary(string pReqSql)
        {
            return sqlTools.QueryToListOfDictionary(pReqSql);
        }

        static public string GetNbArticles()
        {
            return sqlTools.GetSelect("SELECT COUNT(*) FROM [Articles]");
        }

        /// <summary>
        /// Builds a base of IdSociete, the date as yyMMdd, empID on at least two digits and "00",
        /// then takes one more than the highest slip id at or above that base, or base plus one
        /// when there is none. With IdSociete "3" and empID "7" the base ends in "0700" and the
        /// day's first slip in "0701". When the last issued id is not below that, it continues from
        /// there instead, so a deleted slip's id is not reused; the new id is saved encrypted.
        /// </summary>
        public long GetNewIdBonSAV()
        {
            string nId = IdSociete + DateTime.Now.ToString("yyMMdd") + Int32.Parse(empID).ToString("00") + "00";
            long ReqId = long.Parse(sqlTools.GetSelect("SELECT CAST(COALESCE(MAX(Id)," + nId + ")+1 AS VARCHAR) AS NewId FROM BonsSAV" + " WHERE Id>=" + nId));
            long LBIId = (long)xVal(LastIdBonSAV);
            if (LBIId >= ReqId)
            {
                ReqId = LBIId + 1;
            }
            LastIdBonSAV = ReqId.ToString();
            LocalSaveSetting(AppName, B1MLogin, "LastIdBonSAV", StrCrypt(LastIdBonSAV, Kcom + B1MLogin));
            return ReqId;
        }

        /// <summary>
        /// Vérifie si le déivce est en ligne.
        /// </summary>
        /// <returns>True si le device est en ligne.</returns>
        public bool IsOnline()
        {
            return SYMETIX_ClassLib.Objets.IsWANConnected(true);
        }

        /// <summary>
        /// Returns the latest hour among the four times, ignoring minutes: 12:45 and 13:10 give 13.
        /// </summary>
        public static int MaxPause(DateTime pause1, DateTime pause2, DateTime pause3, DateTime pause4)
        {
            int[] liste = { pause1.Hour, pause2.Hour, pause3.Hour, pause4.Hour };
            return liste.Max();
        }

        /// <summary>
        /// Vérifie si l'article en référence est existant dans la base de données.
        /// </summary>
        /// <param name="refArticle">La référence de l'article</param>
        /// <returns>True si il est existant </returns>
        public bool articleExiste(string refArticle)
        {
            // Quotes are doubled before the reference is embedded, so "A'B" is looked up as
            // 'A''B'; the value read back must equal the reference exactly.
            return (sqlTools.GetSelect("SELECT Reference FROM Articles" + " WHERE Reference = '" + (refArticle ?? "").Replace("'", "''") + "'") == refArticle);
        }

        public void RenseignePointageDepuisInters()
        {
            RenseignePointageDepuisInters_static();
        }

        /// <summary>
        /// Fills today's time record from the intervention buttons: the earliest "Début
        /// d'intervention" press becomes the start and the latest "Fin d'intervention" press the
        /// end, with arrival and departure times of today's calls as a fallback. Each change marks
        /// the record 'A envoyer' for the next upload.
        /// </summary>
        static public void RenseignePointageDepuisInters_static()
        {
            string todayFr = DateTime.Now.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            string today = DateTime.Now.ToString("yyyy-MM-dd");

            // This read happens outside the try, so a query failure here reaches the caller, while
            // later failures are only logged.
            string aQuery = "SELECT hDebutInter, hFinInter FROM SYMETIX_M2M_POINTAGE WHERE date = '" + todayFr + "';";

            DataTable aTable = sqlTools.QueryToDataTable(aQuery);

            try
            {
                // The button log stores dd/MM/yyyy dates while Appels stores yyyy-MM-dd, hence the
                // two forms of today above.
                string MinDebutInter = GetStr(sqlTools.GetSelect("SELECT MIN(heureAppuie) FROM SYMETIX_M2M_LOG_ETAT_APPEL WHERE dateLog LIKE '" + todayFr + "%' AND heureAppuie IS NOT NULL AND heureAppuie <>'00:00:00' AND typeBouton = 'Début d''intervention';"));
                if (MinDebutInter == "")
                {
                    MinDebutInter = GetStr(sqlTools.GetSelect("SELECT MIN(HArrivee) FROM Appels WHERE DateIntervention LIKE '" + today + "%' AND HArrivee IS NOT NULL AND HArrivee<>'00:00:00';"));
                }

                string MaxFinInter = GetStr(sqlTools.GetSelect("SELECT MAX(heureAppuie) FROM SYMETIX_M2M_LOG_ETAT_APPEL WHERE dateLog LIKE '" + todayFr + "%' AND heureAppuie IS NOT NULL AND heureAppuie <>'00:00:00' AND typeBouton = 'Fin d''intervention';"));
                if (MaxFinInter == "")
                {
                    MaxFinInter = GetStr(sqlTools.GetSelect("SELECT MAX(HDepart) FROM Appels WHERE DateIntervention LIKE '" + today + "%' AND HDepart IS NOT NULL AND HDepart<>'00:00:00';"));
                }

                // A record is created only when a start time is known; its other times start at
                // 00:00:00, which CheckAlertes and CheckPointage read as not entered.
                if (MinDebutInter != "")
                {
                    if (aTable.Rows.Count < 1)
                    {
                        sqlTools.ExecuteQuery("INSERT INTO SYMETIX_M2M_POINTAGE (date, hDebutInter, hFinInter, hDebutPause, hFinPause, StatutSynchro) VALUES ('" + todayFr + "','" + MinDebutInter + "','00:00:00','00:00:00','00:00:00','A envoyer')");
                    }
                    else
                    {
                        // Une heure jamais saisie (00:00:00, vide) est remplacée, sinon on garde la plus tôt
                        if (GetStr(aTable.Rows[0]["hDebutInter"]) is "" or "00:00:00" || string.Compare(MinDebutInter, GetStr(aTable.Rows[0]["hDebutInter"])) == -1)
                        {
                            sqlTools.ExecuteQuery("UPDATE SYMETIX_M2M_POINTAGE SET hDebutInter='" + MinDebutInter + "', StatutSynchro='A envoyer' WHERE date LIKE '" + todayFr + "';");
                        }
                    }

                }

                if (MaxFinInter != "")
                {
                    // aTable was read before the insert above, so on the call that creates the
                    // record the end time is written by a later call. Times are compared as
                    // HH:mm:ss text: "17:05:00" is later than a stored "00:00:00" or an empty
                    // value.
                    if (aTable.Rows.Count > 0)
                        if (string.Compare(MaxFinInter, GetStr(aTable.Rows[0]["hFinInter"])) == 1)
                        {
                            sqlTools.ExecuteQuery("UPDATE SYMETIX_M2M_POINTAGE SET hFinInter='" + MaxFinInter + "', StatutSynchro='A envoyer' WHERE date LIKE '" + todayFr + "';");
                        }
                }
            }
            catch (Exception e)
            {
                AddLog("RenseignePointageDepuisInters_static : Exception : " + e.Message + e.StackTrace, 1);
            }
        }

        /// <summary>
        /// Returns a reminder for today's time record, or an empty string. It gives a lunch-break
        /// reminder when no pause has started long after the day or the first intervention began,
        /// or else an end-of-day reminder long after the latest pause ended.
        /// </summary>
        static public string CheckAlertes()
        {
            string msg = "";
            DateTime now = DateTime.Now;

            string aQuery = "SELECT hDebutInter, hDebutPause, hFinPause, hFinInter,";
            aQuery = aQuery + "hDebutJournee, hFinJournee, hDebutPause1, hFinPause1, hDebutPause2,";
            aQuery = aQuery + " hFinPause2, hDebutPause3, hFinPause3";
            aQuery = aQuery + " FROM SYMETIX_M2M_POINTAGE WHERE date = '" + now.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) + "';";

            DataTable dt = sqlTools.QueryToDataTable(aQuery);
            if (dt != null && dt.Rows != null && dt.Rows.Count > 0)
            {
                DateTime hDebutInter;
                DateTime hDebutPause;
                DateTime hFinPause;
                DateTime hFinInter;
                DateTime hDebutJournee;
                DateTime hFinJournee;

                DateTime hDebutPause1;
                DateTime hFinPause1;
                DateTime hDebutPause2;
                DateTime hFinPause2;
                DateTime hDebutPause3;
                DateTime hFinPause3;

                // Une heure jamais saisie (ligne créée par RenseignePointageDepuisInters) vaut 00:00:00 ; celles des boutons de l'appel sont en HH:mm.
                foreach (DataColumn dc in dt.Columns)
                {
                    // After this loop every cell has the HH:mm:ss layout the fixed-position
                    // parsing below needs, so "13:05" becomes "13:05:00".
                    if (dt.Rows[0][dc] == DBNull.Value)
                        dt.Rows[0][dc] = "00:00:00";
                    else if (GetStr(dt.Rows[0][dc]).Length == 5)
                        dt.Rows[0][dc] = GetStr(dt.Rows[0][dc]) + ":00";
                }
                // Each time is parsed from characters 0, 3 and 6 onto one fixed day, so only the
                // time of day matters; an hour of 0 is read as not entered, which includes any
                // time before 01:00.
                hDebutInter = new DateTime(2017, 1, 1, Int16.Parse(dt.Rows[0][0].ToString().Substring(0, 2)), Int16.Parse(dt.Rows[0][0].ToString().Substring(3, 2)), Int16.Parse(dt.Rows[0][0].ToString().Substring(6, 2)));
                hDebutPause = new DateTime(2017, 1, 1, Int16.Parse(dt.Rows[0][1].ToString().Substring(0, 2)), Int16.Parse(dt.Rows[0][1].ToString().Substring(3, 2)), Int16.Parse(dt.Rows[0][1].ToString().Substring(6, 2)));
                hFinPause = new DateTime(2017, 1, 1, Int16.Parse(dt.Rows[0][2].ToString().Substring(0, 2)), Int16.Parse(dt.Rows[0][2].ToString().Substring(3, 2)), Int16.Parse(dt.Rows[0][2].ToString().Substring(6, 2)));
                hFinInter = new DateTime(2017, 1, 1, Int16.Parse(dt.Rows[0][3].ToString().Substring(0, 2)), Int16.Parse(dt.Rows[0][3].ToString().Substring(3, 2)), Int16.Parse(dt.Rows[0][3].ToString().Substring(6, 2)));
                hDebutJournee = new DateTime(2017, 1, 1, Int16.Parse(dt.Rows[0][4].ToString().Substring(0, 2)), Int16.Parse(dt.Rows[0][4].ToString().Substring(3, 2)), Int16.Parse(dt.Rows[0][4].ToString().Substring(6, 2)));
                hFinJournee = new DateTime(2017, 1, 1, Int16.Parse(dt.Rows[0][5].ToString().Substring(0, 2)), Int16.Parse(dt.Rows[0][5].ToString().Substring(3, 2)), Int16.Parse(dt.Rows[0][5].ToString().Substring(6, 2)));

                hDebutPause1 = new DateTime(2017, 1, 1, Int16.Parse(dt.Rows[0][6].ToString().Substring(0, 2)), Int16.Parse(dt.Rows[0][6].ToString().Substring(3, 2)), Int16.Parse(dt.Rows[0][6].ToString().Substring(6, 2)));
                hFinPause1 = new DateTime(2017, 1, 1, Int16.Parse(dt.Rows[0][7].ToString().Substring(0, 2)), Int16.Parse(dt.Rows[0][7].ToString().Substring(3, 2)), Int16.Parse(dt.Rows[0][7].ToString().Substring(6, 2)));
                hDebutPause2 = new DateTime(2017, 1, 1, Int16.Parse(dt.Rows[0][8].ToString().Substring(0, 2)), Int16.Parse(dt.Rows[0][8].ToString().Substring(3, 2)), Int16.Parse(dt.Rows[0][8].ToString().Substring(6, 2)));
                hFinPause2 = new DateTime(2017, 1, 1, Int16.Parse(dt.Rows[0][9].ToString().Substring(0, 2)), Int16.Parse(dt.Rows[0][9].ToString().Substring(3, 2)), Int16.Parse(dt.Rows[0][9].ToString().Substring(6, 2)));
                hDebutPause3 = new DateTime(2017, 1, 1, Int16.Parse(dt.Rows[0][10].ToString().Substring(0, 2)), Int16.Parse(dt.Rows[0][10].ToString().Substring(3, 2)), Int16.Parse(dt.Rows[0][10].ToString().Substring(6, 2)));
                hFinPause3 = new DateTime(2017, 1, 1, Int16.Parse(dt.Rows[0][11].ToString().Substring(0, 2)), Int16.Parse(dt.Rows[0][11].ToString().Substring(3, 2)), Int16.Parse(dt.Rows[0][11].ToString().Substring(6, 2)));

                int maxHFinPause = MaxPause(hFinPause1, hFinPause2, hFinPause3, hFinPause);

                // Compares whole hours: a day started at 07:50 gives the reminder from 14:00 (7 +
                // 6 < 14), not at 13:50.
                if ((hDebutPause.Hour == 0) && (hDebutJournee.Hour != 0) && ((hDebutJournee.Hour + 6) < (now.Hour)) && (hDebutPause1.Hour == 0) && (hDebutPause2.Hour == 0) && (hDebutPause3.Hour == 0))
                {
                    msg = "Attention votre journée a débuté depuis plus de 6 heures si vous n'avez pas encore effectué votre pause, vous devez faire une pause de 20 minutes.";
                }
                else if ((hDebutJournee.Hour == 0) && (hDebutPause.Hour == 0) && (hDebutInter.Hour != 0) && ((hDebutInter.Hour + 6) < (now.Hour)) && (hDebutPause1.Hour == 0) && (hDebutPause2.Hour == 0) && (hDebutPause3.Hour == 0))
                {
                    msg = "Attention votre journée a débuté depuis plus de 6 heures si vous n'avez pas encore effectué votre pause, vous devez faire une pause de 20 minutes.";
                }
                else if ((hFinJournee.Hour == 0) && ((maxHFinPause + 6) < (now.Hour)) && (maxHFinPause != 0))
                {
                    // With pauses ending at 12:40 and 13:30 the latest hour is 13, so this
                    // reminder appears from 20:00 while no end of day is recorded.
                    msg = "Pensez à déclarer l'heure de votre fin de journée.";
                }
            }

            return msg;
        }

        public String GetAppVersion()
        {
            return SYMETIX_ClassLib.Objets.AppVersionName;
        }

        static private readonly Object _SendingServerNotif = new Object();
        static private readonly Object _SendingHK = new Object();

        /// <summary>
        /// While the stored setting is false, looks for the acknowledgement file in FTPDirGet; once
        /// it downloads, the setting and HKACK become true and later exchanges add HK to their key.
        /// When the setting is already true, the file left on the server is deleted instead.
        /// </summary>
        private static void GetHKACK() // Au premier coup de l'utilisateur sur la tablette le HKACK a false : on va informer le serveur que la tablette est prise en charge.
        {
            AddLog("GetHKACK : Start", 5);

            string NomFicHKACK = SHA1("pour:" + B1MLogin + ":HKACK", false);
            if (LocalGetSetting(AppName, B1MLogin, "HKACK", "false") == "false")
            {
                if (FTP.FTPGet(FTPDirGet + "/" + NomFicHKACK, TEMP, pAutoDeleteFromFTP: false))
                {
                    AddLog("GetHKACK : Set to true", 5);
                    LocalSaveSetting(AppName, B1MLogin, "HKACK", "true");
                    HKACK = true;
                }
                else
                {
                    AddLog("GetHKACK : not set to true : " + FTP.LastErrorMessage, 1);
                }
                FTP.Disconnect();
            }
            else
            {
                FTP.FTPDelete(FTPDirGet + "/" + NomFicHKACK);
            }
            AddLog("GetHKACK : Done.", 4);
        }

        /// <summary>
        /// Deletes the ACK trigger file first, then applies the per-record and then the
        /// multi-record acknowledgements.
        /// </summary>
        private static void GetACK()
        {
            FTP.FTPDelete(SHA1("ACK", false), FTPDirGet);
            GetACK_simple();
            GetACK_multi();
        }

        /// <summary>
        /// For each outgoing table, reads the acknowledgements in "/" + SHA1("ACK-" + login + "-" +
        /// table) and copies each returned status onto the matching local row. The four arrays are
        /// parallel: index 2 maps "POINTAGE" to the pointage table, keyed by date and compared as
        /// quoted text, while "INT" ids are inserted bare.
        /// </summary>
        private static void GetACK_simple()
        {
            AddLog("GetACK_simple : Start.", 5);
            string[] Tables = new string[] { "APPELS", "KILOMETRAGE", "POINTAGE", "CONGES", "DEMANDEREAPPRO", "LOGETATAPPEL" };
            string[] TablesCIBLES = new string[] { "BonsSAV", "SYMETIX_M2M_KILOMETRAGE", "SYMETIX_M2M_POINTAGE", "SYMETIX_M2M_CONGES", "SYMETIX_M2M_DMDREAPENT", "SYMETIX_M2M_LOG_ETAT_APPEL" };
            string[] ChampsId = new string[] { "Id", "date", "date", "idDemande", "idDemande", "idLog" };
            string[] ChampsId_TypeCompare = new string[] { "INT", "VARCHAR", "VARCHAR", "INT", "INT", "INT" };

            string FTPDirACK;
            string StatutSynchro = "";
            string ValeurId = "";
            string ReqSql;
            string hk = "";

            // The key is chosen from the in-memory HKACK, before the running flag is taken.
            if (HKACK)
            {
                // S'il on a déjà reçu l'accusé de réception la clé pour le décryptage est le HK.
                hk = HK;
            }
            if (!DemarreSiLibre(ref GetACK_AlreadyRunning))
            {
                return;
            }

            try
            {
                UTF8Encoding encoder = new UTF8Encoding();
                for (int i = 0, loopTo = Tables.Length - 1; i <= loopTo; i++)
                {
                    FTPDirACK = "/" + SHA1("ACK-" + B1MLogin + "-" + Tables[i], false);
                    List<string> Fichiers;
                    try
                    {
                        Fichiers = FTP.FTPListDirectory(FTPDirACK, true);
                    }
                    catch (Exception exx)
                    {
                        AddLog("GetACK_simple : Echec de la récupération de la liste des fichiers pour ACK " + B1MLogin + " " + Tables[i] + " dans " + FTPDirACK + " : " + exx.Message + exx.StackTrace + FTP.LastErrorMessage, 1);
                        Fichiers = new List<string>();
                    }

                    bool Deverrouilleenregistrements = false;
                    foreach (String f in Fichiers)
                    {
                        // The . and .. entries and names ending in .sndtmp or .dwntmp are skipped.
                        if ((f != ".") & (f != "..") & ((!f.EndsWith(".sndtmp")) & (!f.EndsWith(".dwntmp"))))
                        {
                            if (FTP.FTPGet($"{FTPDirACK}/{f}", TEMP, pAutoDeleteFromFTP: false, pDeleteBeforeDownload: true))
                            {
                                // The file name carries the record id as Base64 of the encrypted
                                // id text in which "/" was written as "_"; the file content is the
                                // encrypted status.
                                ValeurId = encoder.GetString(Convert.FromBase64String(f));
                                ValeurId = ValeurId.Replace("_", "/");
                                ValeurId = StrDecrypt(ValeurId, Kcom + B1MLogin + hk, false);
                                StatutSynchro = StrDecrypt(My.Computer.FileSystem.ReadAllText(TEMP + "/" + f), Kcom + B1MLogin + hk, false);

                                ReqSql = "UPDATE [" + TablesCIBLES[i] + "] SET [StatutSynchro]='" + StrClean(StatutSynchro) + "' WHERE [" + ChampsId[i] + "]=";

                                if (ChampsId_TypeCompare[i] == "VARCHAR")
                                    ReqSql += "'" + StrClean(ValeurId) + "'";
                                else
                                    ReqSql += ValeurId;
                                // Rows set back to 'A envoyer' after being sent keep that status,
                                // so a newer local edit is not overwritten by an older
                                // acknowledgement.
                                ReqSql += " AND [StatutSynchro] <> 'A envoyer'";

                                sqlTools.ExecuteQuery(ReqSql);
                                Deverrouilleenregistrements = true;
                            }
                        }
                    }
                    FTP.Disconnect();
                    // Screens are refreshed only when at least one acknowledgement was applied,
                    // and each refresh failure is logged without stopping the other.
                    if (Deverrouilleenregistrements)
                    {
                        AlteBex.App app = ((AlteBex.App)Xamarin.Forms.Application.Current);

                        try
                        {
                            app.AddLog("Synchro.GetACK.RefreshListesAppels : Start", 5);
                            app.RefreshListesAppels();
                            app.AddLog("Synchro.GetACK.RefreshListesAppels : End", 4);
                        }
                        catch (System.Exception excepRefScreen)
                        {
                            AddLog("Synchro.GetACK.RefreshListesAppels : Une exception s'est produite lors du rafraichissement de la liste des appels : " + excepRefScreen.Message + excepRefScreen.StackTrace, 1);
                        }

                        if (app.CurrentvwEcranSelectionEtatDemandeReappro != null)
                        {
                            try
                            {
                                app.AddLog("Synchro.GetACK.RefreshDemandeReappro : Start", 5);
                                app.CurrentvwEcranSelectionEtatDemandeReappro.Refresh();
                                app.AddLog("Synchro.GetACK.RefreshDemandeReappro : End", 4);
                            }
                            catch (System.Exception excepRefScreen)
                            {
                                AddLog("Synchro.GetACK.RefreshDemandeReappro : Une exception s'est produite lors du rafraichissement de la liste des demande de réappro : " + excepRefScreen.Message + excepRefScreen.StackTrace, 1);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure resends pending, sent and errored rows with pReSend true, so the
                // server can acknowledge them again while local statuses stay as they are.
                AddLog("Echec de prise en compte des retours d'import du serveur (GETACK_simple). Nouvel envoi de données. : " + e.Message + e.StackTrace, 2);
                SendDatas(null, true);
            }
            finally
            {
                GetACK_AlreadyRunning = false;
            }
            AddLog("GetACK_simple : Done.", 5);

        }

        private static void GetACK_multi()
        {
            AddLog("GetACK_multi : Start.", 5);
            string[] Tables = new string[] { "LOGSINTEGR" };
            string[] TablesCIBLES = new string[] { "LogsIntegrations" };
            string[] ChampsId = new string[] { "Id" };

            if (!DemarreSiLibre(ref GetACK_AlreadyRunning))
            {
                return;
            }

            try
            {
                for (int i = 0, loopTo = Tables.Length - 1; i <= loopTo; i++)
                {
                    string FTPDirACK = "/" + SHA1("ACK-" + B1MLogin + "-" + Tables[i], false);
                    List<string> Fichiers;
                    try
                    {
                        Fichiers = FTP.FTPListDirectory(FTPDirACK, true);
                    }
                    catch (Exception exx)
                    {
                        AddLog("GetACK_multi : Echec de la récupération de la liste des fichiers : " + exx.Message + exx.StackTrace + FTP.LastErrorMessage, 1);
                        Fichiers = new List<string>();
                    }

                    foreach (string f in Fichiers)
                    {
                        if ((f != ".") & (f != "..") & ((!f.EndsWith(".sndtmp")) & (!f.EndsWith(".dwntmp"))))
                        {
                            if (FTP.FTPGet(FTPDirACK + "/" + f, TEMP, pAutoDeleteFromFTP: false, pDeleteBeforeDownload: true))
                            {
                                string[] Splitted = SYMETIX_GZip.GzFileToStr(TEMP + "/" + f, Kcom + B1MLogin).Split(new string[] { "\r\n" }, StringSplitOptions.None);
                                string StatutSynchro = Splitted[0];
                                string ValeursId = Splitted[1];
                                string ReqSql = "UPDATE [" + TablesCIBLES[i] + "] SET [StatutSynchro]='" + StrClean(StatutSynchro) + "' WHERE [" + ChampsId[i] + "] IN (" + ValeursId + ")";

                                sqlTools.ExecuteQuery(ReqSql);
                            }
                        }
                    }
                    FTP.Disconnect();
                }
            }
            catch (Exception e)
            {
                AddLog("Echec de prise en compte des retours d'import du serveur (GETACK_multi). Nouvel envoi de données. : " + e.Message + e.StackTrace, 2);
                SendDatas(null, true);
            }
            finally
            {
                GetACK_AlreadyRunning = false;
            }
            AddLog("GetACK_multi : Done.", 5);

        }

        /// <summary>
        /// Downloads the NACK file, then uploads every row still marked 'A envoyer'.
        /// </summary>
        public static void GetNACK()
        {
            AddLog("GetNACK : Start", 5);

            string NomFicNACK = SHA1("NACK", false);
            FTP.FTPGet(FTPDirGet + "/" + NomFicNACK, TEMP, pAutoDeleteFromFTP: false);

            SendDatas();

            AddLog("GetNACK : Done.", 5);
        }

        /// <summary>
        /// Télécharge les données du serveur et lance l'intégration des données dans la base local.
        /// </summary>
        /// <param name="pGetter">Objet de réception et d'intégration des données. Chaque Getter est spécifique à un type de données (données générales, fiches de visite, etc.)</param>
        /// <param name="pNom">Nom du flux de données, utilisé dans les logs</param>
        static public void DownloadAndRunDataUpdate(clsDefaultGetter pGetter, string pNom, bool pAutoDeleteFromFTP = true)
        {
            // Runs the download, then decryption and decompression, then integration, with garbage
            // collection between steps to lower peak memory. A failed download is only logged; a
            // failed integration or any exception is logged and rethrown with the data name, which
            // ends the caller's current scan.
            AddLog("DownloadAndRunDataUpdate : Start", 5);
            try
            {
                if (pGetter.DownloadData(null, null, pAutoDeleteFromFTP))
                {
                    global::System.GC.Collect();
                    pGetter.DecryptDecompress();
                    global::System.GC.Collect();
                    if (!pGetter.IntegreData(null, null, null, true))
                    {
                        throw (new Exception(pGetter.LastErrorMessage));
                    }
                }
                else
                {
                    AddLog("DownloadAndRunDataUpdate : " + pNom + " : Echec de téléchargement: " + FTP.LastErrorMessage, 2);
                }
            }
            catch (Exception ex)
            {
                AddLog("Echec de mise à jour " + pNom + " : " + ex.Message + ex.StackTrace, true);
                throw (new Exception("Echec de mise à jour " + pNom + " : " + ex.Message + ex.StackTrace));
            }
            AddLog("DownloadAndRunDataUpdate : Done.", 5);
        }

        public string getLastLoginMessage()
        {
            return LastLoginMessage;
        }

        public string getLastErrorMessage()
        {
            return LastErrorMessage;
        }

        public void resetLastErrorMessage()
        {
            LastErrorMessage = "";
        }

        /// <summary>
        /// Teste et pose l'indicateur _AlreadyRunning d'un seul tenant (deux synchros ne démarrent pas ensemble) :
        /// false s'il était déjà posé.
        /// </summary>
        private static bool DemarreSiLibre(ref bool pAlreadyRunning)
        {
            lock (lockAlreadyRunning)
            {
                if (pAlreadyRunning)
                    return false;
                pAlreadyRunning = true;
                return true;
            }
        }

        public void ScanDownloadAndRunDataUpdate_nonstatic()
        {
            ScanDownloadAndRunDataUpdate();
        }

        /// <summary>
        /// Shares the scan flag, so it returns at once while a scan or another direct download
        /// runs; errors land in LastErrorMessage.
        /// </summary>
        public void DirectDownloadAppels()
        {
            AddLog("DirectDownloadAppels : start", 4);

            if (!DemarreSiLibre(ref ScanDownloadAndRunDataUpdate_AlreadyRunning))
            {
                return;
            }
            try
            {
                DownloadAndRunDataUpdate(new clsGetterAppels(), "APPELS");
            }
            catch (Exception ex)
            {
                LastErrorMessage = ex.Message + ex.StackTrace;
                AddLog("DirectDownloadAppels : EXCEPTION : " + LastErrorMessage, 0);
            }

            // Reached even when the download failed, since its exceptions are caught above.
            ScanDownloadAndRunDataUpdate_AlreadyRunning = false;
            AddLog("DirectDownloadAppels : end", 3);
        }

        public void DirectDownloadCheckListParams()
        {
            AddLog("DirectDownloadCheckListParams : start", 4);

            if (!DemarreSiLibre(ref ScanDownloadAndRunDataUpdate_AlreadyRunning))
            {
                return;
            }
            try
            {
                // Uses the file shared by all users and passes false to DownloadData, unlike the
                // per-user downloads.
                DownloadAndRunDataUpdate(new clsGetterCheckListParams(), "CHECKLISTPARAMS", false);
            }
            catch (Exception ex)
            {
                LastErrorMessage = ex.Message + ex.StackTrace;
                AddLog("DirectDownloadCheckListParams : EXCEPTION : " + LastErrorMessage, 0);
            }

            ScanDownloadAndRunDataUpdate_AlreadyRunning = false;
            AddLog("DirectDownloadCheckListParams : end", 3);
        }

        /// <summary>
        /// Lists FTPDirGet once and handles each recognised name in listing order: data files go to
        /// getters, HKACK, ACK and NACK to their handlers, and log or database requests start
        /// uploads to support. The first exception stops the remaining files and is kept in
        /// LastErrorMessage; the connection is then closed and the flag cleared.
        /// </summary>
        static public void ScanDownloadAndRunDataUpdate()
        {
            AddLog("ScanDownloadAndRunDataUpdate : Start", 5);

            if (!DemarreSiLibre(ref ScanDownloadAndRunDataUpdate_AlreadyRunning))
            {
                // Si on a déjà une tache de type ScanDownloadAndRunDataUpdate qui tourne, on ne fait rien.
                return;
            }

            List<String> Fichiers = new List<string>();
            if (FileNameHKACK != SYMETIX_ClassLib.Objets.SHA1("pour:" + B1MLogin + ":HKACK", false))
            {
                // si les variables n'ont pas encore été initialisées pour ce login
                FileNameHKACK = SYMETIX_ClassLib.Objets.SHA1("pour:" + B1MLogin + ":HKACK", false);
                FileNameACK = SYMETIX_ClassLib.Objets.SHA1("ACK", false);
                FileNameNACK = SYMETIX_ClassLib.Objets.SHA1("NACK", false);
                FileNameARTICLES = SYMETIX_ClassLib.Objets.SHA1("pour:" + B1MLogin + ":ARTICLES", false);
                FileNameAPPELS = SYMETIX_ClassLib.Objets.SHA1("pour:" + B1MLogin + ":APPELS", false);
                FileNameCONGES = SYMETIX_ClassLib.Objets.SHA1("pour:" + B1MLogin + ":CONGES", false);
                FileNameDEMANDESREAPPRO = SYMETIX_ClassLib.Objets.SHA1("pour:" + B1MLogin + ":DEMANDESREAPPRO", false);
                FileNameDEMANDELOGS = SYMETIX_ClassLib.Objets.SHA1("pour:" + B1MLogin + ":SNDLOGS", false);
                FileNameDEMANDEDB = SYMETIX_ClassLib.Objets.SHA1("pour:" + B1MLogin + ":SNDDB", false);
                FileNameRESTORE = SYMETIX_ClassLib.Objets.SHA1("pour:" + B1MLogin + ":RESTORE", false);
            }

            // Listing uses a single attempt so the scan fails quickly; the previous retry count is
            // restored even when the listing fails.
            int oldretry = FTP.AutoRetry;
            try
            {
                lock (FTP)
                {
                    FTP.AutoRetry = 1;
                    Fichiers = FTP.FTPListDirectory(FTPDirGet, true);
                }
            }
            catch (System.Exception exx)
            {
                AddLog("ScanDownloadAndRunDataUpdate : Echec de la récupération de la liste des fichiers : " + exx.Message + exx.StackTrace + FTP.LastErrorMessage, 1);
                // A missing directory, reported as (550) or (501), means nothing is waiting, so it
                // is not recorded as an error.
                if (!FTP.LastErrorMessage.Contains("(550)") && !FTP.LastErrorMessage.Contains("(501) No such directory")) // un répertoire absent : rien à télécharger
                    LastErrorMessage = "Echec de la récupération de la liste des fichiers : " + FTP.LastErrorMessage;
                Fichiers = new List<string>();
            }
            FTP.AutoRetry = oldretry;

            try
            {
                AddLog("ScanDownloadAndRunDataUpdate : " + Fichiers.Count().ToString() + " fichiers détectés dans " + FTPDirGet, 4);
                foreach (String f in Fichiers)
                {
                    {
                        // Names are compared exactly; files that match none of the branches are
                        // left on the server untouched.
                        if (f == FileNameRESTORE)
                        {
                            AddLog("ScanDownloadAndRunDataUpdate : GetRestore", 4);
                            DownloadAndRunDataUpdate(new clsGetterRestore(), "RESTORE");
                        }
                        else

                        if (f == FileNameHKACK)
                        {
                            AddLog("ScanDownloadAndRunDataUpdate : GetHKACK", 4);
                            GetHKACK();
                        }
                        else if (f == FileNameACK)
                        {
                            AddLog("ScanDownloadAndRunDataUpdate : GetACK", 4);
                            LanveTra.GetACK();
                        }
                        else if (f == FileNameNACK)
                        {
                            AddLog("ScanDownloadAndRunDataUpdate : GetNACK", 4);
                            LanveTra.GetNACK();
                        }

                        else if (f == FileNameAPPELS)
                        {
                            AddLog("ScanDownloadAndRunDataUpdate : APPELS", 4);
                            DownloadAndRunDataUpdate(new clsGetterAppels(), "APPELS");
                        }

                        else if (f == FileNameCONGES)
                        {
                            AddLog("ScanDownloadAndRunDataUpdate : CONGES", 4);
                            DownloadAndRunDataUpdate(new clsGetterConges(), "CONGES");
                        }

                        else if (f == FileNameDEMANDESREAPPRO)
                        {
                            AddLog("ScanDownloadAndRunDataUpdate : DEMANDESREAPPRO", 4);
                            DownloadAndRunDataUpdate(new clsGetterDemandeReap(), "DEMANDESREAPPRO");
                        }
                        else if (f == FileNameARTICLES)
                        {
                            AddLog("ScanDownloadAndRunDataUpdate : ARTICLES", 4);
                            DownloadAndRunDataUpdate(new clsGetterArticles(), "ARTICLES");
                        }

                        else if (f == FileNameDEMANDELOGS)
                        {
                            AddLog("ScanDownloadAndRunDataUpdate : DEMANDELOGS", 4);
                            // The request file is deleted before uploading, so a failed upload is
                            // not retried by the next scan; logs get up to 31 attempts and the
                            // database up to 10.
                            FTP.FTPDelete(FTPDirGet + "/" + FileNameDEMANDELOGS);
                            SendLogs_static(B1MLogin, 30);
                        }
                        else if (f == FileNameDEMANDEDB)
                        {
                            AddLog("ScanDownloadAndRunDataUpdate : DEMANDEDB", 4);
                            FTP.FTPDelete(FTPDirGet + "/" + FileNameDEMANDEDB);
                            SendDB_static(B1MLogin, 10);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LastErrorMessage = e.Message + e.StackTrace;
            }
            FTP.Disconnect();
            ScanDownloadAndRunDataUpdate_AlreadyRunning = false;
            AddLog("ScanDownloadAndRunDataUpdate : Done", 5);
        }

        /// <summary>
        /// Drops an empty file named after the outgoing hash of the current or given login into the
        /// shared notification directory; the lock stops two threads rewriting the same temporary
        /// file while one uploads it. Returns false when the upload fails.
        /// </summary>
        static private bool SendServerNotif(string pLogin = "")
        {
            lock (_SendingServerNotif)
            {
                string NomFic = NomFicNotif;

                if (pLogin != "")
                {
                    NomFic = SHA1(pLogin + "-SERVER", false);
                }
                AddLog("SendNotif->" + FTPDirNotif + "/" + NomFic + " : Start", 5);
                My.Computer.FileSystem.WriteAllText(TEMP + NomFic, "", false);

                if (!FTP.FTPSend(TEMP + NomFic, "/" + FTPDirNotif, null, true, "", false, null, -1))
                {
                    AddLog("ECHEC: SendServerNotif : L'envoi du fichier " + NomFic + " a échoué : " + FTP.LastErrorMessage, 0);
                    return false;
                }
                AddLog("SendNotif : Done", 4);
                return true;
            }
        }

        /// <summary>
        /// Uploads the hardware key encrypted with Kcom plus the login only, followed by ":" and
        /// the app version, then notifies the server; the upload result is not checked.
        /// </summary>
        static private void SendHK()
        {
            lock (_SendingHK)
            {
                AddLog("SendHK : Start", 5);
                string NomFicHK = SHA1("de:" + B1MLogin + ":HK", false);
                FileWrite(TEMP + NomFicHK, StrCrypt(HK, Kcom + B1MLogin) + ":" + My.Application.Info.Version);
                FTP.FTPSend(TEMP + NomFicHK, FTPDirSend, null, true, "", true, null, -1);
                SendServerNotif();
                AddLog("SendHK : Done", 4);
            }
        }

        /// <summary>
        /// The OK button gets its click handler after Show, because AlertDialog.GetButton returns
        /// null until the dialog is shown.
        /// </summary>
        public static void DisplayLocalNotification(string title, string content)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(Forms.Context).SetTitle(title).SetMessage(content).SetCancelable(true).SetPositiveButton("OK", (System.EventHandler<DialogClickEventArgs>)null);

            Android.App.AlertDialog alert = builder.Create();
            alert.Show();
            alert.GetButton((int)DialogButtonType.Positive).Click += delegate
            {
                alert.Dismiss();
            };
        }

        public static void DisplayToast(string message)
        {
        }

        public static void DisplayLongToast(string message)
        {
        }

        /// <summary>
        /// Uploads an empty CORRUPTED marker for the given login, or for the current one, and
        /// lowers NeedSendAlertCorruption only when that upload succeeds.
        /// </summary>
        public static void SendNotifCorruption(string pLogin = "")
        {
            var aLogin = B1MLogin;
            var newFTPDirSend = FTPDirSend;

            if (pLogin != "")
            {
                aLogin = pLogin;
                newFTPDirSend = "/" + SHA1(aLogin + "-SERVER", false);
            }

            string NomFic = SHA1("de:" + aLogin + ":CORRUPTED", false);

            AddLog("SendNotifCorruption->" + newFTPDirSend + "/" + NomFic + " : Start", 4);
            My.Computer.FileSystem.WriteAllText(TEMP + NomFic, "", false);

            if (FTP.FTPSend(TEMP + NomFic, "/" + newFTPDirSend, null, true, "", false, null, -1))
            {
                NeedSendAlertCorruption = false;
            }
            else
                AddLog("ECHEC: SendNotifCorruption : L'envoi du fichier " + NomFic + " a échoué : " + FTP.LastErrorMessage, 0);
            AddLog("SendNotifCorruption->" + FTPDirSend + "/" + NomFic + " : Done", 3);
        }

        /// <summary>
        /// Créé les fichiers de données pour le serveur concernant les SAVs à envoyer, le kilometrage, les pointages, les logs d'intégration, les logs d'état d'appel, les demandes de congés et les demandes de réappro. Envoie
        /// ces fichiers sur le serveur FTP et envoies une notification pour le serveur.
        /// </summary>
        /// <param name="pPrgBar">Barre de progression</param>
        /// <param name="pReSend">Si TRUE : on ne met pas à jour les StatutSynchro en 'Envoyé' à l'issue de l'envoi</param>


        public static void SendDatas(object pPrgBar = null, bool pReSend = false)
        {
            // Uploads in a fixed order: pending corruption notice, service slips, mileage, time
            // records, integration logs, call state log, leave requests, then restock requests.
            // Each send step rethrows its exception, so a failure skips every later step; pReSend
            // true also selects sent and errored rows and leaves their statuses unchanged.
            AddLog("SendDatas(pResend:" + pReSend.ToString() + ") : Start", 4);

            if (NeedSendAlertCorruption)
            {
                SendNotifCorruption();
                SendServerNotif();
            }

            SendDatas_BonsSAV(pPrgBar, pReSend);

            SendDatas_Table("SYMETIX_M2M_KILOMETRAGE", "Kilometrage", pReSend);
            SendDatas_Table("SYMETIX_M2M_POINTAGE", "Pointage", pReSend);
            SendDatas_Table("LogsIntegrations", "LogsIntegrations", pReSend);
            SendDatas_Table("SYMETIX_M2M_LOG_ETAT_APPEL", "LogEtatAppel", pReSend);
            SendDatas_DemandeConges(pReSend);
            SendDatas_DemandeReappro(pReSend);
        }

        public void SendDatas_nonstatic(object pPrgBar = null, bool pReSend = false)
        {
            SendDatas(pPrgBar, pReSend);
        }

        /// <summary>
        /// Encrypts with Kcom, the login and HK once acknowledged; before that it uploads HK and
        /// leaves HK out of the key. File names are hashed from "de:" + login + ":" + the
        /// upper-cased flow name, such as "de:&lt;login&gt;:POINTAGE". The data file is checked by
        /// decompressing it again and rebuilt once on failure; a second failure or a failed data
        /// upload throws, so callers do not mark rows sent, while the XSD upload result is ignored.
        /// </summary>
        public static void SendDataSet(DataSet DS, string pNomFlux)
        {
            string NomFic = null;
            string NomFicXSD = null;
            string hk = "";

            AddLog("SendDatas_" + pNomFlux + " : DataSet=" + ZenviTo.ZenviTo.DataSetToString(DS), 4);

            HKACK = (LocalGetSetting(AppName, B1MLogin, "HKACK", "false") == "true");
            if (HKACK)
            {
                // S'il on a déjà reçu l'accusé de réception la clé pour le cryptage est le HK.
                hk = HK;
            }
            else
                SendHK();

            NomFic = SHA1("de:" + B1MLogin + ":" + pNomFlux.ToUpper(), false);
            NomFicXSD = SHA1("de:" + B1MLogin + ":" + pNomFlux.ToUpper() + ":XSD", false);

            AddLog("SendDatas_" + pNomFlux + " : Compression et cryptage : start", 5);
            string compresskey = Kcom + B1MLogin + hk;
            SYMETIX_GZip.StrToGzFile(DS.GetXml(), TEMP + NomFic, compresskey);
            AddLog("SendDatas_" + pNomFlux + " : Compression et cryptage : vérification", 5);
            try
            {
                SYMETIX_GZip.GzFileToStr(TEMP + NomFic, compresskey);
                AddLog("SendDatas_" + pNomFlux + " : Compression et cryptage : vérification OK ", 5);
            }
            catch (Exception e)
            {
                AddLog("SendDatas_" + pNomFlux + " : Compression et cryptage : vérification échouée ; on réessaie... (" + e.Message + e.StackTrace + ")", 5);
                SYMETIX_GZip.StrToGzFile(DS.GetXml(), TEMP + NomFic, compresskey);
                SYMETIX_GZip.GzFileToStr(TEMP + NomFic, compresskey);
            }

            AddLog("SendDatas_" + pNomFlux + " : Compression et cryptage : compression du XSD", 5);
            SYMETIX_GZip.StrToGzFile(DS.GetXmlSchema(), TEMP + NomFicXSD, compresskey);

            AddLog("SendDatas_" + pNomFlux + " : envoi des données (" + TEMP + "/" + NomFic + "->" + FTPDirSend + "/" + NomFic + ")", 5);

            // Deja fait avec overwrite = vrai, on peut supprimer le nom temporaire.
            if (!FTP.FTPSend(TEMP + NomFic, FTPDirSend, null, false, "", true, null, SendDataTimeout))
            {
                AddLog("SendDatas_" + pNomFlux + " : FTPSend failed : " + FTP.LastErrorMessage, 0);
                throw (new Exception(FTP.LastErrorMessage));
            }

            AddLog("SendDatas_K" + pNomFlux + " : envoi du XSD", 5);
            FTP.FTPSend(TEMP + NomFicXSD, FTPDirSend, null, false, "", true, null, SendDataTimeout);

            AddLog("SendDatas_" + pNomFlux + " : envoi de la notification", 5);
            // Envoi de la notification pour le serveur.
            SendServerNotif();
        }

        /// <summary>
        /// Crée les fichiers de données pour le serveur concernant les demandes de congés. Envoie
        /// le fichier sur le serveur FTP et envoies une notification pour le serveur.
        /// </summary>
        /// <param name="pReSend">Si TRUE : on ne met pas à jour les StatutSynchro en 'Envoyé' à l'issue de l'envoi</param>

        public static void SendDatas_DemandeConges(bool pReSend = false)
        {
            // Sends leave requests chosen by the status filter and marks only the rows it read as
            // 'Envoyé'; with nothing to send it returns before any upload.
            AddLog("SendDatas_DemandeConges(pResend:" + pReSend.ToString() + ") : Start", 4);

            DataSet DS = new DataSet();
            string statutSynchroWhere = "";

            try
            {
                if (pReSend)
                {
                    statutSynchroWhere = " COALESCE(StatutSynchro,'')='A envoyer' OR COALESCE(StatutSynchro,'')='Envoyé' OR COALESCE(StatutSynchro,'') LIKE 'ERR%' ";
                }
                else
                {
                    statutSynchroWhere = " COALESCE(StatutSynchro,'')='A envoyer' ";
                }

                AddLog("SendDatas_DemandeConges : Préparation des données", 5);
                AddLog("SendDatas_DemandeConges : Préparation des données : En-tête", 5);
                DataTable dtConges;
                dtConges = sqlTools.QueryToDataTable("SELECT rowid AS RowIdEnvoi, CAST(idDemande AS VARCHAR(50)) AS idDemande, typeConge, congeAutres, nbJoursConge, dateDebConge, dateFinConge, comConge, dateDemandeConge, StatutSynchro, StatutConge FROM SYMETIX_M2M_CONGES WHERE " + statutSynchroWhere);
                dtConges.TableName = "SYMETIX_M2M_CONGES";
                DS.Tables.Add(dtConges);

                if (dtConges.Rows.Count == 0)
                {
                    AddLog("SendDatas_DemandeConges : Aucune données à envoyer -> sortie de l'envoi des données", 4);
                    return;
                }
                string rowIds = RowIdsEnvoyes(dtConges);
                SendDataSet(DS, "Conges");

                if (!pReSend)
                {
                    AddLog("SendDatas_DemandeConges : mise à jour des demandes de congés (" + statutSynchroWhere + ") -> 'Envoyé' ", 5);
                    // A rowIds value such as "[4,9]" yields rows 4 and 9 through json_each, so a
                    // request saved after the SELECT keeps 'A envoyer'.
                    sqlTools.ExecuteQuery("UPDATE SYMETIX_M2M_CONGES SET StatutSynchro='Envoyé' WHERE (" + statutSynchroWhere + ") AND rowid IN (SELECT value FROM json_each(?))", rowIds);
                }
                AddLog("SendDatas_DemandeConges : End", 4);
            }
            catch (Exception e)
            {
                AddLog("SendDatas_DemandeConges : EXCEPTION : " + e.Message + e.StackTrace, 0);
                throw;
            }
        }

        /// <summary>
        /// Crée les fichiers de données pour le serveur concernant les demandes de réappro. Envoie
        /// le fichier sur le serveur FTP et envoies une notification pour le serveur.
        /// </summary>
        /// <param name="pReSend">Si TRUE : on ne met pas à jour les StatutSynchro en 'Envoyé' à l'issue de l'envoi</param>

        public static void SendDatas_DemandeReappro(bool pReSend = false)
        {
            // Headers and lines are chosen by the same status filter and sent in one data set;
            // lines go out only when at least one header matches. Only the rows read are marked
            // 'Envoyé', and the open restock screen is refreshed afterwards.
            AddLog("SendDatas_DemandeReappro(pResend:" + pReSend.ToString() + ") : Start", 4);

            DataSet DS = new DataSet();
            string statutSynchroWhere = "";

            try
            {
                if (pReSend)
                {
                    statutSynchroWhere = " COALESCE(StatutSynchro,'')='A envoyer' OR COALESCE(StatutSynchro,'')='Envoyé' OR COALESCE(StatutSynchro,'') LIKE 'ERR%' ";
                }
                else
                {
                    statutSynchroWhere = " COALESCE(StatutSynchro,'')='A envoyer' ";
                }

                AddLog("SendDatas_DemandeReappro : Préparation des données", 5);
                AddLog("SendDatas_DemandeReappro : Préparation des données : En-tête", 5);
                DataTable dtDemandeReappro;
                dtDemandeReappro = sqlTools.QueryToDataTable("SELECT rowid AS RowIdEnvoi, CAST(idDemande AS VARCHAR(50)) AS idDemande, dateDemande, QuantiteArticles, StatutSynchro, Commentaires, estCommande, statutDemande FROM SYMETIX_M2M_DMDREAPENT WHERE " + statutSynchroWhere);
                dtDemandeReappro.TableName = "SYMETIX_M2M_DMDREAPENT";
                DS.Tables.Add(dtDemandeReappro);

                if (dtDemandeReappro.Rows.Count == 0)
                {
                    AddLog("SendDatas_DemandeReappro : Aucune données à envoyer -> sortie de l'envoi des données", 4);
                    return;
                }

                AddLog("SendDatas_DemandeReappro : Préparation des données : Articles", 5);
                DataTable dtDemandeReapproArticle;
                dtDemandeReapproArticle = sqlTools.QueryToDataTable("SELECT rowid AS RowIdEnvoi, ReferenceArticle, Designation, Quantite, StatutSynchro, CAST(idDemande AS VARCHAR(50)) AS idDemande, idDemandeArticle, Commentaires, estCommande, qteRestante FROM SYMETIX_M2M_DMDREAPLIG WHERE " + statutSynchroWhere);
                dtDemandeReapproArticle.TableName = "SYMETIX_M2M_DMDREAPLIG";
                DS.Tables.Add(dtDemandeReapproArticle);

                string rowIds = RowIdsEnvoyes(dtDemandeReappro), rowIdsArticles = RowIdsEnvoyes(dtDemandeReapproArticle);
                SendDataSet(DS, "DemandesReappro");

                if (!pReSend)
                {
                    AddLog("SendDatas_DemandeReappro : mise à jour des demandes de réappro (" + statutSynchroWhere + ") -> 'Envoyé' ", 5);
                    sqlTools.ExecuteQuery("UPDATE SYMETIX_M2M_DMDREAPENT SET StatutSynchro='Envoyé' WHERE (" + statutSynchroWhere + ") AND rowid IN (SELECT value FROM json_each(?))", rowIds);

                    AddLog("SendDatas_DemandeReappro : mise à jour des demandes de réappro articles (" + statutSynchroWhere + ") -> 'Envoyé' ", 5);
                    sqlTools.ExecuteQuery("UPDATE SYMETIX_M2M_DMDREAPLIG SET StatutSynchro='Envoyé' WHERE (" + statutSynchroWhere + ") AND rowid IN (SELECT value FROM json_each(?))", rowIdsArticles);
                }
                AddLog("SendDatas_DemandeReappro : End", 4);
                {
                    var app = ((AlteBex.App)Xamarin.Forms.Application.Current);

                    if (app.CurrentvwEcranSelectionEtatDemandeReappro != null)
                    {
                        try
                        {
                            app.CurrentvwEcranSelectionEtatDemandeReappro.Refresh();
                        }
                        catch (Exception e)
                        {
                            AddLog("SendDatas_DemandeReappro.RefreshEcranDemande : EXCEPTION : " + e.Message + e.StackTrace, 0);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AddLog("SendDatas_DemandeReappro : EXCEPTION : " + e.Message + e.StackTrace, 0);
                throw;
            }
        }

        /// <summary>
        /// Crée les fichiers de données pour le serveur concernant les BonsSAV. Envoie
        /// le fichier sur le serveur FTP et envoies une notification pour le serveur.
        /// </summary>
        /// <param name="pPrgBar">Barre de progression</param>
        /// <param name="pReSend">Si TRUE : on ne met pas à jour les StatutSynchro en 'Envoyé' à l'issue de l'envoi</param>

        public static void SendDatas_BonsSAV(object pPrgBar = null, bool pReSend = false)
        {
            // Builds one data set: a PacketInfos row, the pending slips, and the calls, visit
            // types, work, machines, articles and checklist values linked to those slips by
            // subqueries with the same filter. Only BonsSAV rows change status, and call lists are
            // refreshed only after a complete send.
            AddLog("SendDatas_BonsSAV(pResend:" + pReSend.ToString() + ") : Start", 4);

            DataSet DS = new DataSet();
            string statutSynchroWhere = "";
            bool EnvoiOk = false;
            try
            {
                if (pReSend)
                {
                    statutSynchroWhere = " COALESCE(StatutSynchro,'')='A envoyer' OR COALESCE(StatutSynchro,'')='Envoyé' OR COALESCE(StatutSynchro,'') LIKE 'ERR%' ";
                }
                else
                {
                    statutSynchroWhere = " COALESCE(StatutSynchro,'')='A envoyer' ";
                }

                AddLog("SendDatas_BonsSAV : Préparation des données", 5);
                AddLog("SendDatas_BonsSAV : Préparation des données : PacketInfos", 5);
                DataTable dtPackInfos;
                dtPackInfos = sqlTools.QueryToDataTable("SELECT 'FromMobile' AS PacketType, '1.0' AS PacketVersion");
                dtPackInfos.TableName = "PacketInfos";
                DS.Tables.Add(dtPackInfos);

                AddLog("SendDatas_BonsSAV : Préparation des données : BonsSAV", 5);
                DataTable dtBonsSAV;
                dtBonsSAV = sqlTools.QueryToDataTable("SELECT rowid AS RowIdEnvoi, * FROM BonsSAV WHERE " + statutSynchroWhere);
                dtBonsSAV.TableName = "BonsSAV";
                DS.Tables.Add(dtBonsSAV);

                // Without a pending slip nothing is sent, not even the child tables, and no
                // refresh follows.
                if (dtBonsSAV.Rows.Count == 0)
                {
                    AddLog("SendDatas_BonsSAV : Aucune données à envoyer -> sortie de l'envoi des données", 4);
                    return;
                }

                AddLog("SendDatas_BonsSAV : Préparation des données : Appels", 5);
                sqlTools.CleanDate("Appels", "DateIntervention");
                DataTable dtAppels;
                // Calls whose intervention date is not after a fixed cutoff are left out of the
                // data set.
                dtAppels = sqlTools.QueryToDataTable("SELECT CallID, DATETIME(DateIntervention) AS DateIntervention, HArrivee, HDepart, CAST(Deplacement AS VARCHAR(10)) AS Deplacement FROM Appels WHERE CallID IN (SELECT CallID FROM BonsSAV WHERE " + statutSynchroWhere + ") AND DateIntervention>'2000-01-01'");
                dtAppels.TableName = "Appels";
                DS.Tables.Add(dtAppels);

                AddLog("SendDatas_BonsSAV : Préparation des données : BonSAVTypeVisite", 5);
                DataTable dtBonSAVTypeVisite;
                dtBonSAVTypeVisite = sqlTools.QueryToDataTable("SELECT * FROM BonSAVTypeVisite WHERE idBonSAV IN (SELECT Id FROM BonsSAV WHERE " + statutSynchroWhere + ")");
                dtBonSAVTypeVisite.TableName = "BonSAVTypeVisite";
                DS.Tables.Add(dtBonSAVTypeVisite);

                AddLog("SendDatas_BonsSAV : Préparation des données : BonSAVTravaux", 5);
                DataTable dtBonSAVTravaux;
                dtBonSAVTravaux = sqlTools.QueryToDataTable("SELECT * FROM BonSAVTravaux WHERE idBonSAV IN (SELECT Id FROM BonsSAV WHERE " + statutSynchroWhere + ")");
                dtBonSAVTravaux.TableName = "BonSAVTravaux";
                DS.Tables.Add(dtBonSAVTravaux);

                AddLog("SendDatas_BonsSAV : Préparation des données : BonSAVMachine", 5);
                DataTable dtBonSAVMachine;
                dtBonSAVMachine = sqlTools.QueryToDataTable("SELECT * FROM BonSAVMachine WHERE IdBonSAV IN (SELECT Id FROM BonsSAV WHERE " + statutSynchroWhere + ")");
                dtBonSAVMachine.TableName = "BonSAVMachine";
                DS.Tables.Add(dtBonSAVMachine);


                AddLog("SendDatas_BonsSAV : Préparation des données : BonSAVArticles", 5);
                DataTable dtBonSAVArticles;
                dtBonSAVArticles = sqlTools.QueryToDataTable("SELECT * FROM BonSAVArticles WHERE IdBonSAV IN (SELECT Id FROM BonsSAV WHERE " + statutSynchroWhere + ")");
                dtBonSAVArticles.TableName = "BonSAVArticles";
                DS.Tables.Add(dtBonSAVArticles);


                AddLog("SendDatas_BonsSAV : Préparation des données : SYMETIX_M2M_CHKLSTVAL", 5);
                DataTable dtSYMETIX_M2M_CHKLSTVAL;
                dtSYMETIX_M2M_CHKLSTVAL = sqlTools.QueryToDataTable("SELECT * FROM SYMETIX_M2M_CHKLSTVAL WHERE U_BonSAV IN (SELECT Id FROM BonsSAV WHERE " + statutSynchroWhere + ")");
                dtSYMETIX_M2M_CHKLSTVAL.TableName = "SYMETIX_M2M_CHKLSTVAL";
                DS.Tables.Add(dtSYMETIX_M2M_CHKLSTVAL);

                string rowIds = RowIdsEnvoyes(dtBonsSAV);
                SendDataSet(DS, "BonsSAV");

                if (!pReSend)
                {
                    AddLog("SendDatas_BonsSAV : mise à jour des bons (" + statutSynchroWhere + ") -> 'Envoyé' ", 5);
                    sqlTools.ExecuteQuery("UPDATE BonsSAV SET StatutSynchro='Envoyé' WHERE (" + statutSynchroWhere + ") AND rowid IN (SELECT value FROM json_each(?))", rowIds);
                }
                AddLog("SendDatas_BonsSAV : End", 4);
                EnvoiOk = true;
            }
            catch (Exception e)
            {
                AddLog("SendDatas_BonsSAV : EXCEPTION : " + e.Message + e.StackTrace, 0);
                throw;
            }

            try
            {
                if (EnvoiOk)
                {
                    var app = ((AlteBex.App)Xamarin.Forms.Application.Current);
                    app.AddLog("Synchro.SendDatas_BonsSAV.Appels.RefreshListesAppels : Start", 5);
                    app.RefreshListesAppels();
                    app.AddLog("Synchro.SendDatas_BonsSAV.Appels.RefreshListesAppels : End", 4);
                }
            }
            catch (System.Exception e)
            {
                AddLog("Synchro.SendDatas_BonsSAV.Appels.RefreshListesAppels : EXCEPTION : " + e.Message + e.StackTrace, 0);
            }
        }

        /// <summary>
        /// Crée les fichiers de données pour le serveur concernant une table. Envoie
        /// le fichier sur le serveur FTP et envoies une notification pour le serveur.
        /// </summary>
        /// <param name="pTableName">Nom de la table à envoyer</param>
        /// <param name="pFluxName">Nom du flux à envoyer</param>
        /// <param name="pReSend">Si TRUE : on ne met pas à jour les StatutSynchro en 'Envoyé' à l'issue de l'envoi</param>

        public static void SendDatas_Table(string pTableName, string pFluxName, bool pReSend = false)
        {
            // Generic flow for a table with a StatutSynchro column: the table name becomes the XML
            // table name and the flow name is used for file names and logs; only rows read here
            // become 'Envoyé'.
            AddLog("SendDatas_" + pFluxName + "(pResend:" + pReSend.ToString() + ") : Start", 4);

            DataSet DS = new DataSet();
            string statutSynchroWhere = "";

            try
            {
                if (pReSend)
                {
                    statutSynchroWhere = " COALESCE(StatutSynchro,'')='A envoyer' OR COALESCE(StatutSynchro,'')='Envoyé' OR COALESCE(StatutSynchro,'') LIKE 'ERR%' ";
                }
                else
                {
                    statutSynchroWhere = " COALESCE(StatutSynchro,'')='A envoyer' ";
                }

                AddLog("SendDatas_" + pFluxName + " : Préparation des données", 5);
                AddLog("SendDatas_" + pFluxName + " : Préparation des données : PacketInfos", 5);
                DataTable dtPackInfos;
                dtPackInfos = sqlTools.QueryToDataTable("SELECT 'FromMobile' AS PacketType, '1.0' AS PacketVersion");
                dtPackInfos.TableName = "PacketInfos";
                DS.Tables.Add(dtPackInfos);

                AddLog("SendDatas_" + pFluxName + " : Préparation des données : " + pFluxName, 5);
                DataTable dtX;
                dtX = sqlTools.QueryToDataTable("SELECT rowid AS RowIdEnvoi, * FROM " + pTableName + " WHERE " + statutSynchroWhere);
                dtX.TableName = pTableName;
                DS.Tables.Add(dtX);

                if (dtX.Rows.Count == 0)
                {
                    AddLog("SendDatas_" + pFluxName + " : Aucune données à envoyer -> sortie de l'envoi des données", 4);
                    return;
                }
                string rowIds = RowIdsEnvoyes(dtX);
                SendDataSet(DS, pFluxName);

                if (!pReSend)
                {
                    AddLog("SendDatas_" + pFluxName + " : mise à jour -> 'Envoyé' ", 5);
                    sqlTools.ExecuteQuery("UPDATE " + pTableName + " SET StatutSynchro='Envoyé' WHERE (" + statutSynchroWhere + ") AND rowid IN (SELECT value FROM json_each(?))", rowIds);
                    AddLog("SendDatas_" + pFluxName + " : End", 4);
                }
            }
            catch (Exception e)
            {
                AddLog("SendDatas_" + pFluxName + " : EXCEPTION : " + e.Message + e.StackTrace, 0);
                throw;
            }
        } // Send_Table

        /// <summary>
        /// Retire des données à envoyer la colonne RowIdEnvoi (le rowid lu avec elles) et retourne ces rowid en liste JSON :
        /// seules ces lignes passent en 'Envoyé', une ligne enregistrée pendant l'envoi reste à envoyer.
        /// </summary>
        private static string RowIdsEnvoyes(DataTable dt)
        {
            // RowIdEnvoi values 3 and 7 give "[3,7]", the parameter the UPDATE statements hand to
            // json_each.
            string rowIds = "[" + string.Join(",", dt.Rows.Cast<DataRow>().Select(r => r["RowIdEnvoi"])) + "]";
            dt.Columns.Remove("RowIdEnvoi");
            return rowIds;
        }
        #region clsDefaultSender
        /// <summary>
        /// The constructor fixes the login and, when HKACK is set, HK. PrepareData fills DS through
        /// DoPrepareData, then CompressEncrypt writes the XSD and the data file to TEMP. SendData
        /// uploads the data file and returns false if that fails, then uploads the XSD, whose
        /// failure is only logged.
        /// </summary>
        private abstract class clsDefaultSender
        {
            public string LastErrorMessage;
            public string LastErrorSource;
            public string LastErrorStacktrace;
            protected string NomFic;
            protected string NomFicXSD;
            public string SenderType;

            abstract protected void DoPrepareData();

            protected string Login = "";
            protected string _HK = "";


            protected System.Data.DataSet DS = new System.Data.DataSet();

            public clsDefaultSender(string pType)
            {
                if (HKACK)
                    _HK = HK;
                else
                    _HK = "";

                Login = B1MLogin;
                SenderType = pType;
                NomFic = SYMETIX_ClassLib.Objets.SHA1("de:" + Login + ":" + pType, false);
                NomFicXSD = SYMETIX_ClassLib.Objets.SHA1("de:" + Login + ":" + pType + ":XSD", false);
            }

            public void PrepareData()
            {
                AddLog("Envoi " + SenderType + " pour " + Login + " : PrepareData : Génération du fichier de données : Start", 4);
                DoPrepareData();
                AddLog("Envoi " + SenderType + " pour " + Login + " : PrepareData : Génération du fichier de données : Start", 4);
                AddLog("Envoi " + SenderType + " pour " + Login + " : PrepareData : Compression et cryptage : Start", 4);
                CompressEncrypt();
                AddLog("Envoi " + SenderType + " pour " + Login + " : PrepareData : Compression et cryptage : Done", 4);
            }

            protected void CompressEncrypt()
            {
                // The schema is written first, while DS is still alive; DS is disposed once its
                // XML has been taken, to free memory before compression.
                SYMETIX_GZip.StrToGzFile(DS.GetXmlSchema(), LanveTra.TEMP + NomFicXSD, Kcom + Login + _HK);

                SYMETIX_ClassLib.Objets.MaximizeRam();
                var xmlContent = DS.GetXml();

                DS.Dispose();
                AddLog("XML.Length=" + xmlContent.Length.ToString(), 6);
                SYMETIX_ClassLib.Objets.MaximizeRam();

                try
                {
                    // On failure one more attempt follows a garbage collection; a second failure
                    // propagates.
                    SYMETIX_GZip.StrToGzFile(xmlContent, LanveTra.TEMP + NomFic, Kcom + Login + _HK);
                }
                catch (Exception ex)
                {
                    AddLog("La compression a échouée avec l'exception : " + ex.Message + ex.StackTrace, 2);
                    AddLog("Nouvelle tentative...", 3);
                    System.GC.Collect();
                    SYMETIX_GZip.StrToGzFile(xmlContent, LanveTra.TEMP + NomFic, Kcom + Login + _HK);
                    AddLog("Nouvelle tentative réussie.", 3);
                }

                xmlContent = null;
                SYMETIX_ClassLib.Objets.MaximizeRam();
            }

            public bool SendData(System.Object pPrgBar = null)
            {
                AddLog("Envoi " + SenderType + " : SendData : Start", 4);
                // Deja fait avec overwrite = "true".
                AddLog("Envoi " + SenderType + " : SendData : Envoi XML...", 5);
                if (!FTP.FTPSend(TEMP + NomFic, FTPDirSend, pPrgBar, true, "", true, null, SendDataTimeout))
                {
                    LastErrorMessage = FTP.LastErrorMessage;
                    AddLog("ECHEC: SendData : L'envoi du fichier " + NomFic + " a échoué : " + FTP.LastErrorMessage, 0);
                    return false;
                }

                AddLog("Envoi " + SenderType + " : SendData : Envoi XSD...", 5);
                if (!FTP.FTPSend(TEMP + NomFicXSD, FTPDirSend, pPrgBar, true, "", true, null, SendDataTimeout))
                {
                    AddLog("ECHEC: SendData : L'envoi du fichier XSD " + NomFicXSD + " a échoué : " + FTP.LastErrorMessage, 0);
                }

                AddLog("Envoi " + SenderType + " : SendData :  Done", 4);

                return true;
            }
        }
        #endregion
        #region clsDefaultGetter
        /// <summary>
        /// Classe de téléchargement et d'intégration des données.
        /// </summary>
        public abstract class clsDefaultGetter
        {
            /// <summary>
            /// Per-user files are "pour:" + login + ":" + type in the user's incoming directory,
            /// keyed by Kcom, the login and HK when acknowledged; shared files ("pour:tous:" + type
            /// + ".x") sit in the "SERVER-tous" directory and use Kcom plus "tous". The flow is
            /// DownloadData, DecryptDecompress, then IntegreData, which calls the subclass's
            /// DoIntegreData and reports back to the server.
            /// </summary>
            public string LastErrorMessage;
            public string LastErrorSource;
            public string LastErrorStacktrace;
            protected string NomFic;
            protected string NomFicXSD;
            protected string FTPDir;
            public System.DateTime DateSync;
            public IntegrationInfos report;
            public string GetterType;
            protected string _HK = "";
            protected System.Data.DataSet DS = new System.Data.DataSet();
            public bool ModePourTous
            {
                get;
            }

            /// <summary>
            /// Méthode abstraite de l'intégration des données.
            /// </summary>
            /// <param name="pPrgBarGlobale">Barre de progression globale</param>
            /// <param name="pPrgBarEtape">Barre de progression de l'étape</param>
            /// <param name="plInfos">Informations sur l'intégration, comme la date de dernière synchronisation.</param>
            /// <returns>l'état de la mise à jour des données (TRUE pour OK)</returns>
            protected abstract bool DoIntegreData(out IntegrationInfos pIntegrationReport, object pPrgBarGlobale = null, object pPrgBarEtape = null, object plInfos = null);

            /// <summary>
            /// Classe du Getter.
            /// </summary>
            /// <param name="pType">Type de donnée téléchargé et intégré dans la base de données locale.</param>
            public clsDefaultGetter(string pType, bool pPourTous = false)
            {
                // Name, directory and key are fixed here, so a getter made before a change of
                // login keeps the old user's values.
                GetterType = pType;
                ModePourTous = pPourTous;
                if (pPourTous)
                {
                    _HK = "";
                    NomFic = SHA1("pour:tous:" + pType, false) + ".x";
                    NomFicXSD = SHA1("pour:tous:" + pType + ":XSD", false);
                    FTPDir = "/" + SHA1("SERVER-tous", false);
                }
                else
                {
                    // Reloads HKACK from settings and updates the shared field too.
                    HKACK = (LocalGetSetting(AppName, LanveTra.B1MLogin, "HKACK", "false") == "true");
                    if (HKACK)
                        _HK = HK;
                    else
                        _HK = "";

                    NomFic = SHA1("pour:" + LanveTra.B1MLogin + ":" + pType, false);
                    NomFicXSD = SHA1("pour:" + LanveTra.B1MLogin + ":" + pType + ":XSD", false);
                    FTPDir = "/" + SHA1("SERVER-" + LanveTra.B1MLogin, false);
                }
            }

            /// <summary>
            /// Télécharge les données du serveur.
            /// </summary>
            /// <param name="pPrgBar">barre de progression</param>
            /// <returns>True si traitement OK; false en cas d'erreur.</returns>
            public bool DownloadData(System.Object pPrgBar = null, System.Object lInfos = null, bool pAutoDeleteFromFTP = true)
            {
                // Disconnects after the attempt either way, keeping the failure text in
                // LastErrorMessage.
                if (!FTP.FTPGet(FTPDir + "/" + NomFic, TEMP, "", pPrgBar, pDelFilesAtBegin: false, pAutoDeleteFromFTP: !pAutoDeleteFromFTP, pDeleteBeforeDownload: true, pTimeout: GetDataTimeout))
                {
                    LastErrorMessage = FTP.LastErrorMessage;
                    FTP.Disconnect();
                    return false;
                }
                FTP.Disconnect();
                return true;
            }

            /// <summary>
            /// Decrypte et décompresse le fichier de données téléchargé.
            /// </summary>
            public void DecryptDecompress()
            {
                // Decrypts the whole file into memory, reads the XML with its inline schema into
                // DS and deletes the local file; DS must contain an INFOS table for IntegreData to
                // run.
                DS.SchemaSerializationMode = System.Data.SchemaSerializationMode.IncludeSchema;
                System.IO.MemoryStream Xml;
                if (ModePourTous)
                {
                    Xml = new System.IO.MemoryStream(SYMETIX_GZip.GzFileToBytes(TEMP + NomFic, Kcom + "tous"));
                }
                else
                {
                    Xml = new System.IO.MemoryStream(SYMETIX_GZip.GzFileToBytes(TEMP + NomFic, Kcom + LanveTra.B1MLogin + _HK));
                }
                DS.ReadXml(Xml);

                My.Computer.FileSystem.DeleteFile(TEMP + NomFic);
            }

            /// <summary>
            /// Récupère la date de synchronisation et la met dans DateSync.
            /// </summary>
            protected void GetDateSync()
            {
                // Throws when the INFOS table, its first row or a DateTime DateSync value is
                // missing, which stops IntegreData before any table is written.
                DateSync = (System.DateTime)DS.Tables["INFOS"].Rows[0]["DateSync"];
            }

            /// <summary>
            /// Envoie un fichier de synchronisation sur le serveur avec la date de dernière synchronisation.
            /// </summary>
            protected void SendDateSync(IntegrationInfos pReport)
            {
                // HK is included once acknowledged, as for the data uploads.
                string hk = (LanveTra.HKACK ? LanveTra.HK : "");

                string fichDestTemp = TEMP + SHA1("de:" + B1MLogin + ":" + GetterType + ":LASTSYNC", false);
                // Two lines: the date of the data, then the time of integration, both yyyy-MM-dd
                // HH:mm:ss; a fixed end marker is appended before encryption.
                string val = DateSync.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                string data_encrypted = SYMETIX_ClassLib.Objets.StrCrypt(val + "/*FinDeChaine*FinDeChaine*FinDeChaine*FinDeChaine*/", Kcom + B1MLogin + hk);
                My.Computer.FileSystem.WriteAllText(fichDestTemp, data_encrypted, false);
                FTP.FTPSend(fichDestTemp, LanveTra.FTPDirSend, null, true, "", false, null, -1);
                LanveTra.SendServerNotif();
            }

            /// <summary>
            /// When the report asks for logged ids, inserts one 'IMPORT' row per integrated key
            /// into LogsIntegrations, marked 'A envoyer', so SendDatas uploads them and
            /// GetACK_multi later stores the server's status. Insert failures are logged, never
            /// thrown.
            /// </summary>
            protected void SendDateSync_Multi(IntegrationInfos pReport)
            {
                string DateDonnees = DateSync.ToString("yyyy-MM-dd HH:mm:ss");
                string DateIntegration = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                if (pReport != null)
                {
                    if (pReport.LogRowIdsWhenIntegrated)
                    {
                        if (pReport.Tables.Count > 0)
                        {
                            foreach (TableToIntegrate tableinfos in pReport.Tables)
                            {
                                if (tableinfos.TableId != null)
                                {
                                    for (int j = 0; j < tableinfos.IntegratedIDs.Count; j++)
                                    {
                                        // The row id is a millisecond time stamp.
                                        string uniqueUID = SYMETIX_ClassLib.Objets.TimeStampMs();

                                        string aQuery = "INSERT INTO LogsIntegrations (id, objecttype, objectkey, Operation, DateDonnees, DateIntegration, StatutSynchro) " +
                                                                        "VALUES ('" + StrClean(uniqueUID) + "'," +
                                                                                "'" + StrClean(tableinfos.TableId) + "'," +
                                                                                "'" + StrClean(tableinfos.IntegratedIDs[j]) + "', " +
                                                                                "'IMPORT', " +
                                                                                "'" + StrClean(DateDonnees) + "'," +
                                                                                "'" + StrClean(DateIntegration) + "', " +
                                                                                "'A envoyer'); ";
                                        global::System.Diagnostics.Debug.Print(aQuery);

                                        try
                                        {
                                            if (sqlTools.ExecuteQuery(aQuery) < 1)
                                                AddLog("SendDateSync : Echec à l'execution de '" + aQuery + "'", 0);
                                        }
                                        catch (Exception ex)
                                        {
                                            AddLog("SendDateSync : EXCEPTION " + ex.Message + " à l'execution de '" + aQuery + "'", 0);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Transforme un DataSet en string pour le traitement des logs
            /// </summary>
            /// <param name="pDS"> Dataset associé à la table </param>
            /// <returns>DataSet renvoyé sous format string avec des chaînes de caractère propres aux logs (inscription du nom des tables contenues dans le dataset et le nombre de données)</returns>
            private string DSToString(DataSet pDS)
            {
                // Summarises a data set as "name:rows" pairs joined by " ; ", for example "INFOS:1
                // ; Appels:12".
                if (pDS == null)
                    return "";
                else
                {
                    string ret = "";


                    {
                        int nTables = DS.Tables.Count;
                        DataTable T;
                        for (int i = 0; i < nTables; i++)
                        {
                            T = pDS.Tables[i];
                            if (i != 0)
                                ret += " ; ";
                            ret = ret + T.TableName + ":" + T.Rows.Count;
                        }
                    }

                    return ret;
                }
            }

            /// <summary>
            /// Lance l'intégration des données.
            /// </summary>
            /// <param name="pPrgBarGlobale">Barre de progression globale</param>
            /// <param name="pPrgBarEtape">Barre de progression de l'étape</param>
            /// <param name="plInfos">Informations à inclure dans les logs, serveur, login, etc.</param>
            /// <param name="pAutoSendReport">Spécifie si l'on souhaite automatiquement envoyer les logs de debug  la fin du processus.</param>
            /// <returns>True si traitement OK; false en cas d'erreur.</returns>
            public bool IntegreData(System.Object pPrgBarGlobale = null, System.Object pPrgBarEtape = null, System.Object plInfos = null, bool pAutoSendReport = true)
            {
                // Reads DateSync, integrates through the subclass, sends the sync date only on
                // success when asked, and logs integrated ids in every case, so the ids of tables
                // that succeeded are reported even after a partial failure.
                AddLog("IntegreData : " + DSToString(DS), 3);
                GetDateSync();
                var success = DoIntegreData(out report, pPrgBarGlobale, pPrgBarEtape, plInfos);
                if (success)
                {
                    if (pAutoSendReport)
                    {
                        SendDateSync(report);
                    }
                }

                SendDateSync_Multi(report);

                return success;
            }


            /// <summary>
            /// Intègre les données d'une table donnée.
            /// </summary>
            /// <param name="pTableToIntegrate">Infos de la table dans laquelle on souhaite intégrer les données</param>
            /// <param name="pPrgBar"> Barre de progression</param>
            protected bool IntegreAutoTable(TableToIntegrate pTableToIntegrate, System.Object pPrgBar = null)
            {
                // Without a key field, rows are written by their id column; with one, they are
                // matched on that field, inserting or ignoring first when the table asks for it.
                // Returns false when the data set lacks the table, leaving LastErrorMessage
                // unchanged, and on an exception records the message with the last query. Keys are
                // collected only when there is a key field and the report logs ids.
                try
                {
                    AddLog("IntegreAutoTable(" + pTableToIntegrate.TableId + ", " + pTableToIntegrate.KeyField + ") : Start", 4);

                    DataTable dataTable = DS.Tables[pTableToIntegrate.TableId];
                    if (dataTable == null)
                        return false;

                    if (string.IsNullOrEmpty(pTableToIntegrate.KeyField))
                        sqlTools.DataTableToDB(dataTable: dataTable
                                                        , pKeyColIsId: true
                                                        , pUseKeysForUpdate: false
                                                        , pUnivKeysForUpdate: ""
                                                        , pPrgBar: pPrgBar
                                                        , pCleanVarChar: true
                                                        , pOnlyUpdates: true
                                                        , pUseINSERTorIGNOREthenUPDATE: pTableToIntegrate.UseINSERTorIGNOREthenUPDATE);
                    else
                        sqlTools.DataTableToDB(dataTable: dataTable
                                                        , pKeyColIsId: false
                                                        , pUseKeysForUpdate: true
                                                        , pUnivKeysForUpdate: pTableToIntegrate.KeyField
                                                        , pPrgBar: pPrgBar
                                                        , pCleanVarChar: true
                                                        , pOnlyUpdates: true
                                                        , pUseINSERTorIGNOREthenUPDATE: pTableToIntegrate.UseINSERTorIGNOREthenUPDATE);

                    AddLog("IntegreAutoTable(" + pTableToIntegrate.TableId + ", " + pTableToIntegrate.KeyField + ") : End", 4);

                    if (pTableToIntegrate.IntInfos.LogRowIdsWhenIntegrated)
                    {
                        if (!string.IsNullOrEmpty(pTableToIntegrate.KeyField))
                        {
                            DataRowCollection dtRows = dataTable.Rows;
                            for (int i = 0; i < dtRows.Count; i++)
                            {
                                Object valeur = dtRows[i][pTableToIntegrate.KeyField];
                                if (valeur != null)
                                    pTableToIntegrate.IntegratedIDs.Add(valeur.ToString());
                            }
                        }
                    }

                    return true;
                }
                catch (Exception e)
                {
                    LastErrorMessage = "Echec d'intégration de la table " + pTableToIntegrate.TableId + " : " + e.Message + e.StackTrace + " \n Dernière requête : " + sqlTools.LastQuery;

                    AddLog(LastErrorMessage, 0);
                    return false;
                }
            }

            /// <summary>
            /// Intègre les données de plusieurs tables.
            /// </summary>
            /// <param name="pIntegrationInfos"> infos d'intégration contenant les tables à partir desquelles on va intégrer des données.</param>
            /// <param name="pPrgBarGlobale"> barre de progression globale</param>
            /// <param name="pPrgBarEtape"> barre de progression de l'étape</param>
            protected bool IntegreAutoTables(IntegrationInfos pIntegrationInfos, System.Object pPrgBarGlobale = null, System.Object pPrgBarEtape = null, System.Object lInfos = null)
            {
                return IntegreAutoTables(pIntegrationInfos.Tables, pPrgBarGlobale, pPrgBarEtape, lInfos);

            }

            /// <summary>
            /// Integrates every table even after one fails and returns false if any failed; memory
            /// is collected before each table and once at the end.
            /// </summary>
            protected bool IntegreAutoTables(List<TableToIntegrate> pTables, System.Object pPrgBarGlobale = null, System.Object pPrgBarEtape = null, System.Object lInfos = null)
            {
                bool success = true;

                int nTables = pTables.Count;
                for (int i = 0; i <= nTables - 1; i++)
                {
                    System.GC.Collect();

                    TableToIntegrate tti = pTables[i];

                    AddLog("IntegreAutoTables " + (i + 1).ToString() + "/" + nTables.ToString() + " : " + tti.TableId + " : Start ", 5);

                    if (!IntegreAutoTable(pTableToIntegrate: tti, pPrgBar: pPrgBarEtape))
                    {
                        AddLog(LastErrorMessage, true);
                        success = false;
                    }

                    AddLog("IntegreAutoTables " + (i + 1).ToString() + "/" + nTables.ToString() + " : " + tti.TableId + " : End ", 5);
                }
                System.GC.Collect();

                return success;
            }

            /// <summary>
            /// Classe des infos pour la table à intégrer.
            /// </summary>
            public class TableToIntegrate
            {
                public string TableId;
                public string KeyField;
                public bool UseINSERTorIGNOREthenUPDATE;
                public IntegrationInfos IntInfos;
                /// <summary>
                /// Filled by IntegreAutoTable after a successful write and read by
                /// SendDateSync_Multi.
                /// </summary>
                public System.Collections.Generic.List<string> IntegratedIDs = new System.Collections.Generic.List<string>();

                /// <summary>
                /// Initialise la table à intégrer.
                /// </summary>
                /// <param name="pTableId">Nom de la table à intégrer.</param>
                /// <param name="pKeyField">Nom de la clé à vérifier pour l'update/l'insert</param>
                /// <param name="pIntInfos">Informations de l'intégration</param>
                /// <param name="pUseINSERTorIGNOREthenUPDATE">si True on utilise une requete d'insert ignore avec une requete d'update. Workaround pour les SQLite buggées sous Android qui ne gère pas relativement l'instruction <code>INSERT INTO ... SET</code></param>
                public TableToIntegrate(string pTableId, string pKeyField, IntegrationInfos pIntInfos = null, bool pUseINSERTorIGNOREthenUPDATE = false)
                {
                    TableId = pTableId;
                    KeyField = pKeyField;
                    IntInfos = pIntInfos;
                    UseINSERTorIGNOREthenUPDATE = pUseINSERTorIGNOREthenUPDATE;
                }
            }

            /// <summary>
            /// Classe des infos d'intégration.
            /// </summary>
            public class IntegrationInfos
            {
                public bool LogRowIdsWhenIntegrated;
                public List<TableToIntegrate> Tables = new List<TableToIntegrate>();

                /// <summary>
                /// Permet de setter la valeur "LogRowIdsWhenIntegrated"
                /// </summary>
                /// <param name="pLogRowIdsWhenIntegrated"></param>
                public IntegrationInfos(bool pLogRowIdsWhenIntegrated)
                {
                    LogRowIdsWhenIntegrated = pLogRowIdsWhenIntegrated;
                }

                /// <summary>
                /// Passes this report as the table's IntInfos, which is how IntegreAutoTable knows
                /// whether to collect keys.
                /// </summary>
                public void AddTable(string pTableName, string pKeyField = "", bool pUseINSERTorIGNOREthenUPDATE = false)
                {
                    Tables.Add(new TableToIntegrate(pTableName, pKeyField, this, pUseINSERTorIGNOREthenUPDATE));
                }
            }
        }
        #endregion
        #region clsGetterConges
        /// <summary>
        /// Leave requests are matched on idDemande, inserting or ignoring first and then updating;
        /// integrated keys are not logged.
        /// </summary>
        public class clsGetterConges : clsDefaultGetter
        {
            public clsGetterConges() : base(pType: "CONGES")
            {
            }
            protected override bool DoIntegreData(out IntegrationInfos pIntegrationReport, System.Object pPrgBarGlobale = null, System.Object pPrgBarEtape = null, System.Object lInfos = null)
            {
                pIntegrationReport = new IntegrationInfos(pLogRowIdsWhenIntegrated: false);

                pIntegrationReport.AddTable(pTableName: "SYMETIX_M2M_CONGES", pKeyField: "idDemande", pUseINSERTorIGNOREthenUPDATE: true);

                string cnt = sqlTools.GetSelect("SELECT COUNT(*) FROM SYMETIX_M2M_CONGES");
                AddLog("clsGetterConges.DoIntegreData : Start (" + cnt + " congés.)", 5);

                bool AutoTablesOK = IntegreAutoTables(pIntegrationReport, pPrgBarGlobale, pPrgBarEtape, null);
                sqlTools.GetSelect("SELECT COUNT(*) FROM SYMETIX_M2M_CONGES");
                AddLog("clsGetterConges.DoIntegreData : Done (" + cnt + " congés.)", 4);

                return AutoTablesOK;
            }
        }
        #endregion
        #region clsGetterDemandeReap
        /// <summary>
        /// Restock requests of the current user: headers keyed by idDemande, lines by
        /// idDemandeArticle.
        /// </summary>
        public class clsGetterDemandeReap : clsDefaultGetter
        {
            public clsGetterDemandeReap() : base(pType: "DEMANDESREAPPRO")
            {
            }
            /// <summary>
            /// Headers are integrated before lines; afterwards a header whose lines' remaining
            /// quantities sum to 0 becomes 'Traitée', while a header without lines gets a NULL sum
            /// and stays as it is.
            /// </summary>
            protected override bool DoIntegreData(out IntegrationInfos pIntegrationReport, System.Object pPrgBarGlobale = null, System.Object pPrgBarEtape = null, System.Object lInfos = null)
            {
                pIntegrationReport = new IntegrationInfos(pLogRowIdsWhenIntegrated: false);

                pIntegrationReport.AddTable(pTableName: "SYMETIX_M2M_DMDREAPENT", pKeyField: "idDemande", pUseINSERTorIGNOREthenUPDATE: true);
                pIntegrationReport.AddTable(pTableName: "SYMETIX_M2M_DMDREAPLIG", pKeyField: "idDemandeArticle", pUseINSERTorIGNOREthenUPDATE: true);

                string cnt = sqlTools.GetSelect("SELECT COUNT(*) FROM SYMETIX_M2M_DMDREAPENT");
                AddLog("clsGetterDemandeReap.DoIntegreData : Start (" + cnt + " demandes.)", 5);

                bool AutoTablesOK = IntegreAutoTables(pIntegrationReport, pPrgBarGlobale, pPrgBarEtape, null);
                sqlTools.GetSelect("SELECT COUNT(*) FROM SYMETIX_M2M_DMDREAPENT");
                AddLog("clsGetterDemandeReap.DoIntegreData : Done (" + cnt + " demandes.)", 4);

                // Mettre à jour les demandes en traitées si toutes les pièces sont à 0
                sqlTools.ExecuteQuery("UPDATE SYMETIX_M2M_DMDREAPENT SET statutDemande = 'Traitée' WHERE (SELECT SUM(qteRestante) FROM SYMETIX_M2M_DMDREAPLIG WHERE idDemande = SYMETIX_M2M_DMDREAPENT.idDemande) = 0");

                return AutoTablesOK;
            }
        }
        #endregion
        #region clsGetterRestore
        /// <summary>
        /// Restores a user's data: calls and slips are matched on their keys, the other tables by
        /// row id, with integrated keys logged back to the server; call lists are rebuilt
        /// afterwards even when integration failed.
        /// </summary>
        public class clsGetterRestore : clsDefaultGetter
        {
            public clsGetterRestore() : base(pType: "RESTORE")
            {
            }

            protected override bool DoIntegreData(out IntegrationInfos pIntegrationReport, System.Object pPrgBarGlobale = null, System.Object pPrgBarEtape = null, System.Object lInfos = null)
            {
                pIntegrationReport = new IntegrationInfos(pLogRowIdsWhenIntegrated: true);

                pIntegrationReport.AddTable(pTableName: "Appels", pKeyField: "CallID", pUseINSERTorIGNOREthenUPDATE: true);
                pIntegrationReport.AddTable(pTableName: "BonsSAV", pKeyField: "Id", pUseINSERTorIGNOREthenUPDATE: true);
                pIntegrationReport.AddTable(pTableName: "BonSAVArticles");
                pIntegrationReport.AddTable(pTableName: "BonSAVMachine");
                pIntegrationReport.AddTable(pTableName: "BonSAVTravaux");
                pIntegrationReport.AddTable(pTableName: "BonSAVTypeVisite");

                pIntegrationReport.AddTable(pTableName: "SYMETIX_M2M_CHKLSTVAL");
                pIntegrationReport.AddTable(pTableName: "SYMETIX_M2M_DMDREAPENT");
                pIntegrationReport.AddTable(pTableName: "SYMETIX_M2M_DMDREAPLIG");
                pIntegrationReport.AddTable(pTableName: "SYMETIX_M2M_CONGES");
                pIntegrationReport.AddTable(pTableName: "SYMETIX_M2M_KILOMETRAGE");
                pIntegrationReport.AddTable(pTableName: "SYMETIX_M2M_POINTAGE");


                bool success = true;

                success = success && IntegreAutoTables(pIntegrationReport, pPrgBarGlobale, pPrgBarEtape);

                // Oblige l'application à reconstruire les listes d'appels à la prochaine ouverture
                try
                {
                    var app = ((AlteBex.App)Xamarin.Forms.Application.Current);
                    app.AddLog("Synchro.Appels.DoIntegreData.RefreshListesAppels : Start", 5);
                    app.RefreshListesAppels();
                    app.AddLog("Synchro.Appels.DoIntegreData.RefreshListesAppels : End", 4);
                }
                catch (System.Exception e)
                {
                    AddLog("Synchro.Appels.DoIntegreData.RefreshListesAppels : Une exception s'est produite lors du rafraichissement de la liste des appels : " + e.Message + e.StackTrace, 1);
                }

                return success;
            }
        }
        #endregion
        #region clsGetterArticles
        /// <summary>
        /// Machines are matched on serial number and articles on reference; integrated keys are not
        /// logged.
        /// </summary>
        public class clsGetterArticles : clsDefaultGetter
        {
            public clsGetterArticles() : base(pType: "ARTICLES")
            {
            }

            protected override bool DoIntegreData(out IntegrationInfos pIntegrationReport, System.Object pPrgBarGlobale = null, System.Object pPrgBarEtape = null, System.Object lInfos = null)
            {
                pIntegrationReport = new IntegrationInfos(pLogRowIdsWhenIntegrated: false);

                pIntegrationReport.AddTable(pTableName: "Machines", pKeyField: "NoSerie");
                pIntegrationReport.AddTable(pTableName: "Articles", pKeyField: "Reference");

                var nbMachine = sqlTools.GetSelect("SELECT COUNT(*) FROM Machines");
                var nbarticles = sqlTools.GetSelect("SELECT COUNT(*) FROM Articles");

                AddLog("clsGetterArticles.DoIntegreData : Start (" + nbMachine + " machines ; " + nbarticles + " pièces.)", 5);

                bool success = IntegreAutoTables(pIntegrationReport, pPrgBarGlobale, pPrgBarEtape);

                sqlTools.GetSelect("SELECT COUNT(*) FROM Machines");
                sqlTools.GetSelect("SELECT COUNT(*) FROM Articles");

                AddLog("clsGetterArticles.DoIntegreData : Done (" + nbMachine + " machines ; " + nbarticles + " pièces.)", 4);

                return success;
            }
        }
        #endregion
        #region clsGetterCheckListParams
        /// <summary>
        /// Checklist settings are shared by all users, so this getter uses the "tous" file,
        /// directory and key.
        /// </summary>
        public class clsGetterCheckListParams : clsDefaultGetter
        {
            public clsGetterCheckListParams() : base(pType: "CHECKLISTPARAMS", pPourTous: true)
            {
            }

            protected override bool DoIntegreData(out IntegrationInfos pIntegrationReport, System.Object pPrgBarGlobale = null, System.Object pPrgBarEtape = null, System.Object lInfos = null)
            {
                pIntegrationReport = new IntegrationInfos(pLogRowIdsWhenIntegrated: false);

                pIntegrationReport.AddTable(pTableName: "SYMETIX_M2M_CHKLSTCOL");
                pIntegrationReport.AddTable(pTableName: "SYMETIX_M2M_CHKLSTLIG");

                return IntegreAutoTables(pIntegrationReport, pPrgBarGlobale, pPrgBarEtape, null);
            }
        }
        #endregion
        #region clsGetterAppels
        /// <summary>
        /// Removes the calls listed in AppelsASupprimer unless a slip refers to them, logging each
        /// removal as a 'DELETE' row to send back. Then it integrates the calls, sets missing
        /// Deplacement values to -1 and rebuilds the call lists.
        /// </summary>
        public class clsGetterAppels : clsDefaultGetter
        {
            public clsGetterAppels() : base(pType: "APPELS")
            {
            }

            protected override bool DoIntegreData(out IntegrationInfos pIntegrationReport, System.Object pPrgBarGlobale = null, System.Object pPrgBarEtape = null, System.Object lInfos = null)
            {
                pIntegrationReport = new IntegrationInfos(pLogRowIdsWhenIntegrated: true);
                pIntegrationReport.AddTable(pTableName: "Appels", pKeyField: "CallID", pUseINSERTorIGNOREthenUPDATE: true);


                bool success = true;

                sqlTools.CleanDate(pTableName: "Appels", pFieldName: "DateIntervention");

                //Récupérer le nb d'appels avant intégration pour vérifier évolution après
                string appcount = sqlTools.GetSelect("SELECT COUNT(*) FROM [Appels]");
                // Throws if the count is not a number; the count is used only to skip deletions
                // when the table is empty.
                int onBeforeAppelCount = Int32.Parse(appcount);
                AddLog("AVANT: Appels.Count=" + appcount, 5);

                // Traiter les Appels à supprimer.
                {
                    string aQuery;
                    {
                        DataTable dt = DS.Tables["AppelsASupprimer"];
                        int nbCallToDelete;
                        if (!(dt == null))
                        {
                            nbCallToDelete = dt.Rows.Count;
                        }
                        else
                        {
                            nbCallToDelete = 0;
                            AddLog("Synchro.Appels.DoIntegreData.AppelsASupprimer : Table non transmise", 5);
                        }

                        if (nbCallToDelete > 0)
                        {
                            AddLog("Synchro.Appels.DoIntegreData.AppelsASupprimer : " + nbCallToDelete.ToString() + " appels à supprimer si pas de bon sav", 5);
                            if (onBeforeAppelCount > 0)
                            {
                                int cptNbCallDeleted = 0;
                                int cptCallRowsdeleted;
                                string DateSyncStr = DateSync.ToString("yyyy-MM-dd HH:mm:ss");
                                string rightnow = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                                for (int i = 0; i < nbCallToDelete; i++)
                                {
                                    var toDeleteCallId = dt.Rows[i]["CallID"].ToString();
                                    cptCallRowsdeleted = 0;

                                    // A call still referenced by a slip is kept, so 0 rows deleted
                                    // means the call has a slip, is already gone or never arrived.
                                    aQuery = "DELETE FROM [Appels] WHERE CallID=" + toDeleteCallId + " AND CallID NOT IN (SELECT CallID FROM [BonsSAV] WHERE CallID=" + toDeleteCallId + ") ;";
                                    try
                                    {
                                        cptCallRowsdeleted = sqlTools.ExecuteQuery(aQuery);
                                        cptNbCallDeleted += cptCallRowsdeleted;
                                    }
                                    catch (System.Exception ex)
                                    {
                                        AddLog("Synchro.Appels.DoIntegreData.AppelsASupprimer : Erreur d'exécution d'une requête de suppression d'un appel dans la BDD. Erreur : " + ex.Message + " ReqSql=" + aQuery + "  Pile d'appel : " + ex.StackTrace, 0);
                                    }

                                    if (cptCallRowsdeleted > 0)
                                    {
                                        var uniqueId = SYMETIX_ClassLib.Objets.TimeStampMs();

                                        aQuery = "INSERT INTO LogsIntegrations (id, objecttype, objectkey, Operation, DateDonnees, DateIntegration, StatutSynchro) " +
                                                                        "VALUES ('" + StrClean(uniqueId) + "'," +
                                                                                "'Appels'," +
                                                                                "'" + StrClean(toDeleteCallId) + "', " +
                                                                                "'DELETE', " +
                                                                                "'" + StrClean(DateSyncStr) + "'," +
                                                                                "'" + StrClean(rightnow) + "', " +
                                                                                "'A envoyer'); ";
                                        global::System.Diagnostics.Debug.Print(aQuery);
                                        sqlTools.ExecuteQuery(aQuery);
                                    }
                                }
                                AddLog("Synchro.Appels.DoIntegreData.AppelsASupprimer : " + cptNbCallDeleted.ToString() + " appels supprimés sur les " + nbCallToDelete.ToString() + " appels transmis (les autres contenant probablement des bons sav, ou déjà supprimés, ou pas encore présents)", 4);
                            }
                            else
                            {
                                AddLog("Synchro.Appels.DoIntegreData.AppelsASupprimer : aucun appel présent en base ; suppression inutile.", 4);
                            }
                        }
                    }
                }

                success = success && IntegreAutoTables(pIntegrationReport, pPrgBarGlobale, pPrgBarEtape, null);
                // Integrated rows without a Deplacement value get -1.
                sqlTools.ExecuteQuery("UPDATE [Appels] SET Deplacement=-1 WHERE Deplacement IS NULL");
                AddLog("APRES: Appels.Count=" + sqlTools.GetSelect("SELECT COUNT(*) FROM [Appels]"), 5);

                // Oblige l'application à reconstruire les listes d'appels à la prochaine ouverture
                try
                {
                    var app = ((AlteBex.App)Xamarin.Forms.Application.Current);
                    app.AddLog("Synchro.Appels.DoIntegreData.RefreshListesAppels : Start", 5);
                    app.RefreshListesAppels();
                    app.AddLog("Synchro.Appels.DoIntegreData.RefreshListesAppels : End", 4);
                }
                catch (System.Exception e)
                {
                    AddLog("Synchro.Appels.DoIntegreData.RefreshListesAppels : Une exception s'est produite lors du rafraichissement de la liste des appels : " + e.Message + e.StackTrace, 1);
                }

                return success;
            }
        }
        #endregion
    }
}
