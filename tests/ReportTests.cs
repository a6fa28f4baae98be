/*
 * Drives the machine report page (vwBonSAV) of a started call through an AppSession, then reads
 * the stored rows with Sql. Start, Call, Open, Tapped, Pick, Back, Sql, Demo, Catalogue and Today
 * come from the static imports of AppSession and CallTests. NewReport brings a session onto a
 * fresh report, and Part fills and validates the part entry line. The first test fills every
 * section, saves and reopens the report. The second checks each refusal on save, then saving and
 * adding another machine, dropping an empty report, a line whose article has left the catalogue,
 * and a save that fails partway.
 */
using System.IO;
using System.Linq;
using AlteBex.View;
using AlteBex.ViewModel;
using AndroidStub;
using Xamarin.Forms;
using Xunit;
using static SYMETIX_ClassLib.Objets;
using static Tests.AppSession;
using static Tests.CallTests;

namespace Tests
{
    // The report page of a started call.
    public class ReportTests
    {
        /// <summary>
        /// The session must start with call 1001 as the only call to handle today. The helper opens
        /// that call from the "A Traiter" list, confirms the start of work and adds a machine. It
        /// returns the page's view model so the test can tick list items directly.
        /// </summary>
        static VM_BonSAV NewReport(AppSession app)
        {
            app.Tap("A Traiter  (1)");
            app.Until(() => app.Page is ListeAppels);
            Open(app, "MyListeAppels", 1001);
            Tapped(app, "Début", "Confirmation de statut", "Oui");
            app.Tap("Ajouter une machine");
            app.Until(() => app.Page is vwBonSAV);
            return (VM_BonSAV)app.Page.BindingContext;
        }

        /// <summary>
        /// A null reference leaves the search without a pick, which makes Valider report an unknown
        /// article. A null quantity keeps whatever the Quantite entry already holds.
        /// </summary>
        static void Part(AppSession app, string search, string reference, string quantity)
        {
            app.Named<SearchBar>("SBarticle").Text = search;
            if (reference != null) Pick(app, "ArticlesFiltre", a => a.Reference == reference);
            if (quantity != null) app.Named<Entry>("Quantite").Text = quantity;
            app.Tap("Valider");
        }

        [Fact]
        public void ReportKeepsMachineStatusesVisitTypesWorksPartsRestockChecklistAndInternalInfo()
        {
            // This params file sits in the Demo "tous" folder under SHA1-derived names. It is
            // deleted in finally so its checklist does not carry over to other tests.
            string all = Path.Combine(Demo, SHA1("SERVER-tous", false), SHA1("pour:tous:CHECKLISTPARAMS", false) + ".x");
            try
            {
                // Start takes data blocks as name/content pairs: a checklist with one column C1
                // and one line L1, the call list and the catalogue.
                using var app = Start("CHECKLISTPARAMS", "<SYMETIX_M2M_CHKLSTCOL><Code>C1</Code><Name>Fait</Name></SYMETIX_M2M_CHKLSTCOL><SYMETIX_M2M_CHKLSTLIG><Code>L1</Code><Name>Courroie</Name>"
                    + "<U_Commentaire>-</U_Commentaire></SYMETIX_M2M_CHKLSTLIG>", "APPELS", Call(1001, "Boulangerie Martin", Today), "ARTICLES", Catalogue);
                var report = NewReport(app);
                // The shipped statuses, the not-chosen row first, then those that the login's schema step adds, under their own ids.
                Assert.Equal("Non renseigné,En cours,Terminée,En attente de pièces,Devis à établir,Non réalisée,Prévoir suite de dépannage,Matériel inaccessible "
                    + "Non renseigné,En fonctionnement,En panne,Fonctionnement dégradé,Arrêtée,Hors service,A remplacer,Inconnu",
                    string.Join(",", app.Named<Picker>("InterventionPicker").Items) + " " + string.Join(",", app.Named<Picker>("MachinePicker").Items));
                // Typing "200" filters the serial list, and picking the first match fills both the
                // serial and the machine name.
                app.Named<SearchBar>("SBnoSerie").Text = "200";
                Pick(app, "ListeNoSerie", m => true);
                Assert.Equal(("SN-200", "Four B"), (app.Named<SearchBar>("SBnoSerie").Text, app.Named<Entry>("EintituleMachine").Text));
                app.Named<Entry>("EnbHmachine").Text = "3400";
                app.Named<Entry>("Moh").Text = "2";
                app.Named<Entry>("Mom").Text = "15";
                // Index 2 is "Terminée" and index 3 is "Fonctionnement dégradé". They are stored
                // as StatutIntervention 2 and StatutMachine 3, so here the picker index equals the
                // stored id.
                app.Named<Picker>("InterventionPicker").SelectedIndex = 2;
                app.Named<Picker>("MachinePicker").SelectedIndex = 3;
                foreach (var visit in report.PresTypesVisite.Where(v => v.Libelle == "Entretien" || v.Libelle == "Devis")) visit.IsCheck = true;
                var works = app.Named<XLabs.Forms.Controls.BindableRadioGroup>("RadioGroupTypeTravaux");
                Assert.True(works.IsVisible); // shown by "Devis"
                // Radio item 1 is stored as IdTypeTravaux 1.
                works.Items[1].Checked = true;
                // Works 1 and 5 are ticked in the view model and read back as "1,5".
                foreach (var work in report.Prestravaux.Where(w => w.IdTravaux == 1 || w.IdTravaux == 5)) work.IsCheck = true;
                // The quantity typed first, with a dot on this comma-decimal device, then the part searched and picked.
                app.Named<Entry>("Quantite").Text = "1.5";
                ((IElementController)app.Named<SearchBar>("SBarticle")).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
                // REF-2 is picked with a null quantity, so it keeps the 1.5 typed earlier, stored
                // as 1.5.
                Part(app, "REF", "REF-2", null);
                // The REF-1 line is added here and removed just below, so REF-2 is the only part
                // left on the report.
                Part(app, "REF", "REF-1", "2");
                app.Named<ListView>("ListeArticles").SelectedItem = report.OCBonSAVArticles[1];
                app.Tap("Supprimer la ligne");
                app.Named<SearchBar>("SBarticle").Text = "";
                // On save, this flag writes a SYMETIX_M2M_DMDREAPLIG line "A valider" with
                // idDemande 0, while the report line itself reads back with aReappro 0.
                report.OCBonSAVArticles[0].aReappro = true;

                app.Tap("Informations internes");
                app.Until(() => app.Page is InformationsInternes);
                app.Named<Editor>("EditorInfos").Text = "Client à rappeler";
                Back<vwBonSAV>(app);
                app.Tap("Check-list maintenance");
                app.Until(() => app.Page is AlteBex.frmCheckListMaintenance);
                // The only Button three levels down the checklist page is the cell C1×L1. Clicking
                // it shows "X" and is saved as the row C1.L1.
                var cell = app.Page.LogicalChildren[0].LogicalChildren[0].LogicalChildren[0].LogicalChildren.OfType<Button>().Single();
                ((IButtonController)cell).SendClicked();
                Assert.Equal("X", cell.Text);
                Back<vwBonSAV>(app);
                app.Tap("Enregistrer");
                app.Until(() => app.Page is vwAppel);

                string id = report.MonModeleBonSAV.Id.ToString();
                // A newly saved report has StatutSynchro "Nouveau".
                Assert.Equal("Nouveau 2 3 1 Client à rappeler", Sql("SELECT StatutSynchro||' '||StatutIntervention||' '||StatutMachine||' '||IdTypeTravaux||' '||InfosInternes FROM BonsSAV WHERE Id=" + id));
                // The hours come back as 3400.0, and EtatCompteur reads "Présent".
                Assert.Equal("SN-200 Four B 2 15 3400.0 Présent", Sql("SELECT NoSerie||' '||Designation||' '||Moh||' '||Mom||' '||NbHeures||' '||EtatCompteur FROM BonSAVMachine WHERE IdBonSAV=" + id));
                Assert.Equal("2,3 1,5 C1.L1", Sql($"SELECT (SELECT GROUP_CONCAT(idTypeVisites) FROM BonSAVTypeVisite WHERE idBonSAV={id})||' '||(SELECT GROUP_CONCAT(idTravaux) FROM BonSAVTravaux "
                    + $"WHERE idBonSAV={id})||' '||(SELECT U_Colonne||'.'||U_Ligne FROM SYMETIX_M2M_CHKLSTVAL WHERE U_BonSAV={id})"));
                // The ReferenceArticle<>'' filter leaves out lines with an empty reference.
                Assert.Equal("REF-2 1.5 0", Sql("SELECT GROUP_CONCAT(ReferenceArticle||' '||Quantite||' '||aReappro) FROM BonSAVArticles WHERE idBonSAV=" + id + " AND ReferenceArticle<>''"));
                Assert.Equal("REF-2 1.5 A valider 0", Sql("SELECT ReferenceArticle||' '||Quantite||' '||StatutSynchro||' '||idDemande FROM SYMETIX_M2M_DMDREAPLIG"));

                // Runs queued UI work so the call page's machine list is filled before it is
                // picked from.
                Host.RunPending();
                Pick(app, "ListeMachines", m => true);
                app.Until(() => app.Page is vwBonSAV);
                // Reopening the report restores the serial, both picker indexes, the work type and
                // the part line.
                Assert.Equal(("SN-200", 2, 3, 1, "REF-2"), (app.Named<SearchBar>("SBnoSerie").Text, app.Named<Picker>("InterventionPicker").SelectedIndex, app.Named<Picker>("MachinePicker").SelectedIndex,
                    app.Named<XLabs.Forms.Controls.BindableRadioGroup>("RadioGroupTypeTravaux").SelectedIndex, ((VM_BonSAV)app.Page.BindingContext).OCBonSAVArticles[0].ReferenceArticle));
            }
            finally
            {
                File.Delete(all);
            }
        }

        [Fact]
        public void ReportRefusesUnknownPartsAndIncompleteSavesAddsAMachineAndKeepsLinesOfAnUnknownArticle()
        {
            using var app = Start("APPELS", Call(1001, "Boulangerie Martin", Today), "ARTICLES", Catalogue);
            var report = NewReport(app);
            // "XYZ" matches no article and nothing is picked, so Valider raises the not-found
            // error.
            Part(app, "XYZ", null, "1");
            Assert.Equal("L'article n'a pas été trouvé", app.Alert("Erreur").Message);
            // A quantity of 0 is refused.
            Part(app, "REF", "REF-1", "0");
            Assert.Equal("Quantité incorrecte", app.Alert("Erreur").Message);
            // Text left in the part search blocks the save until the line is validated or cleared.
            Assert.Equal("Veuillez valider ou vider la ligne de saisie d'article.", Tapped(app, "Enregistrer", "Attention"));
            app.Named<SearchBar>("SBarticle").Text = "";
            // With the search cleared, the warning lists every missing field, in this order.
            Assert.EndsWith(": Machine, Nb Heures machine, Main d'oeuvre, Statut de l'intervention, Statut de la machine", Tapped(app, "Enregistrer", "Attention"));
            app.Named<SearchBar>("SBnoSerie").Text = "SN-100";
            app.Named<Entry>("EnbHmachine").Text = "10";
            app.Named<Picker>("InterventionPicker").SelectedIndex = 1;
            app.Named<Picker>("MachinePicker").SelectedIndex = 1;
            // Hours are filled but the minutes are empty, so only the labour time is reported as
            // wrong.
            Assert.EndsWith("Le champ Main d'oeuvre n'est pas correctement renseigné.", Tapped(app, "Enregistrer", "Attention"));
            app.Named<Entry>("Mom").Text = "45";
            var devis = report.PresTypesVisite.Single(v => v.Libelle == "Devis");
            devis.IsCheck = true;
            // Ticking "Devis" makes a work type mandatory.
            Assert.Equal("La case Devis est cochée, vous devez donc choisir le type des travaux.", Tapped(app, "Enregistrer", "Attention"));
            devis.IsCheck = false;
            // Asking for supervision first raises a confirmation, which is dismissed here, and
            // then requires internal information before the report can be saved.
            app.Named<XLabs.Forms.Controls.CheckBox>("Superviser").Checked = true;
            app.Alert("Confirmation");
            Assert.EndsWith("Les informations internes ne doivent pas être vides en cas de demande de supervision.", Tapped(app, "Enregistrer", "Attention"));
            app.Named<XLabs.Forms.Controls.CheckBox>("Superviser").Checked = false;

            long first = report.MonModeleBonSAV.Id;
            // Saves this report and opens a new one with Id first + 1, an empty serial and both
            // pickers back at 0. The first report keeps SN-100 with 45 minutes.
            app.Tap("Enregistrer et ajouter une machine");
            Assert.Equal((first + 1, "", 0, 0, "SN-100 45"), (report.MonModeleBonSAV.Id, app.Named<SearchBar>("SBnoSerie").Text,
                app.Named<Picker>("InterventionPicker").SelectedIndex, app.Named<Picker>("MachinePicker").SelectedIndex, Sql("SELECT NoSerie||' '||Mom FROM BonSAVMachine WHERE IdBonSAV=" + first)));
            // Picker index 1 on both lists resolves, through the status tables, to "En cours" and
            // "En fonctionnement".
            Assert.Equal("En cours En fonctionnement", Sql("SELECT i.libelle||' '||m.libelle FROM BonsSAV b JOIN StatutsIntervention i ON i.id=b.StatutIntervention JOIN StatutsMachine m ON m.id=b.StatutMachine WHERE b.Id=" + first));
            // Saving the empty second report raises the mandatory-fields warning, answered "Oui",
            // and the log file must not mention ElementAt.
            Assert.StartsWith("Champs Obligatoire non renseigné", Tapped(app, "Enregistrer et ajouter une machine", "Attention", "Oui"));
            Assert.DoesNotContain("ElementAt", File.ReadAllText(SylaTor.LanveTra.LogFile));
            // Answering "Non" to Retour stays on the report, and "Oui" goes back to the call.
            Tapped(app, "Retour", "Confirmation", "Non");
            Assert.IsType<vwBonSAV>(app.Page);
            Tapped(app, "Retour", "Confirmation", "Oui");
            app.Until(() => app.Page is vwAppel);
            Host.RunPending();
            var call = (VM_Appel_et_ListeAppels)app.Page.BindingContext;
            Assert.Equal(first, call.PresResumeMachine.Single().IdBonSAV); // the second report, left empty, is dropped

            // A line whose article has left the catalogue: asking for its restocking must not lose the report's lines.
            Sql($"UPDATE BonSAVArticles SET ReferenceArticle='OLD-9' WHERE rowid=(SELECT MIN(rowid) FROM BonSAVArticles WHERE idBonSAV={first})");
            Pick(app, "ListeMachines", m => true);
            app.Until(() => app.Page is vwBonSAV);
            ((VM_BonSAV)app.Page.BindingContext).OCBonSAVArticles.Single(a => a.ReferenceArticle == "OLD-9").aReappro = true;
            app.Tap("Enregistrer");
            app.Until(() => app.Page is vwAppel);
            // The renamed line is still there, the first report still counts 5 lines, and no
            // restock line is written for the missing article.
            Assert.Equal("OLD-9 5 0", Sql($"SELECT MAX(ReferenceArticle)||' '||COUNT(*)||' '||(SELECT COUNT(*) FROM SYMETIX_M2M_DMDREAPLIG) FROM BonSAVArticles WHERE idBonSAV={first}"));

            // A save that fails half-way (here the restocking table is gone) is told, and the page stays.
            Host.RunPending();
            Pick(app, "ListeMachines", m => true);
            app.Until(() => app.Page is vwBonSAV);
            // Renaming the restock table makes the save fail once the report rows are underway,
            // which raises an "Erreur" alert and keeps the page open.
            Sql("ALTER TABLE SYMETIX_M2M_DMDREAPLIG RENAME TO DMDREAPLIG_OLD");
            Tapped(app, "Enregistrer", "Erreur");
            Assert.IsType<vwBonSAV>(app.Page);
        }
    }
}
