/*
 * Static helpers that pass straight through to .NET APIs for the machine name, whole-file text
 * reads, writes, appends and deletes, file existence checks, drive enumeration and a single ping.
 * No state is shared, so the members can be called in any order.
 */
using System;
using System.Text;


namespace My
{
    public class Computer
    {
        public static string Name
        {
            get
            {
                return System.Environment.MachineName;
            }
        }

        public class FileSystem
        {
            /// <summary>
            /// The encoding decodes the bytes; the overload without one lets File.ReadAllText
            /// detect a byte order mark and fall back to UTF-8.
            /// </summary>
            public static string ReadAllText(string pNomFichier, Encoding pEncoding)
            {
                return System.IO.File.ReadAllText(pNomFichier, pEncoding);
            }

            public static string ReadAllText(string pNomFichier)
            {
                return System.IO.File.ReadAllText(pNomFichier);
            }

            /// <summary>
            /// pAppend chooses between appending, which creates the file if it is absent, and
            /// overwriting, which replaces any existing content.
            /// </summary>
            public static void WriteAllText(string pNomFichier, string pContent, Encoding pEncoding, bool pAppend = false)
            {
                if (pAppend)
                    System.IO.File.AppendAllText(pNomFichier, pContent, pEncoding);
                else
                    System.IO.File.WriteAllText(pNomFichier, pContent, pEncoding);
            }
            public static void WriteAllText(string pNomFichier, string pContent, bool pAppend = false)
            {
                if (pAppend)
                    System.IO.File.AppendAllText(pNomFichier, pContent);
                else
                    System.IO.File.WriteAllText(pNomFichier, pContent);
            }

            public static void DeleteFile(string pNomFichier)
            {
                System.IO.File.Delete(pNomFichier);
            }

            /// <summary>
            /// File.Exists returns false instead of throwing on a null, empty or inaccessible path,
            /// so false does not prove the file is absent.
            /// </summary>
            public static bool FileExists(string pNomFichier)
            {
                return System.IO.File.Exists(pNomFichier);
            }

            public class Drives
            {
                /// <summary>
                /// Each access queries the system again through DriveInfo.GetDrives, so the result
                /// reflects the drives present at that moment.
                /// </summary>
                public static int Count
                {
                    get
                    {
                        return System.IO.DriveInfo.GetDrives().Length;
                    }
                }
                public static System.IO.DriveInfo[] Item
                {
                    get
                    {
                        return System.IO.DriveInfo.GetDrives();
                    }
                }
            }
        }

        public class Network
        {
            /// <summary>
            /// Sends one echo request and waits up to pTimeOut milliseconds. A timeout or
            /// unreachable host gives false, while an unresolvable host name makes Send throw.
            /// </summary>
            public static bool Ping(string pHostName, int pTimeOut = 1000 /*1 second*/)
            {
                using (var ping = new System.Net.NetworkInformation.Ping())
                    return ping.Send(pHostName, pTimeOut).Status == System.Net.NetworkInformation.IPStatus.Success;
            }
        }
    }
}
