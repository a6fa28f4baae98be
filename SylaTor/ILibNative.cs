/*
 * Declares an application-specific exception type, the ILibNative contract, and a struct for
 * update status. ILibNative groups login checks, log control, SQLite settings and queries, server
 * sync, and software-update operations. SoftwareUpdateInfos is the value that
 * GetSoftwareUpdateInfos returns.
 */
using SQLite;
using System;
using System.Collections.Generic;

namespace SylaTor
{
    // https://docs.microsoft.com/en-us/dotnet/standard/exceptions/creating-custom-exceptions
    public class SylaTorException : Exception
    {
        public SylaTorException() { }
        public SylaTorException(string message)
            : base(message) { }
        /// <summary>
        /// This overload keeps the causing exception as InnerException, so the original stack trace
        /// stays available when a lower-level failure is rethrown.
        /// </summary>
        public SylaTorException(string message, Exception inner)
            : base(message, inner) { }
    }

    public interface ILibNative
    {
        // SECURITE
        bool CheckLogin(string login, string mdp);
        void LoadEnableBackgroundSyncFromPrefs();

        // MISC
        bool ReinitDB(string pLogin = "");
        bool SendDB(string pLogin);
        bool SendLogs(string pLogin);
        void KillMyApp();
        string UrlEncode(string sourceStr);
        bool openUri(string baseUrl, string parametersToFormat);

        // LOG
        void AddLog_nonstatic(string pMessage, int pLevel = 0, string pTag = "M2M");
        string getLogFile();
        void setLogFile(string pLogFile);
        void SetLogLevel_nonstatic(int pLogLevel);

        // SQLITE
        void SaveSetting(string pName, string pValue);
        string GetSetting(string pName, string pDefaultValue = "");
        /// <summary>
        /// With both overloads declared, a one-argument call such as GetSetting("x") binds here. C#
        /// prefers the candidate that needs no default-value substitution, so the two-parameter
        /// form is used only when a default is passed explicitly.
        /// </summary>
        string GetSetting(string pName); // PublicOverrideOptionalParameters need .net 4.0 !!
        string GetSelect(string pReqSql);
        int ExecuteQuery(string pReqSql);
        bool TableExists(string pTableName);
        bool FieldExists(string pTableName, string pFieldName);
        List<Dictionary<string, object>> QueryToListOfDictionary(string pReqSql);
        bool CheckDB(string pFileName);

        // COMMUNICATION
        void ScanDownloadAndRunDataUpdate_nonstatic();
        void DirectDownloadAppels();
        void DirectDownloadCheckListParams();
        string getLastLoginMessage();
        string getLastErrorMessage();
        void resetLastErrorMessage();
        void SendDatas_nonstatic(object pPrgBar = null, bool pReSend = false);
        SoftwareUpdateInfos GetSoftwareUpdateInfos();
        void InstallFtpVersion();
        long GetNewIdBonSAV();
        bool IsOnline();
        bool isFirstConnection(string pLogin);
        void SetServer(string pServer);
        void SetSQLiteConnexion(SQLiteConnection pCnx = null);

        // Misc
        void RenseignePointageDepuisInters();
        bool articleExiste(string refArticle);

        string CheckPointage();

        string GetAppVersion();
    }

    /// <summary>
    /// As a struct, the value is copied on return and assignment, so changing a copy leaves the
    /// original unchanged. Fields left unset default to null strings and false flags.
    /// </summary>
    public struct SoftwareUpdateInfos
    {
        public string InstalledVersion;
        public string LastVersion;
        public string MinimalVersion;
        public string UpdateMessage;
        public bool UpdateAvailable;
        public bool UpdateRequired;
    }
}
