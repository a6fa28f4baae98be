using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using SYMETIX_ClassLib;

namespace ZenviTo
{
    /// <summary>
    /// Contient diverses fonctions utilitaires de manipulation/conversion de DataSet
    /// </summary>
    public class ZenviTo
    {
        /// <summary>
        /// Variable fournissant la dernière erreur rencontrée dans les fonctions qui ne remontent pas d'exception
        /// </summary>
        public static string LastErrorString;


        /// <summary>
        /// Convertit un DataSet en une suite de requêtes écrite dans la List(Of String).
        /// Attention à ne pas appeler en dehors d'une Task si l'opération peut prendre (ou prend) du temps.
        /// Attention à ne pas appeler dans ce cas directement DataTableToSQL mais la fonction qui sait écrire une par une
        /// les commandes SQL à envoyer dans la base.
        /// </summary>
        /// <param name="pDS">DataSet à traiter</param>
        /// <returns>Liste de chaînes de caractère représentant la requête à passer pour exécuter la requête (mot-clés SQL SQLite spécifiques utilisés)</returns>
        public static List<string> DataSetToDB(DataSet pDS, bool pDeleteBefore=false, string pNameSeparatorStart="[", string pNameSeparatorEnd="]")
        {
            // Each table is converted with its own columns only (no destination table), and
            // DELETE-by-row and INSERT OR IGNORE are never enabled from here, so a key conflict
            // makes the plain INSERT fail.
            List<string> lContent = new List<string>();


            // Parcourt les tables du DataSet pour les convertir en requêtes d'INSERT
            for (int i=0; i<=pDS.Tables.Count-1; i++)
                lContent.AddRange(DataTableToSQL(pDS.Tables[i] , pDeleteBefore: pDeleteBefore, pNameSeparatorStart: pNameSeparatorStart, pNameSeparatorEnd: pNameSeparatorEnd));

            return lContent;
        }


        /// <summary>
        /// Convertit une DataTable en une suite de requêtes écrite dans la List(Of String).
        /// Peut aussi convertir une DataTable sur une table de la base aux champs qui sont spécifiés.
        /// </summary>
        /// <param name="pDTsource">DataTable à traiter</param>
        /// <param name="pDTdest">DataTable représentant la table de destination (uniquement ces champs là seront traité pour fabriquer la requête)</param>
        /// <param name="pDeleteBefore">Supprimer tous les objets dans la table visée avant INSERT</param>
        /// <param name="pDeleteBeforeByRow">Supprimer au préalable chaque enregistrement de même clé</param>
        /// <param name="pKeyFieldForDeleteByRowOrUpdate">Champs s'il y a besoin de le spécifier pour ajout WHERE sur la requête de suppression</param>
        /// <param name="pUseINSERTorIGNOREthenUPDATE">
        /// Ecrire les requêtes d'INSERT en INSERT OR IGNORE!  (mots-clés SQL SQLite utilisés ici, non garantis pour autre SQL)
        /// + ajouter des requêtes de type UPDATE pour mettre à jour les enregistrements ignorés.
        /// </param>
        /// <returns>Liste de requêtes SQL générées</returns>
        public static List<string> DataTableToSQL(
            DataTable pDTsource
            , DataTable pDTdest = null
            , bool pDeleteBefore = false
            , bool pDeleteBeforeByRow = false
            , string pKeyFieldForDeleteByRowOrUpdate = ""
            , string pNameSeparatorStart="[" , string pNameSeparatorEnd="]"
            , bool pUseINSERTorIGNOREthenUPDATE = false)
        {
            // The key list is required because the UPDATE that follows each INSERT OR IGNORE has
            // no other way to find the existing row.
            if (pUseINSERTorIGNOREthenUPDATE && string.IsNullOrEmpty(pKeyFieldForDeleteByRowOrUpdate))
                throw new System.Exception("DataTableToSQL : Impossible d'utiliser l'option pUseINSERTorIGNOREthenUPDATE sans indiquer la clé à utiliser.");

            List<string> lContent = new List<string>();

            string lc_separatorStart = pNameSeparatorStart;
            string lc_separatorEnd = pNameSeparatorEnd;

            string lTableName = null;
            DataRowCollection lRows = null;
            int lRowCount = 0;
            string sInsert = "";
            string sValues = "";
            string sDelete = "";
            string[] lKeysArray = { };
            string[] lKeysEndDelimiterCharacter = { };

            string[] lKeysArrayString = { };
            string sDeleteLine = "";
            String sUpdate = "";
            string[] lKeysArrayStringUpdateOnly = { };

            string[] lKeysArrayUpdateOnly = { };
            string[] lKeysEndDelimiterCharacterUpdateOnly = { };

            StringBuilder sbFieldsValues = null;
            string LastInsert = "";
            // Per-row deletion needs a key to build its WHERE clause, so it is silently turned off
            // when no key is given rather than throwing.
            bool lDeleteBeforeByRow = pDeleteBeforeByRow && !string.IsNullOrEmpty(pKeyFieldForDeleteByRowOrUpdate);
            string lcNomChamp = null;

            List<string> lFieldsToWrite = new List<string>();

            try
            {
                // LastInsert records the current step, and later the last statement built, so that
                // the rethrown exception message shows where the conversion stopped.
                LastInsert = "Avant accès table";

                lTableName = pDTsource.TableName;

                LastInsert ="DELETE";
                if (pDeleteBefore)

                    lContent.Add("DELETE FROM " + lc_separatorStart + lTableName + lc_separatorEnd);


                // On ne recupère pas le nom des champ en cours, on ne garde que ceux qui correspondent à la destination
                LastInsert ="Recup colonnage";

                // When a destination table is given, its columns decide the field list and their
                // types decide how values are quoted, while the values still come from the source
                // rows.
                DataTable lDTSeekingColumns = pDTsource;
                if (pDTdest is object )  lDTSeekingColumns = pDTdest;


                for (int i=0; i<=lDTSeekingColumns.Columns.Count-1; i++)
                {
                    lcNomChamp = lDTSeekingColumns.Columns[i].ColumnName;

                    try
                    {
                        // Only columns present in both tables are written, so a destination column
                        // missing from the source is dropped rather than written as NULL.
                        if (pDTsource.Columns.Contains(lcNomChamp))  lFieldsToWrite.Add(lcNomChamp);
                    }
                    catch (System.Exception)
                    {

                    }
                }


                sbFieldsValues = new StringBuilder();

                if (pUseINSERTorIGNOREthenUPDATE)
                    sbFieldsValues.Append("INSERT OR IGNORE INTO " + lc_separatorStart);
                else
                    sbFieldsValues.Append("INSERT INTO " + lc_separatorStart);

                sbFieldsValues.Append(lTableName);
                sbFieldsValues.Append(lc_separatorEnd + " (");


                for (int i=0; i<=lFieldsToWrite.Count-1; i++)
                {
                    sbFieldsValues.Append(lc_separatorStart);
                    sbFieldsValues.Append(lFieldsToWrite[i]);
                    sbFieldsValues.Append(lc_separatorEnd + ", ");
                }
                sInsert = sbFieldsValues.ToString();
                // Removes the trailing ", " left by the last column, e.g. "([A], [B], " becomes
                // "([A], [B]". If no column matched, this cuts into the table name instead.
                sInsert = Objets.Left(sInsert , sInsert.Length - 2);
                sInsert += ") VALUES (";



                // Si on efface d'abord, on fabrique un tableau de DELETE qui feront l'affaire
                if (lDeleteBeforeByRow | pUseINSERTorIGNOREthenUPDATE)
                {
                    // "WHERE 1=1" lets every key condition be appended uniformly as " AND
                    // [Key]=value".
                    sDelete = "DELETE FROM " + lc_separatorStart + lTableName + lc_separatorEnd + " WHERE 1=1 ";
                    sUpdate = "UPDATE " + lc_separatorStart + lTableName + lc_separatorEnd + " SET ";
                    // The key list is split six times so that each array gets its own slot per
                    // key; the loop below overwrites every slot, so the split contents only fix
                    // the length.
                    lKeysArray = pKeyFieldForDeleteByRowOrUpdate.Split(',');
                    lKeysEndDelimiterCharacter = pKeyFieldForDeleteByRowOrUpdate.Split(',');

                    lKeysArrayUpdateOnly = pKeyFieldForDeleteByRowOrUpdate.Split(',');
                    lKeysEndDelimiterCharacterUpdateOnly = pKeyFieldForDeleteByRowOrUpdate.Split(',');

                    lKeysArrayString = pKeyFieldForDeleteByRowOrUpdate.Split(',');
                    lKeysArrayStringUpdateOnly = pKeyFieldForDeleteByRowOrUpdate.Split(',');

                    for (int i=0; i<=lKeysArray.Length-1; i++)
                    {

                        // Spaces around key names are trimmed, so "Id, Code" gives the keys Id and
                        // Code.
                        lcNomChamp = lKeysArray[i].Trim();
                        lKeysArrayString[i] = lcNomChamp;
                        lKeysArrayStringUpdateOnly[i] = lcNomChamp;

                        // Prefix for one key condition, closed after the value by the matching end
                        // delimiter; for a string key Code the result is " AND [Code]='abc'".
                        lKeysArray[i] = " AND " +lc_separatorStart + lcNomChamp + lc_separatorEnd + "=";
                        lKeysArrayUpdateOnly[i] = " AND " + lc_separatorStart + lcNomChamp + lc_separatorEnd + "=";
                        // The key's type is read from the column-defining table, so each key must
                        // exist there or the indexer fails and the whole call throws.
                        TypeCode lTypeCode = Type.GetTypeCode(lDTSeekingColumns.Columns[lcNomChamp].DataType);

                        switch (lTypeCode)
                        {
                            case TypeCode.String:
                            case TypeCode.DateTime:
                            case TypeCode.Char:
                                {
                                    lKeysArray[i] += "'";
                                    lKeysEndDelimiterCharacter[i] = "'";
                                    lKeysArrayUpdateOnly[i] += "'";
                                    lKeysEndDelimiterCharacterUpdateOnly[i] = "'";
                                    break;
                                }

                            default:
                                {
                                    lKeysEndDelimiterCharacter[i] = " /*" + lDTSeekingColumns.Columns[lcNomChamp].DataType.ToString() + "*/ ";
                                    lKeysEndDelimiterCharacterUpdateOnly[i] = " /*" + lDTSeekingColumns.Columns[lcNomChamp].DataType.ToString() + "*/ ";
                                    break;
                                }
                        }
                    }



                }





                // Lecture de lignes
                lRows = pDTsource.Rows;
                lRowCount = lRows.Count;

                // Cleared before the row loop and checked after it, so any error text set during
                // the loop turns into an exception carrying the last statement built.
                LastErrorString = ""; // on le rempli pour pouvoir le lire ensuite, car l'exception peut être dans un Task non attendu

                for (int j=0; j<=lRowCount-1;j++)
                {

                    // Delete bloc
                    if (lDeleteBeforeByRow && !pUseINSERTorIGNOREthenUPDATE && !string.IsNullOrEmpty(pKeyFieldForDeleteByRowOrUpdate))
                    {
                        sDeleteLine = sDelete;

                        // All key conditions are ANDed, so only rows matching every key field are
                        // deleted.
                        for (int i=0, loopTo = lKeysArray.Length; i<=loopTo-1;i++)
                            sDeleteLine = sDeleteLine + lKeysArray[i] + Objets.StrClean(lRows[j][lKeysArrayString[i]].ToString()) + lKeysEndDelimiterCharacter[i];

                        lContent.Add(sDeleteLine);
                    }


                    sbFieldsValues = new StringBuilder();

                    for (int i=0; i<=lFieldsToWrite.Count-1;i++)
                    {
                        lcNomChamp = lFieldsToWrite[i];

                        TypeCode lTypeCode = Type.GetTypeCode(lDTSeekingColumns.Columns[lcNomChamp].DataType);
                        switch (lTypeCode)
                        {

                            case TypeCode.DateTime:
                                {
                                    try
                                    {
                                        // Dates go out as ISO text with milliseconds, whatever the
                                        // culture; DBNull becomes SQL NULL.
                                        string lc_date = lRows[j][lcNomChamp] is DateTime lDate ? lDate.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) : "";

                                        if (!string.IsNullOrEmpty(lc_date))
                                        {
                                            sbFieldsValues.Append("'");
                                            sbFieldsValues.Append(lc_date);
                                            sbFieldsValues.Append("',");
                                        }
                                        else
                                            sbFieldsValues.Append("NULL,");
                                    }
                                    catch (System.Exception)
                                    {
                                        sbFieldsValues.Append("NULL,");
                                    }

                                    break;
                                }

                            case TypeCode.Char:
                            case TypeCode.String:
                                {
                                    try
                                    {
                                        sbFieldsValues.Append("'");
                                        // A DBNull string value gives an empty string '' rather
                                        // than NULL.
                                        sbFieldsValues.Append(Objets.StrClean(lRows[j][lcNomChamp].ToString()));
                                        sbFieldsValues.Append("',");
                                    }
                                    catch (System.Exception)
                                    {
                                        // If reading or cleaning the value fails, this appends
                                        // only "'," after the opening quote, which closes the
                                        // literal as an empty string.
                                        sbFieldsValues.Append("',");
                                    }

                                    break;
                                }

                            default:
                                {
                                    try
                                    {
                                        // Non-text values are written without quotes after going
                                        // through ValClean.
                                        sbFieldsValues.Append(Objets.ValClean(lRows[j][lcNomChamp].ToString(), false, true));
                                        sbFieldsValues.Append(",");
                                    }
                                    catch (System.Exception)
                                    {
                                        // On failure only the comma is written, leaving an empty
                                        // slot in the VALUES list.
                                        sbFieldsValues.Append(",");
                                    }

                                    break;
                                }
                        }
                    }

                    sValues = sbFieldsValues.ToString();
                    // Removes the trailing comma left by the last value.
                    sValues = Objets.Left(sValues , sValues.Length - 1);
                    sValues += ") ;";



                    LastInsert = sInsert + sValues;
                    // Each row gives one statement, so the list order is: optional table DELETE,
                    // then for each row its optional DELETE, its INSERT, and its optional UPDATE.
                    lContent.Add(LastInsert);

                    // Requête UPDATE pour mettre à jour les enregistrements ignorés par l'INSERT OR IGNORE
                    if (pUseINSERTorIGNOREthenUPDATE)
                    {
                        sbFieldsValues = new StringBuilder();
                        // SETs every written column, key columns included, to the row's values, so
                        // a row that already exists ends up matching the source row.
                        for (int i=0; i<=lFieldsToWrite.Count-1;i++)
                        {
                            lcNomChamp = lFieldsToWrite[i];
                            sbFieldsValues.Append(lc_separatorStart);
                            sbFieldsValues.Append(lFieldsToWrite[i]);
                            sbFieldsValues.Append(lc_separatorEnd + " = ");

                            TypeCode lTypeCode = Type.GetTypeCode(lDTSeekingColumns.Columns[lcNomChamp].DataType);

                            switch (lTypeCode)
                            {
                                case TypeCode.DateTime:
                                    {
                                        try
                                        {
                                            string lc_date = Objets.StrClean(lRows[j][lcNomChamp].ToString());

                                            if (!string.IsNullOrEmpty(lc_date))
                                            {
                                                sbFieldsValues.Append("'");
                                                sbFieldsValues.Append(lc_date);
                                                sbFieldsValues.Append("',");
                                            }
                                            else
                                                sbFieldsValues.Append("NULL,");
                                        }
                                        catch (System.Exception)
                                        {
                                            sbFieldsValues.Append("NULL,");
                                        }

                                        break;
                                    }

                                case TypeCode.Char:
                                case TypeCode.String:
                                    {
                                        try
                                        {
                                            sbFieldsValues.Append("'");
                                            sbFieldsValues.Append(Objets.StrClean(lRows[j][lcNomChamp].ToString()));
                                            sbFieldsValues.Append("',");
                                        }
                                        catch (System.Exception)
                                        {
                                            sbFieldsValues.Append("',");
                                        }

                                        break;
                                    }

                                default:
                                    {
                                        try
                                        {
                                            sbFieldsValues.Append(Objets.ValClean(lRows[j][lcNomChamp].ToString(), false, true));
                                            sbFieldsValues.Append(",");
                                        }
                                        catch (System.Exception)
                                        {
                                            sbFieldsValues.Append(",");
                                        }

                                        break;
                                    }
                            }
                        }
                        sValues = sUpdate + sbFieldsValues.ToString();
                        // Removes the trailing comma left by the last assignment.
                        sValues = sValues.Substring(0, sValues.Length - 1);
                        sValues += " WHERE 1=1 ";

                        // Key values are cleaned and wrapped the same way as in the DELETE
                        // conditions, so both statements target the same row.
                        for (int i=0, loopTo1 = lKeysArrayUpdateOnly.Length; i<=loopTo1-1;i++)
                            sValues = sValues + lKeysArrayUpdateOnly[i] + Objets.StrClean(lRows[j][lKeysArrayStringUpdateOnly[i]].ToString()) + lKeysEndDelimiterCharacterUpdateOnly[i];

                        lContent.Add(sValues);
                    }




                }


                if (!string.IsNullOrEmpty(LastErrorString))   throw new System.Exception(LastErrorString + "\r\nLastInsert : " + LastInsert);


                return lContent;
            }
            catch (Exception ex)
            {
                // Every failure is rewrapped with the last statement or step reached; the original
                // exception is kept as the inner exception.
                throw new System.Exception(ex.Message + "\r\nLastInsert : " + LastInsert , ex);
            }
            
        }



        /// <summary>
        /// Retourne un "résumé" du dataset, utile pour un log 
        /// ex : Table1=5 ; Table2=2
        /// </summary>
        /// <param name="pDS">DataSet à convertir en résumé</param>
        /// <returns>Chaîne résumant le DataSet par un résumé lisible</returns>
        public static string DataSetToString(DataSet pDS)
        {
            string sLog = "";

            for (int i=0; i<pDS.Tables.Count; i++)
            {

                // The separator goes only between entries, so an empty DataSet gives an empty
                // string.
                if (i!=0) sLog += " ; ";

                sLog = sLog + pDS.Tables[i].TableName + "=" + pDS.Tables[i].Rows.Count.ToString();
            }

            return sLog;
        }
    }
}
