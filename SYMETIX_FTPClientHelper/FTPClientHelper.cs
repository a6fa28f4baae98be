/*
 * Wraps a single FluentFTP connection that all transfers share. Paths are resolved against
 * RemoteDir by RemotePath, and every public operation goes through Run, which takes the lock,
 * opens the connection through Connect only if needed, runs the operation and retries on failure.
 * The connection stays open after a call unless AutoDisconnect is set. SetParams and errors drop
 * the client, so the next call builds a new one with the current settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FluentFTP;
using FluentFTP.Exceptions;

namespace SYMETIX_FTPClientHelper
{
    /// <summary>
    /// Client FTP (FluentFTP) : une connexion gardée ouverte entre deux appels jusqu'à Disconnect.
    /// </summary>
    public class FTPClientHelper
    {
        private const string SendTmpExt = ".sndtmp";

        private FtpClient Client;
        // Une seule opération à la fois sur la connexion partagée (le timer de synchro et l'utilisateur s'en servent en même temps).
        private readonly object Verrou = new object();
        /// <summary>
        /// Connection settings are read only when Connect creates a new client; SetParams is the
        /// way to change them.
        /// </summary>
        private string Host, User, Password, LocalDir, RemoteDir;
        private bool SSL, ActiveMode, AutoDisconnect;

        public string LastErrorMessage = "";
        /// <summary>
        /// With this default of false, a call to FTPGet without pAutoDeleteFromFTP deletes the
        /// remote file once it has been downloaded.
        /// </summary>
        public bool AutoDeleteOnGet = false;
        public bool AutoOverwrite = true;
        public int AutoRetry = 1;
        public int AutoRetry_Delay = 0;
        public bool TraceEnabled = false;

        public FTPClientHelper(string pHost, string pUser, string pPassword, bool pSSL, bool pActiveMode, string pLocalDir, string pRemoteDir, bool pTraceEnabled, bool pAutoDisconnect)
        {
            SetParams(pHost, pUser, pPassword, pSSL, pActiveMode, pLocalDir, pRemoteDir, pTraceEnabled, pAutoDisconnect);
        }

        public void SetParams(string pHost, string pUser, string pPassword, bool pSSL, bool pActiveMode, string pLocalDir, string pRemoteDir, bool pTraceEnabled, bool pAutoDisconnect)
        {
            // Dropping the client here makes the next Connect build a new one, because encryption
            // and data mode are set only when a client is created.
            Disconnect();
            Host = pHost; User = pUser; Password = pPassword;
            SSL = pSSL; ActiveMode = pActiveMode; LocalDir = pLocalDir; RemoteDir = pRemoteDir;
            TraceEnabled = pTraceEnabled; AutoDisconnect = pAutoDisconnect;
        }

        public void Disconnect()
        {
            // Run calls Disconnect while it already holds Verrou; C# locks are reentrant, so this
            // does not deadlock.
            lock (Verrou)
            try
            {
                if (Client != null)
                {
                    if (Client.IsConnected) Client.Disconnect();
                    Client.Dispose();
                }
            }
            catch (Exception) { }
            Client = null;
        }

        /// <summary>Télécharge pRemoteFile dans pLocalDir (sous pLocalFileName, "" = même nom).</summary>
        public bool FTPGet(string pRemoteFile, string pLocalDir, string pLocalFileName = "", object pPrgBar = null, bool pDelFilesAtBegin = false, bool? pAutoDeleteFromFTP = null, bool pDeleteBeforeDownload = false, int pTimeout = -1)
        {
            string remote = RemotePath(pRemoteFile);
            string dir = string.IsNullOrEmpty(pLocalDir) ? LocalDir : pLocalDir;
            // Example: with RemoteDir "/data" and pRemoteFile "in/a.txt", remote is
            // "/data/in/a.txt" and local is dir/a.txt.
            string local = Path.Combine(dir, string.IsNullOrEmpty(pLocalFileName) ? Path.GetFileName(remote) : pLocalFileName);
            // Inversé par rapport au nom : true laisse le fichier sur le serveur, false le supprime après téléchargement.
            bool keepOnServer = pAutoDeleteFromFTP ?? AutoDeleteOnGet;

            return Run(pTimeout, c =>
            {
                // This removes every file in the target folder, not just the one being downloaded.
                if (pDelFilesAtBegin)
                    foreach (string f in Directory.GetFiles(dir)) File.Delete(f);
                if (pDeleteBeforeDownload && File.Exists(local))
                    File.Delete(local);
                // When AutoOverwrite is false and the local file exists, Skip is not Failed, so no
                // error is raised and the remote file can still be deleted below.
                if (c.DownloadFile(local, remote, AutoOverwrite ? FtpLocalExists.Overwrite : FtpLocalExists.Skip) == FtpStatus.Failed)
                    throw new Exception("Echec du téléchargement de " + remote);
                if (!keepOnServer)
                    c.DeleteFile(remote);
                return true;
            });
        }

        /// <summary>Envoie pLocalFile dans pRemoteDir sous pRemoteFileName ("" = même nom) ; pUseTempName : envoi sous un nom temporaire puis renommage.</summary>
        public bool FTPSend(string pLocalFile, string pRemoteDir, object pPrgBar, bool pUseTempName, string pRemoteFileName, bool pOverwrite, object pInfos, int pTimeout)
        {
            string remote = RemotePath(pRemoteDir.TrimEnd('/') + "/" + (string.IsNullOrEmpty(pRemoteFileName) ? Path.GetFileName(pLocalFile) : pRemoteFileName));

            return Run(pTimeout, c =>
            {
                // An existing remote file counts as success without any upload.
                if (!pOverwrite && c.FileExists(remote))
                    return true;
                if (!pUseTempName)
                    return c.UploadFile(pLocalFile, remote, FtpRemoteExists.Overwrite, true) != FtpStatus.Failed;
                // The file gets its final name only after the whole upload has finished, through
                // the rename of the ".sndtmp" copy.
                if (c.UploadFile(pLocalFile, remote + SendTmpExt, FtpRemoteExists.Overwrite, true) == FtpStatus.Failed)
                    return false;
                return c.MoveFile(remote + SendTmpExt, remote, FtpRemoteExists.Overwrite);
            });
        }

        public bool FTPDelete(string pRemoteFile, string pRemoteDir = "")
        {
            string remote = RemotePath(string.IsNullOrEmpty(pRemoteDir) ? pRemoteFile : pRemoteDir.TrimEnd('/') + "/" + pRemoteFile);
            return Run(-1, c => { c.DeleteFile(remote); return true; });
        }

        /// <summary>Noms (sans chemin) des éléments de pRemoteDir ; pFilesOnly : fichiers seulement. Lève l'exception en cas d'échec.</summary>
        public List<string> FTPListDirectory(string pRemoteDir, bool pFilesOnly)
        {
            List<string> lst = null;
            // Run returns false instead of throwing, so its error text is turned back into an
            // exception here.
            if (!Run(-1, c =>
            {
                lst = c.GetListing(RemotePath(pRemoteDir)).Where(i => !pFilesOnly || i.Type == FtpObjectType.File).Select(i => i.Name).ToList();
                return true;
            }))
                throw new Exception(LastErrorMessage);
            return lst;
        }

        private string RemotePath(string pPath)
        {
            // Example: RemoteDir "/out/" with "f.txt" gives "/out/f.txt"; a null RemoteDir gives
            // "/f.txt"; a path that starts with "/" is left as it is.
            return pPath.StartsWith("/") ? pPath : (RemoteDir ?? "/").TrimEnd('/') + "/" + pPath;
        }

        private FtpClient Connect(int pTimeout)
        {
            if (Client == null)
            {
                Client = new FtpClient(Host, User, Password);
                Client.Config.EncryptionMode = SSL ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None;
                Client.Config.DataConnectionType = ActiveMode ? FtpDataConnectionType.AutoActive : FtpDataConnectionType.AutoPassive;
            }
            Client.Config.LogToConsole = TraceEnabled;
            // A pTimeout of zero or less (callers pass -1) falls back to 15000 ms for both the
            // control and data reads.
            Client.Config.ReadTimeout = Client.Config.DataConnectionReadTimeout = pTimeout > 0 ? pTimeout : 15000;
            if (!Client.IsConnected)
                Client.Connect();
            return Client;
        }

        // Exécute l'opération avec AutoRetry tentatives (AutoRetry_Delay secondes entre deux) ; une erreur 5xx (fichier absent...) n'est pas retentée.
        private bool Run(int pTimeout, Func<FtpClient, bool> pAction)
        {
            lock (Verrou)
            {
                LastErrorMessage = "";
                // Example: AutoRetry 3 and AutoRetry_Delay 2 give at most three attempts with
                // 2-second pauses between them; with the default of 1 there is a single attempt.
                for (int essai = 1; ; essai++)
                {
                    try
                    {
                        bool ok = pAction(Connect(pTimeout));
                        // A false result from the operation is returned as it is and is not
                        // retried; only exceptions lead to another attempt.
                        if (!ok) LastErrorMessage = "Echec de l'opération FTP sur " + Host;
                        if (AutoDisconnect) Disconnect();
                        return ok;
                    }
                    catch (Exception ex)
                    {
                        FtpCommandException cmd = null;
                        // The exception chain is searched because FluentFTP may wrap the server
                        // reply inside other exceptions.
                        for (Exception e = ex; e != null && cmd == null; e = e.InnerException)
                            cmd = e as FtpCommandException;
                        // The library's "Code: X Message: " prefix is stripped, so the text reads,
                        // for example, "(550) No such file (host)".
                        LastErrorMessage = cmd != null ? "(" + cmd.CompletionCode + ") " + cmd.Message.Replace("Code: " + cmd.CompletionCode + " Message: ", "") + " (" + Host + ")"
                                                       : ex.Message + (ex.InnerException != null ? " : " + ex.InnerException.Message : "");
                        // After any error the client is thrown away, so a retry starts on a fresh
                        // connection.
                        Disconnect();
                        if (essai >= AutoRetry || (cmd != null && cmd.CompletionCode.StartsWith("5")))
                            return false;
                        Thread.Sleep(AutoRetry_Delay * 1000);
                    }
                }
            }
        }
    }
}
