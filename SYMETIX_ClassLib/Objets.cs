using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace SYMETIX_ClassLib
{
    /// <summary>
    /// Fonctions communes : empreintes, chiffrement de chaînes, paramètres locaux, fichiers, dates et nettoyage SQL.
    /// </summary>
    public static partial class Objets
    {
        private static readonly object lockSettings = new object();
        private static readonly object lockTimeStamp = new object();
        private static long LastTimeStampMs = 0;

        /// <summary>
        /// Empreinte SHA1 en hexadécimal (40 caractères), en minuscules sauf si pUpperCase.
        /// </summary>
        public static string SHA1(string pText, bool pUpperCase)
        {
            string s = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(pText)));
            return pUpperCase ? s : s.ToLowerInvariant();
        }

        /// <summary>
        /// Empreinte MD5 : en hexadécimal (32 caractères) si pHex, sinon en Base64 (24 caractères, utilisable comme clé TripleDES).
        /// </summary>
        public static string MD5(string pText, bool pHex)
        {
            byte[] hash = System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(pText));
            return pHex ? Convert.ToHexString(hash).ToLowerInvariant() : Convert.ToBase64String(hash);
        }

        private static Aes CryptoFor(string pKey)
        {
            Aes aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(pKey));
            aes.IV = new byte[16];
            return aes;
        }

        /// <summary>
        /// Chiffre une chaîne (AES sur l'empreinte SHA256 de la clé) ; le résultat est en Base64.
        /// </summary>
        public static string StrCrypt(string pText, string pKey)
        {
            using (Aes aes = CryptoFor(pKey))
            {
                return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(pText ?? ""), aes.IV));
            }
        }

        /// <summary>
        /// Déchiffre une chaîne de StrCrypt ; en cas d'échec renvoie "" ou lève l'exception si pThrowError.
        /// </summary>
        public static string StrDecrypt(string pText, string pKey, bool pThrowError)
        {
            try
            {
                using (Aes aes = CryptoFor(pKey))
                {
                    return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(pText), aes.IV));
                }
            }
            catch (Exception)
            {
                if (pThrowError)
                    throw;
                return "";
            }
        }

        /// <summary>
        /// Fichier des paramètres locaux : à côté de la base mais hors d'elle, il survit à sa suppression.
        /// </summary>
        private static string SettingsFile(string pAppName)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), ".settings");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, pAppName + ".xml");
        }

        public static string LocalGetSetting(string pAppName, string pSection, string pKey, string pDefault = "")
        {
            lock (lockSettings)
            {
                string f = SettingsFile(pAppName);
                if (!File.Exists(f))
                    return pDefault;
                XElement e = XDocument.Load(f).Root.Elements("s").FirstOrDefault(x => (string)x.Attribute("section") == pSection && (string)x.Attribute("key") == pKey);
                return e == null ? pDefault : (string)e.Attribute("value");
            }
        }

        public static void LocalSaveSetting(string pAppName, string pSection, string pKey, string pValue)
        {
            lock (lockSettings)
            {
                string f = SettingsFile(pAppName);
                XDocument doc = File.Exists(f) ? XDocument.Load(f) : new XDocument(new XElement("settings"));
                XElement e = doc.Root.Elements("s").FirstOrDefault(x => (string)x.Attribute("section") == pSection && (string)x.Attribute("key") == pKey);
                if (e == null)
                    doc.Root.Add(e = new XElement("s", new XAttribute("section", pSection), new XAttribute("key", pKey)));
                e.SetAttributeValue("value", pValue ?? "");
                doc.Save(f);
            }
        }

        /// <summary>
        /// Vrai si pOtherVersion (a.b.c...) est supérieure à pInstalledVersion ; une version vide ou illisible ne l'est pas.
        /// </summary>
        public static bool IsUpperVersion(string pInstalledVersion, string pOtherVersion)
        {
            Version installed, other;
            if (!Version.TryParse((pOtherVersion ?? "").Trim(), out other))
                return false;
            if (!Version.TryParse((pInstalledVersion ?? "").Trim(), out installed))
                return true;
            return other > installed;
        }

        public static string GetStr(object pValue)
        {
            return pValue == null || pValue == DBNull.Value ? "" : pValue.ToString();
        }

        /// <summary>
        /// Chaîne utilisable entre quotes dans une requête SQL.
        /// </summary>
        public static string StrClean(string pText)
        {
            return (pText ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Nombre écrit pour SQL (point décimal, booléen en 0/1) ; une valeur vide donne NULL si pNullIfEmpty, sinon 0 si pZeroIfEmpty.
        /// </summary>
        public static string ValClean(object pValue, bool pZeroIfEmpty = true, bool pNullIfEmpty = false)
        {
            string s = GetStr(pValue).Trim();
            if (s == "")
                return pNullIfEmpty ? "NULL" : (pZeroIfEmpty ? "0" : "");
            bool b;
            if (bool.TryParse(s, out b))
                return b ? "1" : "0";
            return xVal(s).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Valeur numérique d'un texte, avec point ou virgule décimale ; vide donne 0, un texte non numérique lève FormatException.
        /// </summary>
        public static double xVal(string pText)
        {
            string s = (pText ?? "").Trim().Replace(" ", "").Replace(',', '.');
            return s == "" ? 0 : double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public static string FileRead(string pFileName)
        {
            return File.ReadAllText(pFileName);
        }

        public static void FileWrite(string pFileName, string pContent)
        {
            File.WriteAllText(pFileName, pContent);
        }

        /// <summary>
        /// Taille du fichier ; s'il manque, 0 si pNoError, sinon l'exception.
        /// </summary>
        public static long FileSize(string pFileName, bool pNoError)
        {
            if (pNoError && !File.Exists(pFileName))
                return 0;
            return new FileInfo(pFileName).Length;
        }

        public static string AppPath
        {
            get { return AppContext.BaseDirectory; }
        }

        public static string GetSystemInfos()
        {
            return System.Runtime.InteropServices.RuntimeInformation.OSDescription + " ; " + Environment.MachineName + " ; CPU=" + Environment.ProcessorCount.ToString() + " ; RAM=" + (GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1048576).ToString() + " Mo";
        }

        public static void MaximizeRam()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Horodatage en millisecondes, unique à chaque appel.
        /// </summary>
        public static string TimeStampMs()
        {
            lock (lockTimeStamp)
            {
                LastTimeStampMs = Math.Max(LastTimeStampMs + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                return LastTimeStampMs.ToString();
            }
        }

        public static string Left(string pText, int pLength)
        {
            if (pText == null || pLength <= 0)
                return "";
            return pText.Length <= pLength ? pText : pText.Substring(0, pLength);
        }

        /// <summary>
        /// Message, type et pile de l'exception puis de ses exceptions internes, sur pDepth niveaux.
        /// </summary>
        public static string StrDumpException(Exception pEx, int pDepth)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; pEx != null && i < pDepth; i++, pEx = pEx.InnerException)
                sb.Append(pEx.GetType().FullName + " : " + pEx.Message + "\r\n" + pEx.StackTrace + "\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// Date au format français jj/mm/aaaa, suivie de l'heure sauf si pDateOnly.
        /// </summary>
        public static string Date2StrFr(DateTime pDate, bool pDateOnly)
        {
            return pDate.ToString(pDateOnly ? "dd/MM/yyyy" : "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Date au format SQLite aaaa-mm-jj, avec l'heure si pWithTime, entre quotes si pQuoted.
        /// </summary>
        public static string Date2SQL(DateTime pDate, bool pWithTime, bool pQuoted)
        {
            string s = pDate.ToString(pWithTime ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd", CultureInfo.InvariantCulture);
            return pQuoted ? "'" + s + "'" : s;
        }
    }
}
