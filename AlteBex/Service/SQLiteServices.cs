/*
 * Gives the app its local SQLite access for calls (Appels), service vouchers (BonsSAV) and their
 * child rows (articles, machine, works, visit types, maintenance checklist), plus lookup tables
 * such as statuses, machines and articles. The constructor takes the running App and its
 * connection, and most reads run SQL text through cnx.Query<T> and copy the mapped rows into an
 * ObservableCollection. A few helpers instead forward raw SQL to app.ilb, which also supplies new
 * voucher ids. Each filtered call list builds its WHERE clause with getFiltreSQL and has a getNb…
 * counterpart that applies the same status rule without the user filters. The save methods for
 * child tables delete the voucher's existing rows and then insert the collection they are given,
 * so callers must pass the complete set each time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using AlteBex.Model;
using AlteBex.ViewModel;
using SYMETIX_ClassLib;
using Xamarin.Forms;

namespace AlteBex.Service
{
    public class SQLiteServices
    {
        /// <summary>
        /// The running application, taken from Application.Current in the constructor; it supplies
        /// cnx, the app.ilb object behind the raw-SQL helpers, and the new voucher ids used by
        /// addNewBonsSAV.
        /// </summary>
        public App app;
        /// <summary>
        /// Connection returned by app.connexion() at construction; every method that calls Query,
        /// Insert, Update, Execute or Delete directly goes through it.
        /// </summary>
        public SQLite.SQLiteConnection cnx;
        /// <summary>
        /// Stays null until saveBonSAVArticles sets it from app.connexionServices; that method
        /// alone uses it, for its getSelect and Execute calls.
        /// </summary>
        public SQLiteServices cn;
        public SQLiteServices()
        {
            // The cast throws if Application.Current is some other Application type, so an
            // instance can only be built once the App is running.
            app = (App)Application.Current;
            cnx = app.connexion();
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a '…' SQL literal, e.g. O'Neil
        /// becomes O''Neil, and turns null into an empty string; it does not touch the LIKE
        /// wildcards % and _.
        /// </summary>
        private static string SqlText(string pValeur)
        {
            return pValeur == null ? "" : pValeur.Replace("'", "''");
        }

        /// <summary>
        /// These six members pass their arguments straight to app.ilb and return its result
        /// unchanged; getSelect yields one value as text, and the count methods below parse that
        /// text with int.Parse.
        /// </summary>
        public string getSelect(string pReqSql) { return app.ilb.GetSelect(pReqSql); }
        public int Execute(string pReqSql) { return app.ilb.ExecuteQuery(pReqSql); }
        public bool TableExists(string pTableName) { return app.ilb.TableExists(pTableName); }
        public bool FieldExists(string pTableName, string pFieldName) { return app.ilb.FieldExists(pTableName, pFieldName); }
        public bool CheckDB(string pFileName) { return app.ilb.CheckDB(pFileName); }
        public List<Dictionary<string, object>> QueryToListOfDictionary(string pReqSql) { return app.ilb.QueryToListOfDictionary(pReqSql); }
        /// <summary>
        /// Reads every row of Societe without an ORDER BY and copies the rows into a new
        /// collection, so each call returns a fresh collection in whatever order SQLite produces.
        /// </summary>
        public ObservableCollection<Societe> getSocietes()
        {
            ObservableCollection<Societe> cSocietes = new ObservableCollection<Societe>();

            List<Societe> societes = cnx.Query<Societe>("SELECT * FROM [Societe] ;");

            foreach (Societe oSOC in societes)
            {
                cSocietes.Add(oSOC);
            }
            return cSocietes;
        }
        /// <summary>
        /// Same full-table copy as getSocietes, applied to Travaux.
        /// </summary>
        public ObservableCollection<Travaux> getTravaux()
        {
            ObservableCollection<Travaux> cTravaux = new ObservableCollection<Travaux>();
            List<Travaux> travaux = cnx.Query<Travaux>("SELECT * FROM [Travaux] ;");

            foreach (Travaux oT in travaux)
            {
                cTravaux.Add(oT);
            }

            return cTravaux;
        }
        /// <summary>
        /// Returns all article lines of one voucher; the id is written as a quoted literal, e.g. 42
        /// becomes '42'.
        /// </summary>
        public ObservableCollection<Model.BonSAVArticles> getBonSAVArticles(long pIdBonSAV)
        {
            ObservableCollection<Model.BonSAVArticles> cArticles = new ObservableCollection<Model.BonSAVArticles>();
            List<Model.BonSAVArticles> articles = cnx.Query<Model.BonSAVArticles>("SELECT * FROM [BonSAVArticles] WHERE IdBonSAV='" + pIdBonSAV.ToString() + "' ;");

            foreach (Model.BonSAVArticles o in articles)
            {
                cArticles.Add(o);
            }

            return cArticles;
        }
        /// <summary>
        /// All calls, newest first by descending CallID.
        /// </summary>
        public ObservableCollection<Model.Appels> getAppels()
        {
            ObservableCollection<Model.Appels> cAppels = new ObservableCollection<Model.Appels>();
            List<Model.Appels> appels = cnx.Query<Model.Appels>("SELECT * FROM [Appels] ORDER BY CallID DESC;");

            foreach (Model.Appels oA in appels)
            {
                cAppels.Add(oA);
            }
            return cAppels;
        }

        /// <summary>
        /// Récupère les appels d'interventions en fonction du status passé en paramètre
        /// Status : "Brouillon","Erreur","En cours","Archive"
        /// </summary>
        /// <param name="status">Status de synchronisation des révisions/interventions</param>
        /// <returns>Les appels d'interventions liées à un bon de révision du status demandé</returns>
        public ObservableCollection<Model.Appels> getAppelsParStatus(string status)
        {
            ObservableCollection<Model.Appels> cAppels = new ObservableCollection<Model.Appels>();
            // Only the four strings handled below produce rows; any other value, null included,
            // matches no case, and the empty collection is returned.
            switch (status)
            {
                case "Brouillon":
                    // First part: calls with at least one voucher whose status is 'Brouillon'; the
                    // WHERE test on a BonsSAV column drops the rows the LEFT JOIN adds for calls
                    // with no voucher. Second part: calls that have no voucher at all. UNION
                    // removes calls found by both parts, and the ORDER BY sorts the combined
                    // result.
                    List<Model.Appels> appelsBrouillon = cnx.Query<Model.Appels>("SELECT DISTINCT [Appels].* FROM [Appels] "
                    + "LEFT JOIN [BonsSAV] ON [BonsSAV].CallID = [Appels].CallID "                    
                    + " WHERE [BonsSAV].StatutSynchro='" + status + "' "
                    + "UNION "
                    + "SELECT DISTINCT * "
                    + " FROM [Appels] WHERE CallID NOT IN (SELECT DISTINCT CallID FROM [BonsSAV]) "
                    + "ORDER BY CallID DESC;  "
);

                    foreach (Model.Appels oA in appelsBrouillon)
                    {
                        cAppels.Add(oA);
                    }
                    break;
                case "Erreur":

                    // LIKE '%ERREUR%' matches the text anywhere in the status, and SQLite's LIKE
                    // ignores ASCII case by default, so 'Erreur réseau' matches. getAppelsEnErreur
                    // and getNbAppelsEnErreur instead match only statuses beginning with ERR.
                    List<Model.Appels> appelsErreur = cnx.Query<Model.Appels>("SELECT DISTINCT [Appels].* FROM [Appels] "
                     + "LEFT JOIN [BonsSAV] ON [BonsSAV].CallID = [Appels].CallID "
                     + " WHERE [BonsSAV].StatutSynchro LIKE '%ERREUR%' "
                     + "ORDER BY CallID DESC; "
);

                    foreach (Model.Appels oA in appelsErreur)
                    {
                        cAppels.Add(oA);
                    }
                    break;
                case "En cours":

                    // A call with several vouchers in these two statuses still appears once,
                    // because of DISTINCT.
                    List<Model.Appels> appelsEnCours = cnx.Query<Model.Appels>("SELECT DISTINCT [Appels].* FROM [Appels] "
                      + "LEFT JOIN [BonsSAV] ON [BonsSAV].CallID = [Appels].CallID "
                     + " WHERE [BonsSAV].StatutSynchro='Nouveau' OR [BonsSAV].StatutSynchro='Envoyé' "
                     + "ORDER BY CallID DESC; "
);

                    foreach (Model.Appels oA in appelsEnCours)
                    {
                        cAppels.Add(oA);
                    }
                    break;
                // The first SELECT needs at least one voucher with status 'Ok', so a call with no
                // voucher, or with only null statuses, never reaches the archive list.
                case "Archive":

                    // EXCEPT drops any call that still has a voucher whose status is set and is
                    // not 'Ok'. A call is archived only when all of its non-null voucher statuses
                    // are 'Ok'.
                    List<Model.Appels> appelsArchive = cnx.Query<Model.Appels>("SELECT DISTINCT [Appels].* FROM [Appels] "
                    + "LEFT JOIN [BonsSAV] ON [BonsSAV].CallID = [Appels].CallID "
                    + "WHERE [BonsSAV].StatutSynchro = 'Ok' "
                    + "EXCEPT SELECT [Appels].* "
                    + " FROM [Appels] LEFT JOIN [BonsSAV] ON [BonsSAV].CallID = [Appels].CallID "
                    + " WHERE[BonsSAV].StatutSynchro IS NOT NULL AND [BonsSAV].StatutSynchro IS NOT 'Ok'; "
                    );
                    foreach (Model.Appels oA in appelsArchive)
                    {
                        cAppels.Add(oA);
                    }
                    break;
            }
            return cAppels;
        }

        /// <summary>
        /// Construction d'une chaine sql avec le différent filtre saisie par l'utilisateur
        /// </summary>
        /// <param name="pFiltreDate"> Filtre sur la date d'intervention passé en paramètre </param>
        /// <param name="pFiltreNomCli">Filtre sur le nom du client passé en paramètre</param>
        /// <param name="pFiltreNoSerie"> Filtre sur le numéro de série passé en paramètre</param>
        private string getFiltreSQL(string pFiltreDate, string pFiltreNomCli, string pFiltreNoSerie)
        {
            // Each filter is quote-escaped before it is concatenated, and a null filter becomes
            // "", which switches its condition off below.
            pFiltreDate = SqlText(pFiltreDate);
            pFiltreNomCli = SqlText(pFiltreNomCli);
            pFiltreNoSerie = SqlText(pFiltreNoSerie);
            // Each group is true when the field contains the text or when the filter is empty, so
            // empty filters add no restriction. Example: name "Dup", date "" and serial "" leaves
            // only CallID, NomClient or Sujet containing Dup. The clause reads
            // [BonSAVMachine].NoSerie, so the calling query must join BonSAVMachine. With a LEFT
            // JOIN and no machine row, NoSerie is NULL and LIKE gives NULL, so a non-empty serial
            // filter drops that call.
            return "((([Appels].CallID LIKE '%" + pFiltreNomCli + "%' "
                    + "OR [Appels].NomClient LIKE '%" + pFiltreNomCli + "%' "
                    + "OR [Appels].Sujet LIKE '%" + pFiltreNomCli + "%' ) "
                    + "OR ('" + pFiltreNomCli + "' = ''))"
                    + "AND (([Appels].DateIntervention LIKE '%" + pFiltreDate + "%' "
                    + ") OR ('" + pFiltreDate + "' = ''))"
                    + "AND (([BonSAVMachine].NoSerie LIKE '%" + pFiltreNoSerie + "%' "
                    + ") OR ('" + pFiltreNoSerie + "' = '')))";
        }

        /// <summary>
        /// Récupère les appels d'interventions à traiter (pas de bon de révision ou nouveau) en fonction 
        /// des filtres passés en paramètre
        /// </summary>
        /// <param name="pFiltreDate">Filtre sur la date d'intervention passé en paramètre</param>
        /// <param name="pFiltreNomCli">Filtre sur le nom du client passé en paramètre</param>
        /// <param name="pFiltreNoSerie">Filtre sur le numéro de série passé en paramètre</param>
        public ObservableCollection<Model.Appels> getAppelsATraiter(string pFiltreDate, string pFiltreNomCli, string pFiltreNoSerie)
        {
            // To process: calls with no voucher (the LEFT JOIN leaves [BonsSAV].CallID NULL) or
            // with at least one voucher still 'Nouveau'. A call with one 'Nouveau' voucher and one
            // 'Ok' voucher therefore appears here. DISTINCT folds the extra rows that several
            // vouchers or machine rows produce for one call.
            string lReqSql = "SELECT DISTINCT [Appels].* FROM [Appels] "
                + "LEFT JOIN [BonsSAV] ON [BonsSAV].CallID = [Appels].CallID "
                + "LEFT JOIN [BonSAVMachine] ON [BonSAVMachine].IdBonSAV = [BonsSAV].Id "
                + "WHERE ([BonsSAV].CallID  IS NULL OR [BonsSAV].StatutSynchro='Nouveau') "
                + "AND ("+ getFiltreSQL(pFiltreDate, pFiltreNomCli, pFiltreNoSerie)+") "
                + "ORDER BY CallID DESC;";
            // The ObservableCollection constructor copies the mapped list in query order.
            return new ObservableCollection<Model.Appels>(cnx.Query<Model.Appels>(lReqSql));
            

        }
        /// <summary>
        /// Récupère les appels d'interventions en attente d'envoyer en fonction 
        /// des filtres passés en paramètre
        /// </summary>
        /// <param name="pFiltreDate">Filtre sur la date d'intervention passé en paramètre</param>
        /// <param name="pFiltreNomCli">Filtre sur le nom du client passé en paramètre</param>
        /// <param name="pFiltreNoSerie">Filtre sur le numéro de série passé en paramètre</param>
        public ObservableCollection<Model.Appels> getAppelsAEnvoyer(string pFiltreDate, string pFiltreNomCli, string pFiltreNoSerie)
        {
            // The INNER JOIN keeps only calls that have vouchers, and at least one of them must be
            // 'A envoyer', the status EnvoyerAppel sets.
            string lReqSql = "SELECT DISTINCT [Appels].* FROM [Appels] "
                + "INNER JOIN [BonsSAV] ON [BonsSAV].CallID = [Appels].CallID "
                + "LEFT JOIN [BonSAVMachine] ON [BonSAVMachine].IdBonSAV = [BonsSAV].Id "
                + "WHERE ([BonsSAV].StatutSynchro='A envoyer') "
                + "AND (" + getFiltreSQL(pFiltreDate, pFiltreNomCli, pFiltreNoSerie) + ") "
                + "ORDER BY CallID DESC;";

            return new ObservableCollection<Model.Appels>(cnx.Query<Model.Appels>(lReqSql));
        }
        /// <summary>
        /// Récupère les appels d'interventions envoyés en fonction 
        /// des filtres passés en paramètre
        /// </summary>
        /// <param name="pFiltreDate">Filtre sur la date d'intervention passé en paramètre</param>
        /// <param name="pFiltreNomCli">Filtre sur le nom du client passé en paramètre</param>
        /// <param name="pFiltreNoSerie">Filtre sur le numéro de série passé en paramètre</param>
        public ObservableCollection<Model.Appels> getAppelsEnvoyes(string pFiltreDate, string pFiltreNomCli, string pFiltreNoSerie)
        {
            // A call counts as sent only when every voucher with a non-null status is 'Envoyé'.
            // The NOT IN subquery removes a call that has any other status, e.g. call 7 with
            // 'Envoyé' and 'Nouveau' is excluded while call 8 with two 'Envoyé' is kept. A voucher
            // whose status is NULL is left out of the subquery, because NULL<>'Envoyé' is not
            // true.
            string lReqSql = " SELECT DISTINCT [Appels].* FROM [Appels] "
                                + " INNER JOIN [BonsSAV] ON [BonsSAV].CallID = [Appels].CallID "
                                + "LEFT JOIN [BonSAVMachine] ON [BonSAVMachine].IdBonSAV = [BonsSAV].Id "
                                + " WHERE ([BonsSAV].StatutSynchro='Envoyé'"
                                + "AND ([BonsSAV].CallID NOT IN (SELECT CallID FROM BonsSAV WHERE StatutSynchro<>'Envoyé'))"
                                + ") "
                                + "AND (" + getFiltreSQL(pFiltreDate, pFiltreNomCli, pFiltreNoSerie) + ") "
                                + "ORDER BY CallID DESC;";

            return new ObservableCollection<Model.Appels>(cnx.Query<Model.Appels>(lReqSql));
        }

        /// <summary>
        /// Récupère les appels d'interventions en erreurs en fonction 
        /// des filtres passés en paramètre
        /// </summary>
        /// <param name="pFiltreDate">Filtre sur la date d'intervention passé en paramètre</param>
        /// <param name="pFiltreNomCli">Filtre sur le nom du client passé en paramètre</param>
        /// <param name="pFiltreNoSerie">Filtre sur le numéro de série passé en paramètre</param>
        public ObservableCollection<Model.Appels> getAppelsEnErreur(string pFiltreDate, string pFiltreNomCli, string pFiltreNoSerie)
        {
            // Prefix match on ERR; SQLite's default LIKE ignores ASCII case, so 'Erreur…' also
            // matches.
            string lReqSql = "SELECT DISTINCT [Appels].* FROM [Appels] "
                + "INNER JOIN [BonsSAV] ON [BonsSAV].CallID = [Appels].CallID "
                + "LEFT JOIN [BonSAVMachine] ON [BonSAVMachine].IdBonSAV = [BonsSAV].Id "
                + "WHERE ([BonsSAV].StatutSynchro LIKE 'ERR%') "
                + "AND (" + getFiltreSQL(pFiltreDate, pFiltreNomCli, pFiltreNoSerie) + ") "
                + "ORDER BY CallID DESC;";

            return new ObservableCollection<Model.Appels>(cnx.Query<Model.Appels>(lReqSql));
        }

        /// <summary>
        /// Récupère les appels d'interventions envoyés (archivés) en fonction 
        /// des filtres passés en paramètre
        /// </summary>
        /// <param name="pFiltreDate">Filtre sur la date d'intervention passé en paramètre</param>
        /// <param name="pFiltreNomCli">Filtre sur le nom du client passé en paramètre</param>
        /// <param name="pFiltreNoSerie">Filtre sur le numéro de série passé en paramètre</param>
        public ObservableCollection<Model.Appels> getAppelsArchives(string pFiltreDate, string pFiltreNomCli, string pFiltreNoSerie)
        {
            // One 'Ok' voucher is enough to list the call here, whereas the "Archive" case of
            // getAppelsParStatus also requires the call's other non-null statuses to be 'Ok'.
            string lReqSql = "SELECT DISTINCT [Appels].* FROM [Appels] "
               + "INNER JOIN [BonsSAV] ON [BonsSAV].CallID = [Appels].CallID "
               + "LEFT JOIN [BonSAVMachine] ON [BonSAVMachine].IdBonSAV = [BonsSAV].Id "
               + "WHERE ([BonsSAV].StatutSynchro = 'Ok') "
               + "AND (" + getFiltreSQL(pFiltreDate, pFiltreNomCli, pFiltreNoSerie) + ") "
               + "ORDER BY CallID DESC;";

            return new ObservableCollection<Model.Appels>(cnx.Query<Model.Appels>(lReqSql));
        }

        /// <summary>
        /// Récupère tous les appels d'interventions  en fonction des filtres passés en paramètre
        /// </summary>
        /// <param name="pFiltreDate">Filtre sur la date d'intervention passé en paramètre</param>
        /// <param name="pFiltreNomCli">Filtre sur le nom du client passé en paramètre</param>
        /// <param name="pFiltreNoSerie">Filtre sur le numéro de série passé en paramètre</param>
        public ObservableCollection<Model.Appels> getAppelsTout(string pFiltreDate, string pFiltreNomCli, string pFiltreNoSerie)
        {
            // Both joins are LEFT, so calls without a voucher or machine stay in the list while
            // the filters apply; the joins matter only for the serial-number filter.
            string lReqSql = "SELECT DISTINCT [Appels].* FROM [Appels] "
               + "LEFT JOIN [BonsSAV] ON [BonsSAV].CallID = [Appels].CallID "
               + "LEFT JOIN [BonSAVMachine] ON [BonSAVMachine].IdBonSAV = [BonsSAV].Id "
               + "WHERE (" + getFiltreSQL(pFiltreDate, pFiltreNomCli, pFiltreNoSerie) + ") "
               + "ORDER BY CallID DESC;";

            return new ObservableCollection<Model.Appels>(cnx.Query<Model.Appels>(lReqSql));
        }
        /// <summary>
        /// Update matches the row by the primary key of the Appels mapping and returns how many
        /// rows changed, 0 when no row has that key; the count is passed to the log with level 5.
        /// </summary>
        public void saveAppel(Model.Appels pAppel)
        {
            int lNb = cnx.Update(pAppel);
            modAlteBex.AddLog_static("saveAppel.ret=" + lNb.ToString(), 5);
        }
        public void saveTypeVisite(ObservableCollection<VM_BonSAV.PresentationTypeVisite> prestypevisite, long pIdBonSAV)
        {
            // A negative id or a null collection skips the whole method, so the rows already
            // stored are kept.
            if (pIdBonSAV >= 0 && prestypevisite != null)
            {
                // Efface les types de visite enregistrés précédemment
                cnx.Execute("DELETE FROM BonSAVTypeVisite WHERE idBonSAV='" + pIdBonSAV.ToString() + "' ;");

                // The delete has already run, so an empty collection leaves the voucher with no
                // visit types.
                if (prestypevisite.Count > 0)
                {
                    foreach (VM_BonSAV.PresentationTypeVisite presentation in prestypevisite)
                    {
                        // Only ticked entries are stored; e.g. three presented types with two
                        // ticked give two BonSAVTypeVisite rows.
                        if (presentation.IsCheck)
                        {
                            BonSAVTypeVisite bonSAVTypeVisite = new BonSAVTypeVisite
                            {
                                idBonSAV = pIdBonSAV,
                                idTypeVisites = presentation.IdTypeVisite
                            };
                            cnx.Insert(bonSAVTypeVisite);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The count is read back as text through getSelect, and int.Parse throws FormatException
        /// if that text is empty or not a number. It uses the same status rule as getAppelsATraiter
        /// but without the filters and the machine join; counting DISTINCT CallID keeps a call with
        /// several vouchers at 1.
        /// </summary>
        public int getNbAppelsATraiter()
        {
            string lReqSql = "SELECT COUNT(DISTINCT [Appels].CallID) FROM [Appels] "
                   + "LEFT JOIN [BonsSAV] ON [BonsSAV].CallID = [Appels].CallID "
                   + "WHERE ([BonsSAV].CallID  IS NULL OR [BonsSAV].StatutSynchro='Nouveau')";
            return int.Parse(getSelect(lReqSql));
        }

        public int getNbAppelsAEnvoyer()
        {
            string lReqSql = "SELECT COUNT(DISTINCT [Appels].CallID) FROM [Appels] "
                + "INNER JOIN [BonsSAV] ON [BonsSAV].CallID = [Appels].CallID "
                + "WHERE ([BonsSAV].StatutSynchro='A envoyer')";
            return int.Parse(getSelect(lReqSql));
        }

        /// <summary>
        /// Same "every non-null status is Envoyé" rule as getAppelsEnvoyes, so calls with a mixed
        /// set of vouchers are not counted.
        /// </summary>
        public int getNbAppelsEnvoyes()
        {
            string lReqSql = "SELECT COUNT(DISTINCT [Appels].CallID) FROM [Appels] "
                            + "INNER JOIN [BonsSAV] ON [BonsSAV].CallID = [Appels].CallID "
                            + "WHERE ([BonsSAV].StatutSynchro='Envoyé'"
                            + "AND ([BonsSAV].CallID NOT IN (SELECT CallID FROM BonsSAV WHERE StatutSynchro<>'Envoyé'))"
                            + ")";

            return int.Parse(getSelect(lReqSql));
        }

        public int getNbAppelsEnErreur()
        {
            string lReqSql = "SELECT COUNT(DISTINCT [Appels].CallID) FROM [Appels] "
                + "INNER JOIN [BonsSAV] ON [BonsSAV].CallID = [Appels].CallID "
                + "WHERE ([BonsSAV].StatutSynchro LIKE 'ERR%')";

            return int.Parse(getSelect(lReqSql));
        }
        public int getNbAppelsArchives()
        {
            string lReqSql = "SELECT COUNT(DISTINCT [Appels].CallID) FROM [Appels] "
                + "INNER JOIN [BonsSAV] ON [BonsSAV].CallID = [Appels].CallID "
                + "WHERE ([BonsSAV].StatutSynchro = 'Ok')";

            return int.Parse(getSelect(lReqSql));
        }
        /// <summary>
        /// The LEFT JOIN neither adds nor removes CallID values, so the result is the number of
        /// distinct CallIDs in Appels.
        /// </summary>
        public int getNbAppelsTout()
        {
            string lReqSql = "SELECT COUNT(DISTINCT [Appels].CallID) FROM [Appels] "
                   + "LEFT JOIN [BonsSAV] ON [BonsSAV].CallID = [Appels].CallID";

            return int.Parse(getSelect(lReqSql));
        }
        /// <summary>
        /// Deletes the voucher row and then its article, machine, works and visit-type rows, each
        /// keyed on the same id, after logging the deletion at information level.
        /// </summary>
        public void suppressionBonSAV(long pIdBonSAV)
        {
            modAlteBex.AddLog_static("Suppression du bon " + pIdBonSAV.ToString() + " par l'utilisateur", Mod.LogLevel.INFORMATION);

            cnx.Execute("DELETE FROM BonsSAV WHERE id=" + Objets.ValClean(pIdBonSAV) + "");
            cnx.Execute("DELETE FROM BonSAVArticles WHERE idBonSAV=" + Objets.ValClean(pIdBonSAV) + "");
            cnx.Execute("DELETE FROM BonSAVMachine WHERE idBonSAV=" + Objets.ValClean(pIdBonSAV) + "");
            cnx.Execute("DELETE FROM BonSAVTravaux WHERE idBonSAV=" + Objets.ValClean(pIdBonSAV) + "");
            cnx.Execute("DELETE FROM BonSAVTypeVisite WHERE idBonSAV=" + Objets.ValClean(pIdBonSAV) + "");
        }
        /// <summary>
        /// Sets every voucher of the call to 'A envoyer', except those already 'Ok'. A voucher with
        /// a NULL status is also left unchanged, because NULL&lt;&gt;'Ok' is not true. Afterwards
        /// the call moves into getAppelsAEnvoyer and getNbAppelsAEnvoyer.
        /// </summary>
        public void EnvoyerAppel(int pCallID)
        {
            cnx.Execute("UPDATE BonsSAV SET StatutSynchro='A envoyer' WHERE CallID=" + Objets.ValClean(pCallID) + " AND StatutSynchro<>'Ok'");
        }
        public ObservableCollection<TypeVisites> getTypeVisites()
        {
            ObservableCollection<TypeVisites> cTypeVisites = new ObservableCollection<TypeVisites>();
            List<TypeVisites> typeVisites = cnx.Query<TypeVisites>("SELECT * FROM [TypeVisites];");

            foreach (TypeVisites o in typeVisites)
            {
                cTypeVisites.Add(o);
            }

            return cTypeVisites;
        }
        /// <summary>
        /// First throws InvalidOperationException when no row matches; the same applies to the
        /// other …ById lookups and to getUniqueBonSAVByCallId.
        /// </summary>
        public Travaux getTravauxById(int Id)
        {
            return cnx.Query<Travaux>("SELECT * FROM [Travaux] WHERE Id ='" + Id.ToString() + "';").First();
        }
        public Appels getAppelsById(int Id)
        {
            return cnx.Query<Appels>("SELECT * FROM [Appels] WHERE CallID ='" + Id.ToString() + "';").First();
        }
        /// <summary>
        /// Exact match on the escaped serial number; see getMachinesFiltres for the partial match.
        /// </summary>
        public Model.Machines getMachinesById(string noSerie)
        {
            return cnx.Query<Model.Machines>("SELECT * FROM [Machines] WHERE NoSerie ='" + SqlText(noSerie) + "';").First();

        }

        /// <summary>
        /// Loads all vouchers of the call only to test whether there is at least one.
        /// </summary>
        public bool AppelPossedeUnBonSAV(int call_id)
        {
            if (cnx.Query<Model.BonsSAV>("SELECT * FROM [BonsSAV] WHERE CallID ='" + call_id.ToString() + "';").Count() > 0)
            {
                return true;
            }
            return false;

        }
        /// <summary>
        /// True only for exactly one voucher, so both zero and two vouchers give false.
        /// </summary>
        public bool AppelPossedeUnUniqueBonSAV(int call_id)
        {
            if (cnx.Query<Model.BonsSAV>("SELECT * FROM [BonsSAV] WHERE CallID ='" + call_id.ToString() + "';").Count() == 1)
            {
                return true;
            }
            return false;

        }
        /// <summary>
        /// Récupérer le bon SAV en fonction d'un id appel. Attention la requête renvoi que le premier du choix de la requête 
        /// </summary>
        /// <param name="call_id">Identifiant d'un appel ne renvoi que le premier du choix de la requête</param>
        /// <returns>Un bon de sav lié à un appel</returns>
        public BonsSAV getUniqueBonSAVByCallId(int call_id)
        {
            // The query has no ORDER BY, so which of several vouchers comes first is not fixed by
            // the query.
            return cnx.Query<Model.BonsSAV>("SELECT * FROM [BonsSAV] WHERE CallID ='" + call_id.ToString() + "';").First();

        }
        public ObservableCollection<BonsSAV> getBonsSavParAppel(int call_id)
        {
            ObservableCollection<BonsSAV> bonsSAVs = new ObservableCollection<BonsSAV>();
            List<BonsSAV> listeBonsSAV = cnx.Query<Model.BonsSAV>("SELECT * FROM [BonsSAV] WHERE CallID ='" + call_id.ToString() + "';");
            foreach (BonsSAV o in listeBonsSAV)
            {
                bonsSAVs.Add(o);
            }
            return bonsSAVs;

        }
        /// <summary>
        /// Récupération de la désignation d'un article sur la base locale
        /// </summary>
        /// <param name="reference">la référence de l'article sous forme string</param>
        /// <returns>
        /// Renvoi la désignation de l'article si elle existe en base 
        ///  Sinon renvoi une chaine vide.
        /// </returns>
        public string getDesignationArticle(string reference)
        {
            // Returns the Designation of the first article with that exact reference, or "" when
            // none exists; a stored null Designation is returned as null.
            List<Model.Articles> articles = cnx.Query<Model.Articles>("SELECT * FROM [Articles] WHERE Reference ='" + SqlText(reference) + "';");
            if (articles.Count > 0)
            {
                return articles.First().Designation;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Builds a new voucher in status 'Nouveau' with a blank machine record and blank article
        /// lines. Returns null after logging if any step throws; rows inserted before the failure
        /// are not removed.
        /// </summary>
        public BonsSAV addNewBonsSAV(int pCallID)
        {
            try
            {
                // Récupère un Id unique pour le bon SAV
                long l_id = app.ilb.GetNewIdBonSAV();


                // ****** Partie Bon SAV - TABLE : BonsSAV ******
                BonsSAV oBonsSAV = new BonsSAV
                {
                    Id = l_id,
                    CallID = pCallID,
                    Observation = "",
                    StatutMachine = 0,
                    StatutIntervention = 0,
                    StatutSynchro = "Nouveau",
                    Superviser = 0,
                    IdTypeTravaux = -1
                };

                // The voucher row must exist before its child rows, which all carry its id.
                cnx.Insert(oBonsSAV);
                // Récupérer l'Id du bon sav avant d'initier les autres fichiers...
                l_id = oBonsSAV.Id;

                // ****** Partie Bon SAV - TABLE : BonsSAVArticles --> INSERT ******
                Model.BonSAVArticles bsa = new Model.BonSAVArticles();
                // The same object is inserted five times, and each call carries only idBonSAV as
                // set here.
                bsa.idBonSAV = l_id;
                for (int i = 0; i < 5; i++)
                {
                    cnx.Insert(bsa);
                }
                // ****** Partie Bon SAV - TABLE : BonSAVMachine --> INSERT ******
                BonSAVMachine bsm = new BonSAVMachine();
                bsm.IdBonSAV = l_id;
                bsm.NoSerie = "";
                bsm.Designation = "";
                bsm.Moh = 0;
                bsm.Mom = 0;
                bsm.NbHeures = 0;
                // A new machine record starts with the counter state "Présent" and zero hours.
                bsm.EtatCompteur = "Présent";
                bsm.NoSerie = "";
                cnx.Insert(bsm);
                return oBonsSAV;
            }
            catch (Exception e)
            {
                // The message and stack trace are logged at level 0, and callers must handle the
                // null return.
                modAlteBex.AddLog_static("addNewBonsSAV : " + e.Message + e.StackTrace, 0);
                return null;
            }
        }
        public ObservableCollection<Model.BonSAVTypeVisite> getBonSAVTypeVisiteParBonSAV(long pIdBonSAV)
        {
            ObservableCollection<Model.BonSAVTypeVisite> oCBonSAVTypeVisiteParBonSAV = new ObservableCollection<Model.BonSAVTypeVisite>();

            // The long id is concatenated unquoted; an unknown id yields an empty collection.
            List<Model.BonSAVTypeVisite> liste = cnx.Query<Model.BonSAVTypeVisite>("SELECT * FROM [BonSAVTypeVisite] WHERE idBonSAV=" + pIdBonSAV + ";");

            if (liste.Count > 0)
            {
                foreach (Model.BonSAVTypeVisite tT in liste)
                {
                    oCBonSAVTypeVisiteParBonSAV.Add(tT);
                }
            }
            return oCBonSAVTypeVisiteParBonSAV;
        }

        public ObservableCollection<BonSAVTravaux> getBonsSavTravauxParBonSAV(long idBonSAV)
        {
            ObservableCollection<BonSAVTravaux> bonSAVTravauxs = new ObservableCollection<BonSAVTravaux>();
            List<BonSAVTravaux> liste = cnx.Query<BonSAVTravaux>("SELECT * FROM [BonSAVTravaux] WHERE idBonSAV ='" + idBonSAV.ToString() + "';");
            if (liste.Count > 0)
            {
                foreach (BonSAVTravaux t in liste)
                {
                    bonSAVTravauxs.Add(t);
                }
            }
            return bonSAVTravauxs;

        }
        /// <summary>
        /// Always returns an object: the first stored machine row, or a new unsaved BonSAVMachine
        /// that carries only the voucher id, which saveBonsSavMachineParBonSAV can later insert.
        /// </summary>
        public BonSAVMachine getBonsSavMachineParBonSAV(long idBonSAV)
        {
            List<BonSAVMachine> liste = cnx.Query<BonSAVMachine>("SELECT * FROM [BonSAVMachine] WHERE IdBonSAV ='" + idBonSAV.ToString() + "';");
            if (liste.Count > 0)
            {
                return liste.First();
            }
            else
            {
                return new BonSAVMachine() { IdBonSAV = idBonSAV }; ;
            }
        }
        /// <summary>
        /// Suppression du bon SAV Machine en passant l'Id bon SAV en paramètre de la méthode
        /// </summary>
        /// <param name="idBonSAV">Id du bon SAV dont la machine est à supprimer</param>
        public void suppressionBonSAVMachineParIdBonSAV(long idBonSAV)
        {
            // Delete<T> takes a primary-key value, so the id is matched against the key column
            // declared in the BonSAVMachine mapping.
            cnx.Delete<BonSAVMachine>(idBonSAV);
        }

        /// <summary>
        /// Replaces the voucher's machine rows with the given object; the object's own IdBonSAV is
        /// inserted as it is, so the caller must set it to pIdBonSAV.
        /// </summary>
        public void saveBonsSavMachineParBonSAV(BonSAVMachine bonSAVMachine, long pIdBonSAV)
        {
            if (bonSAVMachine != null && pIdBonSAV >= 0)
            {
                // Efface les données machine enregistrées précédemment
                cnx.Execute("DELETE FROM [BonSAVMachine] WHERE idBonSAV='" + pIdBonSAV.ToString() + "' ;");
                cnx.Insert(bonSAVMachine);
            }
        }

        public void saveBonSAVArticles(ObservableCollection<Model.BonSAVArticles> oCBonSAVArticles, long pIdBonSAV)
        {
            cn = app.connexionServices;

            // Only the id is checked; the collection is dereferenced below, so it must not be
            // null.
            if (pIdBonSAV >= 0)
            {
                // Efface les données des articles fait précedemment
                cnx.Execute("DELETE FROM [BonSAVArticles] WHERE idBonSAV='" + pIdBonSAV.ToString() + "' ;");

                if (oCBonSAVArticles.Count > 0)
                {
                    foreach (Model.BonSAVArticles tA in oCBonSAVArticles)
                    {
                        // Mutates the caller's objects: each line is re-pointed to this voucher
                        // before it is inserted.
                        tA.idBonSAV = pIdBonSAV;

                        // Ajout d'une demande de réappro dans la table SYMETIX_M2M_DMDREAPLIG quand "aReappro" est coché
                        int l_DmdId = int.Parse(cn.getSelect("SELECT COALESCE(MAX(idDemandeArticle),0) FROM SYMETIX_M2M_DMDREAPLIG")) + 1;
                        // getSelect on "SELECT 1" gives "" for an unknown reference, so a restock
                        // request is only queued for a known article.
                        if (tA.aReappro && cn.getSelect("SELECT 1 FROM Articles WHERE Reference = '" + Objets.StrClean(tA.ReferenceArticle) + "'") == "1")
                        {
                            // Adds the quantity to an open request line for the same reference,
                            // one with idDemande 0 and estCommande null or '0'. Example: reference
                            // ABC with 2 requested and an open line holding 3 leaves 5.
                            string lReqSql = " UPDATE [SYMETIX_M2M_DMDREAPLIG]"
                                + " SET Quantite=Quantite+" + Objets.ValClean(tA.Quantite)
                                + " WHERE ReferenceArticle='" + Objets.StrClean(tA.ReferenceArticle) + "'"
                                + " AND idDemande=0 AND COALESCE(estCommande,'0')='0'";
                            int l_Maj = cn.Execute(lReqSql);
                            // When no open line was updated, a new line is created with status 'A
                            // valider', idDemande 0, the computed id and the requested quantity.
                            if (l_Maj < 1)
                            {
                                cnx.Execute("INSERT INTO [SYMETIX_M2M_DMDREAPLIG] (ReferenceArticle, Designation, StatutSynchro, idDemandeArticle, idDemande, Quantite) "
                                    + "VALUES ('" + Objets.StrClean(tA.ReferenceArticle) + "','" + Objets.StrClean(tA.Designation) + "', 'A valider'," + l_DmdId.ToString() + ",0," + Objets.ValClean(tA.Quantite) + ")");
                            }
                        }

                        // On remet le flag "Demander réapprovosionnement" a faux
                        tA.aReappro = false;

                        // The flag is cleared before the insert, so the stored line and the
                        // caller's object both end with aReappro false and the same line is not
                        // requested again on the next save.
                        cnx.Insert(tA);
                    }
                }
            }
        }

        /// <summary>
        /// Works follow the same replace pattern as saveTypeVisite: a negative id or a null
        /// collection changes nothing, otherwise old rows are deleted and only ticked entries are
        /// inserted.
        /// </summary>
        public void saveTravaux(ObservableCollection<VM_BonSAV.PresentationTravaux> prestravaux, long pIdBonSAV)
        {
            if (pIdBonSAV >= 0 && prestravaux != null)
            {
                // Efface les données des travaux fait précedemments
                cnx.Execute("DELETE FROM BonSAVTravaux WHERE idBonSAV='" + pIdBonSAV.ToString() + "' ;");

                if (prestravaux.Count > 0)
                {
                    foreach (VM_BonSAV.PresentationTravaux presentation in prestravaux)
                    {
                        if (presentation.IsCheck)
                        {
                            BonSAVTravaux bonSAVTravaux = new BonSAVTravaux();
                            bonSAVTravaux.idBonSAV = pIdBonSAV;
                            bonSAVTravaux.idTravaux = presentation.IdTravaux;
                            cnx.Insert(bonSAVTravaux);
                        }
                    }
                }
            }
        }
        public ObservableCollection<StatutsIntervention> getStatutsIntervention()
        {
            ObservableCollection<StatutsIntervention> cStatuts = new ObservableCollection<StatutsIntervention>();
            // Ordered by id, so the list order follows the status ids.
            List<StatutsIntervention> statuts = cnx.Query<StatutsIntervention>("SELECT * FROM [StatutsIntervention] ORDER BY id;");

            foreach (StatutsIntervention o in statuts)
            {
                cStatuts.Add(o);
            }

            return cStatuts;
        }
        /// <summary>
        /// Any failure, including an unknown id, gives "" instead of an exception.
        /// </summary>
        public string getStatutsInterventionById(int idStatut)
        {
            try
            {
                return cnx.Query<StatutsIntervention>("SELECT * FROM [StatutsIntervention] WHERE id ='" + idStatut.ToString() + "';").First().libelle;
            }
            catch (Exception)
            {
                return "";
            }
        }
        public ObservableCollection<StatutsMachine> getStatutsMachine()
        {
            ObservableCollection<StatutsMachine> cStatuts = new ObservableCollection<StatutsMachine>();
            List<StatutsMachine> statuts = cnx.Query<StatutsMachine>("SELECT * FROM [StatutsMachine] ORDER BY id;");

            foreach (StatutsMachine o in statuts)
            {
                cStatuts.Add(o);
            }

            return cStatuts;
        }
        /// <summary>
        /// Unlike getStatutsInterventionById, this lookup throws when the id is unknown.
        /// </summary>
        public string getStatutsMachineById(int idStatut)
        {
            return cnx.Query<StatutsMachine>("SELECT * FROM [StatutsMachine] WHERE id ='" + idStatut.ToString() + "';").First().libelle;
        }
        public void saveBonSav(BonsSAV bonsav)
        {
            // A null voucher or a negative Id is ignored silently; otherwise Update writes all
            // mapped columns by primary key.
            if (bonsav != null && bonsav.Id >= 0)
            {
                cnx.Update(bonsav);
            }

        }

        /// <summary>
        /// Each checklist key has the form "column.line", e.g. "3.12". Only entries whose value is
        /// "Y" are stored, so after the delete every other entry is simply absent. The SQL goes
        /// through Execute, that is through app.ilb, not through cnx.
        /// </summary>
        public void saveBonSavCheckListMaintenance(long pIdBonSAV, Dictionary<string, string> pCheckList)
        {
            if (pIdBonSAV >= 0)
            {
                string idBonSAV = pIdBonSAV.ToString();

                Execute("DELETE FROM SYMETIX_M2M_CHKLSTVAL WHERE U_BonSAV=" + idBonSAV);
                foreach (KeyValuePair<string, string> kvp in pCheckList)
                {
                    if (kvp.Value == "Y")
                    {
                        // A key without a dot makes the [1] index throw IndexOutOfRangeException;
                        // anything after a second dot is ignored.
                        string column = SqlText(kvp.Key.Split('.')[0]);
                        string line = SqlText(kvp.Key.Split('.')[1]);
                        Execute("INSERT INTO SYMETIX_M2M_CHKLSTVAL (U_BonSAV, U_Ligne, U_Colonne, U_Valeur) VALUES ('" + idBonSAV + "', '" + line + "', '" + column + "','Y')");

                    }
                }
            }

        }
        public BonsSAV getBonSAVById(long id)
        {
            return cnx.Query<BonsSAV>("SELECT * FROM [BonsSAV] WHERE Id ='" + id.ToString() + "';").First();
        }
        public Dictionary<string, string> getBonSAVCheckListMaintenance(long idBonSAV)
        {
            // Rebuilds each key as U_Colonne.U_Ligne, matching what saveBonSavCheckListMaintenance
            // wrote, so "3.12" comes back as "3.12" with the value "Y".
            List<Dictionary<string, object>> liste = QueryToListOfDictionary("SELECT U_Colonne || '.' || U_Ligne AS id FROM SYMETIX_M2M_CHKLSTVAL WHERE U_BonSAV='" + idBonSAV.ToString() + "' AND U_Valeur='Y'");
            Dictionary<string, string> resultat = new Dictionary<string, string>();
            foreach (Dictionary<string, object> e in liste)
            {
                // Dictionary.Add throws ArgumentException if two stored rows produce the same
                // column.line key.
                resultat.Add(e["id"].ToString(), "Y");
            }

            return resultat;

        }
        public ObservableCollection<Model.Machines> getMachinesFiltres(string noSerie)
        {
            ObservableCollection<Model.Machines> l_Machines = new ObservableCollection<Model.Machines>();
            // Contains-match on the serial number, shortest first and then alphabetical, so "12"
            // sorts before "A12" and "1234". At most 300 rows are returned, and an empty or null
            // filter returns the first 300 machines with a non-null serial.
            List<Model.Machines> machines = cnx.Query<Model.Machines>("SELECT * FROM [Machines] WHERE NoSerie LIKE '%" + SqlText(noSerie) + "%' ORDER BY LENGTH(NoSerie), NoSerie LIMIT 300;");
            foreach (Model.Machines o in machines)
            {
                l_Machines.Add(o);
            }
            return l_Machines;
        }
        public ObservableCollection<Model.Articles> getArticlesFiltre(string reference)
        {
            ObservableCollection<Model.Articles> l_Articles = new ObservableCollection<Model.Articles>();
            // Same ordering and 300-row cap as getMachinesFiltres, applied to article references.
            List<Model.Articles> articles = cnx.Query<Model.Articles>("SELECT * FROM [Articles] WHERE Reference LIKE '%" + SqlText(reference) + "%' ORDER BY LENGTH(Reference), Reference LIMIT 300;");
            foreach (Model.Articles o in articles)
            {
                l_Articles.Add(o);
            }
            return l_Articles;
        }

    }
}
