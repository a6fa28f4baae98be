using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using SQLite;

namespace SYMETIX_SQLiteTools
{
    /// <summary>
    /// Outils SQLite sur une connexion sqlite-net ouverte (dates en texte).
    /// </summary>
    public class SYMETIX_SQLiteTools_Android
    {
        private readonly SQLiteConnection cn;

        /// <summary>Dernière requête passée (pour les messages d'erreur).</summary>
        public string LastQuery = "";

        public SYMETIX_SQLiteTools_Android(SQLiteConnection pCn)
        {
            cn = pCn;
        }

        /// <summary>Vérifie l'intégrité de la base ; un fichier absent (premier démarrage) n'est pas une base corrompue.</summary>
        public static bool CheckDB(string pFileName)
        {
            if (!File.Exists(pFileName))
                return true;
            try
            {
                using (var db = new SQLiteConnection(pFileName, SQLiteOpenFlags.ReadOnly))
                    return db.ExecuteScalar<string>("PRAGMA integrity_check") == "ok";
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Première colonne de la première ligne, en texte ; "" si aucune ligne ou NULL.</summary>
        public string GetSelect(string pReqSql)
        {
            DataTable dt = QueryToDataTable(pReqSql);
            if (dt.Rows.Count == 0 || dt.Columns.Count == 0)
                return "";
            return Convert.ToString(dt.Rows[0][0], CultureInfo.InvariantCulture);
        }

        /// <summary>Exécute la requête (paramètres ? : pArgs) et retourne le nombre de lignes touchées.</summary>
        public int ExecuteQuery(string pReqSql, params object[] pArgs)
        {
            LastQuery = pReqSql;
            return cn.Execute(pReqSql, pArgs);
        }

        public bool TableExists(string pTableName)
        {
            return cn.ExecuteScalar<int>("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=? COLLATE NOCASE", pTableName) > 0;
        }

        public bool FieldExists(string pTableName, string pFieldName)
        {
            return cn.GetTableInfo(pTableName).Any(c => string.Equals(c.Name, pFieldName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Résultat de la requête ; chaque colonne est typée selon ses valeurs (long, double, string, byte[]).</summary>
        public DataTable QueryToDataTable(string pReqSql)
        {
            LastQuery = pReqSql;
            var rows = new List<object[]>();
            string[] names;
            var stmt = SQLite3.Prepare2(cn.Handle, pReqSql);
            try
            {
                int n = SQLite3.ColumnCount(stmt);
                names = new string[n];
                for (int i = 0; i < n; i++)
                    names[i] = SQLite3.ColumnName16(stmt, i);

                SQLite3.Result r;
                while ((r = SQLite3.Step(stmt)) == SQLite3.Result.Row)
                {
                    var row = new object[n];
                    for (int i = 0; i < n; i++)
                    {
                        switch (SQLite3.ColumnType(stmt, i))
                        {
                            case SQLite3.ColType.Integer: row[i] = SQLite3.ColumnInt64(stmt, i); break;
                            case SQLite3.ColType.Float: row[i] = SQLite3.ColumnDouble(stmt, i); break;
                            case SQLite3.ColType.Text: row[i] = SQLite3.ColumnString(stmt, i); break;
                            case SQLite3.ColType.Blob: row[i] = SQLite3.ColumnByteArray(stmt, i); break;
                            default: row[i] = DBNull.Value; break;
                        }
                    }
                    rows.Add(row);
                }
                if (r != SQLite3.Result.Done)
                    throw SQLiteException.New(r, SQLite3.GetErrmsg(cn.Handle));
            }
            finally
            {
                SQLite3.Finalize(stmt);
            }

            var dt = new DataTable();
            for (int i = 0; i < names.Length; i++)
            {
                var vals = rows.Select(x => x[i]).Where(v => v != DBNull.Value).ToList();
                Type t = typeof(string);
                if (vals.Count > 0 && vals.All(v => v is long)) t = typeof(long);
                else if (vals.Count > 0 && vals.All(v => v is long || v is double)) t = typeof(double);
                else if (vals.Count > 0 && vals.All(v => v is byte[])) t = typeof(byte[]);
                string name = names[i];
                for (int k = 2; dt.Columns.Contains(name); k++) name = names[i] + k;
                dt.Columns.Add(name, t);
            }
            foreach (var row in rows)
            {
                var dr = dt.NewRow();
                for (int i = 0; i < row.Length; i++)
                    dr[i] = row[i] == DBNull.Value || dt.Columns[i].DataType != typeof(string) ? row[i] : Convert.ToString(row[i], CultureInfo.InvariantCulture);
                dt.Rows.Add(dr);
            }
            return dt;
        }

        public List<Dictionary<string, object>> QueryToListOfDictionary(string pReqSql)
        {
            DataTable dt = QueryToDataTable(pReqSql);
            return dt.Rows.Cast<DataRow>().Select(dr => dt.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => dr[c])).ToList();
        }

        /// <summary>Réécrit les dates du champ en texte ISO "yyyy-MM-dd HH:mm:ss" (valeurs écrites dans la culture courante, en français ou en ISO).</summary>
        public void CleanDate(string pTableName, string pFieldName)
        {
            DataTable dt = QueryToDataTable("SELECT rowid, [" + pFieldName + "] FROM [" + pTableName + "] WHERE [" + pFieldName + "] IS NOT NULL");
            foreach (DataRow dr in dt.Rows)
            {
                string s = Convert.ToString(dr[1], CultureInfo.InvariantCulture);
                DateTime d;
                if (!DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out d)
                    && !DateTime.TryParse(s, CultureInfo.GetCultureInfo("fr-FR"), DateTimeStyles.None, out d))
                    continue;
                string iso = d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                if (iso != s)
                {
                    LastQuery = "UPDATE [" + pTableName + "] SET [" + pFieldName + "]=? WHERE rowid=?";
                    cn.Execute(LastQuery, iso, dr[0]);
                }
            }
        }

        /// <summary>
        /// Écrit les lignes de la DataTable dans la table de même nom (requêtes de ZenviTo.DataTableToSQL), dans une transaction.
        /// pUseKeysForUpdate : la ligne de même clé (pUnivKeysForUpdate) est remplacée (supprimée puis insérée, ou INSERT OR IGNORE puis UPDATE) ;
        /// sinon simple INSERT (pKeyColIsId : la clé est l'Id de la table, écrit tel quel). pOnlyUpdates = false vide la table avant.
        /// Retourne le nombre de lignes touchées.
        /// </summary>
        public int DataTableToDB(DataTable dataTable, bool pKeyColIsId, bool pUseKeysForUpdate, string pUnivKeysForUpdate, object pPrgBar, bool pCleanVarChar, bool pOnlyUpdates, bool pUseINSERTorIGNOREthenUPDATE)
        {
            string key = pUseKeysForUpdate ? pUnivKeysForUpdate : "";
            List<string> reqs = ZenviTo.ZenviTo.DataTableToSQL(dataTable
                                                            , pDeleteBefore: !pOnlyUpdates
                                                            , pDeleteBeforeByRow: pUseKeysForUpdate
                                                            , pKeyFieldForDeleteByRowOrUpdate: key
                                                            , pUseINSERTorIGNOREthenUPDATE: pUseINSERTorIGNOREthenUPDATE);
            int n = 0;
            cn.RunInTransaction(() =>
            {
                for (int i = 0; i < reqs.Count; i++)
                {
                    // INSERT OR IGNORE suivi de son UPDATE : l'UPDATE d'abord, l'INSERT seulement si aucune ligne n'a la clé (tables sans clé unique, ex. SYMETIX_M2M_CONGES).
                    if (pUseINSERTorIGNOREthenUPDATE && reqs[i].StartsWith("INSERT") && i + 1 < reqs.Count && reqs[i + 1].StartsWith("UPDATE"))
                    {
                        int u = ExecuteQuery(reqs[++i]);
                        n += u > 0 ? u : ExecuteQuery(reqs[i - 1]);
                    }
                    else
                        n += ExecuteQuery(reqs[i]);
                }
            });
            return n;
        }
    }
}
