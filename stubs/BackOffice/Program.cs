// Stand-in for the back office (outside code, not rebuilt; not the real one): a small command line that writes and reads
// the files of the FTP server's folder as LanveTra's sync protocol expects them, with the project's own Objets and SYMETIX_GZip.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using static SYMETIX_ClassLib.Objets;

static class Program
{
    const string KC = "<ENCRYPTION_KEY>"; // LanveTra.Kcom, as written there
    static readonly string[] Getters = { "RESTORE", "APPELS", "ARTICLES", "CONGES", "DEMANDESREAPPRO", "CHECKLISTPARAMS" };
    // A RESTORE carries every table of the device's data, empty ones too (clsGetterRestore integrates each of them),
    // each with at least the key column that clsGetterRestore integrates it by.
    static readonly Dictionary<string, string> RestoreKeys = new Dictionary<string, string> { ["Appels"] = "CallID", ["BonsSAV"] = "Id" };
    static readonly string[] RestoreTables = { "Appels", "BonsSAV", "BonSAVArticles", "BonSAVMachine", "BonSAVTravaux", "BonSAVTypeVisite", "SYMETIX_M2M_CHKLSTVAL",
        "SYMETIX_M2M_DMDREAPENT", "SYMETIX_M2M_DMDREAPLIG", "SYMETIX_M2M_CONGES", "SYMETIX_M2M_KILOMETRAGE", "SYMETIX_M2M_POINTAGE" };
    // flux sent by the device -> ACK folder, table, key column (GetACK_simple / GetACK_multi)
    static readonly Dictionary<string, string[]> Flux = new Dictionary<string, string[]>
    {
        ["BONSSAV"] = new[] { "APPELS", "BonsSAV", "Id" },
        ["KILOMETRAGE"] = new[] { "KILOMETRAGE", "SYMETIX_M2M_KILOMETRAGE", "date" },
        ["POINTAGE"] = new[] { "POINTAGE", "SYMETIX_M2M_POINTAGE", "date" },
        ["LOGSINTEGRATIONS"] = new[] { "LOGSINTEGR", "LogsIntegrations", "id" },
        ["LOGETATAPPEL"] = new[] { "LOGETATAPPEL", "SYMETIX_M2M_LOG_ETAT_APPEL", "idLog" },
        ["CONGES"] = new[] { "CONGES", "SYMETIX_M2M_CONGES", "idDemande" },
        ["DEMANDESREAPPRO"] = new[] { "DEMANDEREAPPRO", "SYMETIX_M2M_DMDREAPENT", "idDemande" },
    };
    static string Root, Login;

    static string Hash(string s) => SHA1(s, false);
    static string Get => Path.Combine(Root, Hash("SERVER-" + Login));
    static string Send => Path.Combine(Root, Hash(Login + "-SERVER"));
    static string State => Path.Combine(Root.TrimEnd('/') + ".backoffice", Login); // outside the served folder
    static string Inbox => Path.Combine(State, "inbox");

    static int Main(string[] args)
    {
        try
        {
            return Run(args.ToList());
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("ERREUR : " + ex.Message);
            return 2;
        }
    }

    static int Run(List<string> a)
    {
        Root = Option(a, "--root") ?? Path.Combine(Environment.GetEnvironmentVariable("FTP_ROOT") ?? "/tmp/bonssav-ftp", "ftp.example");
        string apk = Option(a, "--apk");
        bool hk = a.Remove("--hk");
        string cmd = a.Count > 0 ? a[0] : "";
        if (cmd != "versions" && a.Count > 1)
            Login = a[1].Trim().ToLower();
        switch (cmd + "/" + a.Count)
        {
            case "params/7":
                Write(Root, Hash("pour:" + Login + ":params"), Hash(a[2]) + "|" + string.Join("|", a.Skip(3).Select(x => StrCrypt(x, KC + Login))));
                break;
            case "publish/4":
                Publish(a[2].ToUpper(), a[3], hk);
                break;
            case "hkack/2": Write(Get, Hash("pour:" + Login + ":HKACK"), ""); break;
            case "sndlogs/2": Write(Get, Hash("pour:" + Login + ":SNDLOGS"), ""); break;
            case "snddb/2": Write(Get, Hash("pour:" + Login + ":SNDDB"), ""); break;
            case "nack/2": Write(Get, Hash("NACK"), ""); break;
            case "versions/4":
                Write(Path.Combine(Root, "updates"), "versions.dat", a[1] + "\n" + a[2] + "\n" + a[3] + "\n");
                if (apk != null)
                    Write(Path.Combine(Root, "updates"), "fr.zalteren.minevel.bonssav.apk", File.ReadAllBytes(apk));
                break;
            case "read/2":
                Receive();
                break;
            case "ack/2":
            case "ack/3":
                Receive();
                Ack(a.Count > 2 ? a[2] : "Ok");
                break;
            default:
                Console.Error.WriteLine("BackOffice (stand-in) [--root DIR] commande :\n  params LOGIN PASSWORD NAME EMPID IDSOCIETE LASTIDBONSAV\n"
                    + "  publish LOGIN TYPE FILE.xml [--hk]   (TYPE: RESTORE APPELS ARTICLES CONGES DEMANDESREAPPRO CHECKLISTPARAMS)\n"
                    + "  hkack|sndlogs|snddb|nack LOGIN\n  versions MIN LAST MESSAGE [--apk FILE]\n  read LOGIN\n  ack LOGIN [STATUS]");
                return 1;
        }
        return 0;
    }

    static string Option(List<string> a, string name)
    {
        int i = a.IndexOf(name);
        if (i < 0 || i + 1 >= a.Count)
            return null;
        string v = a[i + 1];
        a.RemoveRange(i, 2);
        return v;
    }

    // Written under a temporary name then renamed, as the device's FTP client does.
    static void Write(string dir, string name, object content)
    {
        Directory.CreateDirectory(dir);
        string f = Path.Combine(dir, name), tmp = f + ".sndtmp";
        if (content is byte[] b) File.WriteAllBytes(tmp, b); else File.WriteAllText(tmp, (string)content);
        File.Move(tmp, f, true);
        Console.WriteLine("écrit " + f);
    }

    static void Pack(string text, string dir, string name, string password)
    {
        Directory.CreateDirectory(dir);
        string f = Path.Combine(dir, name);
        SYMETIX_GZip.StrToGzFile(text, f + ".sndtmp", password);
        File.Move(f + ".sndtmp", f, true);
        Console.WriteLine("écrit " + f);
    }

    static void Publish(string type, string xmlFile, bool withHk)
    {
        var ds = new DataSet();
        ds.ReadXml(xmlFile);
        if (ds.Tables.Contains("INFOS"))
            ds.Tables.Remove("INFOS");
        ds.Tables.Add("INFOS").Columns.Add("DateSync", typeof(DateTime));
        ds.Tables["INFOS"].Rows.Add(DateTime.Now);
        foreach (string t in type == "RESTORE" ? RestoreTables : new string[0])
            if (!ds.Tables.Contains(t))
            {
                DataTable added = ds.Tables.Add(t);
                if (RestoreKeys.TryGetValue(t, out string key))
                    added.Columns.Add(key);
            }
        var sw = new StringWriter();
        ds.WriteXml(sw, XmlWriteMode.WriteSchema);
        Print(ds);
        if (type == "CHECKLISTPARAMS")
            Pack(sw.ToString(), Path.Combine(Root, Hash("SERVER-tous")), Hash("pour:tous:" + type) + ".x", KC + "tous");
        else
            Pack(sw.ToString(), Get, Hash("pour:" + Login + ":" + type), KC + Login + (withHk ? Hk() : ""));
    }

    // The device's hardware key: from its HK file (still in SEND, or kept by an earlier read).
    static string Hk()
    {
        string f = Path.Combine(Send, Hash("de:" + Login + ":HK")), kept = Path.Combine(State, "hk");
        if (File.Exists(f))
            KeepHk(File.ReadAllText(f));
        if (!File.Exists(kept))
            throw new Exception("HK inconnu : le terminal de " + Login + " n'a pas encore envoyé son fichier HK");
        return File.ReadAllText(kept);
    }

    static string KeepHk(string content)
    {
        string[] p = content.Split(':');
        string hk = StrDecrypt(p[0], KC + Login, false);
        Directory.CreateDirectory(State);
        File.WriteAllText(Path.Combine(State, "hk"), hk);
        return "HK=" + hk + " version=" + (p.Length > 1 ? p[1] : "");
    }

    static string[] Passwords()
    {
        string kept = Path.Combine(State, "hk");
        return File.Exists(kept) ? new[] { KC + Login + File.ReadAllText(kept), KC + Login } : new[] { KC + Login };
    }

    // A data set sent by the device (XML without schema, its XSD beside it), with the password that opened it.
    static DataSet Load(string file, out string password)
    {
        foreach (string pw in Passwords())
        {
            try
            {
                var ds = new DataSet();
                if (File.Exists(file + ".XSD"))
                    ds.ReadXmlSchema(new StringReader(SYMETIX_GZip.GzFileToStr(file + ".XSD", pw)));
                ds.ReadXml(new StringReader(SYMETIX_GZip.GzFileToStr(file, pw)));
                password = pw;
                return ds;
            }
            catch (Exception) { }
        }
        throw new Exception("impossible d'ouvrir " + file + " (ni KC+L+HK ni KC+L)");
    }

    static void Print(DataSet ds)
    {
        foreach (DataTable t in ds.Tables)
        {
            Console.WriteLine("  " + t.TableName + " : " + t.Rows.Count + " ligne(s)");
            foreach (DataRow r in t.Rows)
                Console.WriteLine("    " + string.Join(" ; ", t.Columns.Cast<DataColumn>().Select(c => c.ColumnName + "=" + Convert.ToString(r[c], CultureInfo.InvariantCulture))));
        }
    }

    // Takes what the device sent (SEND folder, its notification, /support), prints it; data sets go to the inbox for ack.
    static void Receive()
    {
        Directory.CreateDirectory(Inbox);
        string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmssfff");
        var names = new Dictionary<string, string>();
        foreach (string f in Flux.Keys)
        {
            names[Hash("de:" + Login + ":" + f)] = f;
            names[Hash("de:" + Login + ":" + f + ":XSD")] = f + ".XSD";
        }
        foreach (string t in Getters)
            names[Hash("de:" + Login + ":" + t + ":LASTSYNC")] = t + ":LASTSYNC";
        names[Hash("de:" + Login + ":HK")] = "HK";
        names[Hash("de:" + Login + ":REINIT")] = "REINIT";
        names[Hash("de:" + Login + ":CORRUPTED")] = "CORRUPTED";

        var received = new List<string>();
        foreach (string f in Directory.Exists(Send) ? Directory.GetFiles(Send).Where(x => !x.EndsWith(".sndtmp")).OrderBy(File.GetLastWriteTimeUtc).ToArray() : new string[0])
        {
            string n;
            if (!names.TryGetValue(Path.GetFileName(f), out n))
            {
                Console.WriteLine("fichier inconnu laissé : " + f);
                continue;
            }
            if (Flux.ContainsKey(n.Replace(".XSD", "")))
            {
                File.Move(f, Path.Combine(Inbox, stamp + "." + n), true);
                if (!n.EndsWith(".XSD"))
                    received.Add(Path.Combine(Inbox, stamp + "." + n));
                continue;
            }
            if (n == "HK")
                Console.WriteLine("HK reçu : " + KeepHk(File.ReadAllText(f)));
            else if (n.EndsWith(":LASTSYNC"))
            {
                string text = Passwords().Select(pw => StrDecrypt(File.ReadAllText(f), pw, false)).FirstOrDefault(s => s != "") ?? "";
                Console.WriteLine(n + " reçu : " + text.Split("/*FinDeChaine")[0].Replace("\r\n", " | "));
            }
            else
                Console.WriteLine(n + " reçu (" + (n == "REINIT" ? "le terminal a effacé sa base" : "base du terminal corrompue") + ")");
            File.Delete(f);
        }
        foreach (string f in received)
        {
            string pw;
            DataSet ds = Load(f, out pw);
            Console.WriteLine(Path.GetExtension(f).TrimStart('.') + " reçu" + (pw == KC + Login ? "" : " (clé HK)") + " :");
            Print(ds);
        }

        string notif = Path.Combine(Root, Hash("NOTIFSERVER"), Hash(Login + "-SERVER"));
        if (File.Exists(notif))
        {
            Console.WriteLine("NOTIF reçue");
            File.Delete(notif);
        }
        string support = Path.Combine(Root, "support");
        foreach (string f in Directory.Exists(support) ? Directory.GetFiles(support, "*.gz").Where(x => Path.GetFileName(x).ToLower().StartsWith(Login + "_")).ToArray() : new string[0])
        {
            string dest = Path.Combine(State, "support", Path.GetFileNameWithoutExtension(f));
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.WriteAllBytes(dest, SYMETIX_GZip.GzFileToBytes(f));
            File.Delete(f);
            Console.WriteLine("support : " + Path.GetFileName(f) + " -> " + dest + " (" + new FileInfo(dest).Length + " octets)");
        }
    }

    // ACK files for every row received (GetACK_simple: name and content crypted with the sender's key; GetACK_multi:
    // LOGSINTEGR packed with KC+Login), then the Hash("ACK") trigger. Acked data sets leave the inbox.
    static void Ack(string status)
    {
        var ids = new List<string>();
        int n = 0;
        foreach (string f in Directory.GetFiles(Inbox).Where(x => !x.EndsWith(".XSD")).OrderBy(x => x))
        {
            string[] k = Flux[Path.GetExtension(f).TrimStart('.')];
            string pw;
            DataTable t = Load(f, out pw).Tables[k[1]];
            foreach (DataRow r in t == null ? new DataRow[0] : t.Rows.Cast<DataRow>().ToArray())
            {
                string key = Convert.ToString(r[k[2]], CultureInfo.InvariantCulture);
                if (k[0] == "LOGSINTEGR")
                    ids.Add("'" + key.Replace("'", "''") + "'");
                else
                    Write(Path.Combine(Root, Hash("ACK-" + Login + "-" + k[0])), Convert.ToBase64String(Encoding.UTF8.GetBytes(StrCrypt(key, pw).Replace("/", "_"))), StrCrypt(status, pw));
                n++;
            }
            File.Delete(f);
            File.Delete(f + ".XSD");
        }
        if (ids.Count > 0)
            Pack(status + "\r\n" + string.Join(",", ids), Path.Combine(Root, Hash("ACK-" + Login + "-LOGSINTEGR")), TimeStampMs(), KC + Login);
        Write(Get, Hash("ACK"), "");
        Console.WriteLine(n + " ligne(s) acquittée(s) : " + status);
    }
}
