/*
 * Drives the restocking screens through an AppSession and feeds or checks the back office with
 * BackOffice publish, read and ack calls. Start publishes a catalogue (machine M1, articles P100
 * and P12) for a fresh login and resets LanveTra's static FileNameHKACK before logging in. Pick
 * and Open run pending UI work after each step, so lists and button counts are current when read.
 * The tests cover a request made on the device and sent, downloaded requests with their states,
 * refusals in Add and Envoyer, and a request in error that is corrected and sent again.
 */
using System.Linq;
using AlteBex.Model;
using AlteBex.View;
using Xamarin.Forms;
using Xunit;
using static Tests.AppSession;

namespace Tests
{
    // Restocking requests, from the state screen to the back office.
    public class RestockTests
    {
        /// <summary>
        /// The catalogue is published before the session exists, so the downloads at login bring it
        /// in.
        /// </summary>
        static AppSession Start(string login)
        {
            AppSession.BackOffice("publish", login, "ARTICLES", DataFile("<Machines><NoSerie>M1</NoSerie><Nom>Presse</Nom></Machines>"
                + "<Articles><Reference>P100</Reference><Designation>Filtre</Designation><StockVeh>4</StockVeh></Articles>"
                + "<Articles><Reference>P12</Reference><Designation>Joint</Designation><StockVeh>1</StockVeh></Articles>"));
            // a new process: LanveTra names the downloads after the first login it sees
            typeof(SylaTor.LanveTra).GetField("FileNameHKACK", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, "");
            var app = new AppSession();
            app.LogIn(login);
            return app;
        }

        /// <summary>
        /// Setting SelectedItem acts like a tap, and RunPending then runs the handlers it queued.
        /// </summary>
        static void Pick(AppSession app, string list, object item)
        {
            app.Named<ListView>(list).SelectedItem = item;
            AndroidStub.Host.RunPending();
        }

        static void Add(AppSession app, string reference, string quantity)
        {
            app.Named<SearchBar>("SBdemande").Text = reference;
            // The filtered list can hold several articles, so the one whose reference matches
            // exactly is picked.
            Pick(app, "DemandeFiltre", app.Named<ListView>("DemandeFiltre").ItemsSource.Cast<Articles>().First(a => a.Reference == reference));
            app.Named<Entry>("SBQuantiteDemande").Text = quantity;
            app.Tap("Ajouter");
        }

        /// <summary>
        /// Reads a public property by name, for list items whose type the test does not refer to.
        /// </summary>
        static object Prop(object o, string name) => o.GetType().GetProperty(name).GetValue(o);

        /// <summary>
        /// Waits until the current page has type T, flushes pending UI work and returns the page.
        /// </summary>
        static T Open<T>(AppSession app, string button) where T : Page
        {
            app.Tap(button);
            app.Until(() => app.Page is T);
            AndroidStub.Host.RunPending();
            return (T)app.Page;
        }

        [Fact]
        public void RequestCreatedOnTheDeviceReachesTheBackOffice()
        {
            // Each test uses a new login, so back-office data published or read for one test does
            // not mix with another's.
            string login = AppSession.NewLogin();
            using var app = Start(login);
            Open<vwEcranSelectionEtatDemandeReappro>(app, "Réappros stock");
            Open<vwCreationListeDemandeReappro>(app, "SAISIE EN COURS (0 articles)");
            Add(app, "P100", "3");
            Add(app, "P12", "2");
            var lines = app.Named<ListView>("MyListReappro");
            Assert.Equal(new[] { "P100", "P12" }, lines.ItemsSource.Cast<DemandeReapproArticle>().Select(l => l.ReferenceArticle));
            // The last line, P12, is selected and deleted after confirmation, so only P100 is
            // sent.
            Pick(app, "MyListReappro", lines.ItemsSource.Cast<DemandeReapproArticle>().Last());
            app.Tap("Supprimer");
            app.Alert("Confirmation de suppression", "Oui");
            app.Named<Entry>("eCommentaires").Text = "Urgent";
            app.Tap("Envoyer");
            app.Alert("Informations");
            app.Until(() => app.Page is vwEcranSelectionEtatDemandeReappro);
            AndroidStub.Host.RunPending();
            // The sent request now waits in the outbox, which counts 1.
            Assert.Equal("Boite d'envoi (1)", app.Named<Button>("bBoiteDEnvoi").Text);

            // SendDatas uploads the outbox, and "read" returns the back-office rows as fields
            // joined by " ; ".
            SylaTor.LanveTra.SendDatas();
            string read = BackOffice("read", login);
            Assert.Contains("ReferenceArticle=P100 ; Designation=Filtre ; Quantite=3 ; StatutSynchro=A envoyer", read);
            Assert.Contains("StatutSynchro=A envoyer ; Commentaires=Urgent ; estCommande=0 ; statutDemande=En cours", read);
            Assert.DoesNotContain("P12", read);
        }

        [Fact]
        public void DownloadedRequestsAreCountedListedWithTheirStateAndFullyServedOnesBecomeTraitee()
        {
            string login = AppSession.NewLogin();
            // Format slots: {0} id, {1} comment, {2} estCommande. The line template below takes
            // {0} reference, {1} request id, {2} line id, {3} estCommande and {4} qteRestante.
            string ent = "<SYMETIX_M2M_DMDREAPENT><idDemande>{0}</idDemande><dateDemande>02/01/2025</dateDemande><QuantiteArticles>2</QuantiteArticles>"
                + "<StatutSynchro>Ok</StatutSynchro><Commentaires>{1}</Commentaires><estCommande>{2}</estCommande><statutDemande>En cours</statutDemande></SYMETIX_M2M_DMDREAPENT>";
            string lig = "<SYMETIX_M2M_DMDREAPLIG><ReferenceArticle>{0}</ReferenceArticle><Designation>D</Designation><Quantite>2</Quantite><StatutSynchro>Ok</StatutSynchro>"
                + "<idDemande>{1}</idDemande><idDemandeArticle>{2}</idDemandeArticle><estCommande>{3}</estCommande><qteRestante>{4}</qteRestante></SYMETIX_M2M_DMDREAPLIG>";
            // Request 101 has nothing left on any line, request 102 still has 2 P12 to serve, and
            // request 201 is a specific one (estCommande 1).
            AppSession.BackOffice("publish", login, "DEMANDESREAPPRO", DataFile(string.Format(ent, 101, "Servie", 0) + string.Format(ent, 102, "", 0) + string.Format(ent, 201, "", 1)
                + string.Format(lig, "P100", 101, 1, 0, 0) + string.Format(lig, "P12", 101, 2, 0, 0) + string.Format(lig, "P100", 102, 3, 0, 0)
                + string.Format(lig, "P12", 102, 4, 0, 2) + string.Format(lig, "P12", 201, 5, 1, 0)));
            using var app = Start(login);

            Open<vwEcranSelectionEtatDemandeReappro>(app, "Réappros stock");
            // The stock screen counts only estCommande 0 requests, so 101 and 102 appear only
            // under Archives and Tout.
            Assert.Equal(new[] { "Boite d'envoi (0)", "Eléments envoyés (0)", "En erreur (0)", "Archives (2)", "Tout (2)" },
                new[] { "bBoiteDEnvoi", "bElementEnvoye", "bEnErreur", "bArchives", "bTout" }.Select(b => app.Named<Button>(b).Text));
            var list = Open<vwListeDemandeReappro>(app, "Archives (2)").FindByName<ListView>("MyListReappro");
            var items = list.ItemsSource.Cast<object>().ToList();
            // The list comes as 102 then 101. Request 101 has nothing left to serve, so it shows
            // "Traitée" although its downloaded state is "En cours", while 102 keeps "En cours".
            // The id is read as a long and the count as an int.
            Assert.Equal(new object[] { 102L, 2, "En cours", 101L, 2, "Traitée" }, items.SelectMany(i => new[] { Prop(i, "idDemande"), Prop(i, "QuantiteArticles"), Prop(i, "statutDemande") }));
            Pick(app, "MyListReappro", items[1]);
            app.Until(() => app.Page is vwListeDemandeReapproArticles);
            Assert.Equal("Servie", app.Named<Label>("lCommentaires").Text);
            Assert.Equal(new[] { "P100:0", "P12:0" }, app.Named<ListView>("MyListReappro").ItemsSource.Cast<DemandeReapproArticle>().Select(l => l.ReferenceArticle + ":" + l.qteRestante));

            // Three home presses go back to the calls state screen.
            for (int i = 0; i < 3; i++)
                AndroidStub.Host.PressHome();
            app.Until(() => app.Page is EcranSelectionEtatsAppels);
            // The same screen, opened from "Réappros spécifiques", shows estCommande 1 requests
            // under its own title. The single one, 201, has nothing left and shows "Traitée".
            Open<vwEcranSelectionEtatDemandeReappro>(app, "Réappros spécifiques");
            Assert.Equal("Demandes de réapprovisionement spécifiques", app.Named<Label>("lTitre").Text);
            var specific = Open<vwListeDemandeReappro>(app, "Tout (1)").FindByName<ListView>("MyListReappro").ItemsSource.Cast<object>().Single();
            Assert.Equal("Traitée", Prop(specific, "statutDemande"));
        }

        [Fact]
        public void AddRefusesABadQuantityOrAnUnknownArticleAndSendRefusesAZeroQuantity()
        {
            using var app = Start(AppSession.NewLogin());
            // a report's part flagged for restocking makes an "A valider" line of the stock request being entered
            var parts = new System.Collections.ObjectModel.ObservableCollection<BonSAVArticles> { new BonSAVArticles { ReferenceArticle = "P12", Designation = "Joint", Quantite = 1.5, aReappro = true } };
            ((AlteBex.App)Application.Current).connexionServices.saveBonSAVArticles(parts, 1);
            var screen = Open<vwEcranSelectionEtatDemandeReappro>(app, "Réappros stock");
            // The line flagged from the report already counts in the button text.
            Assert.Equal("SAISIE EN COURS (1 articles)", app.Named<Button>("bAValider").Text);
            Open<vwCreationListeDemandeReappro>(app, "SAISIE EN COURS (1 articles)");
            AndroidStub.Host.PressHome(); // back saves the lines
            // Waits for the same screen instance to come back.
            app.Until(() => app.Page == screen);
            var lines = Open<vwCreationListeDemandeReappro>(app, "SAISIE EN COURS (1 articles)").LignesDeLaDemande;
            Assert.Equal("P12", Assert.Single(lines).ReferenceArticle);
            // The decimal quantity 1.5 survives the save and reload.
            Assert.Equal(1.5, lines[0].Quantite);

            // "deux" is not a number, so an ATTENTION alert is raised and no line is added.
            Add(app, "P100", "deux");
            app.Alert("ATTENTION !");
            app.Named<SearchBar>("SBdemande").Text = "P100";
            Pick(app, "DemandeFiltre", app.Named<ListView>("DemandeFiltre").ItemsSource.Cast<Articles>().Single());
            // the article leaves the catalogue once picked
            ((AlteBex.App)Application.Current).connexionServices.Execute("DELETE FROM Articles WHERE Reference = 'P100'");
            app.Named<Entry>("SBQuantiteDemande").Text = "2";
            app.Tap("Ajouter");
            // The picked article no longer exists, so the line is refused and the list still holds
            // one line.
            app.Alert("ATTENTION !");
            Assert.Single(lines);

            Add(app, "P12", "0");
            // Adding P12 again sets the quantity of the existing P12 line, to 0, instead of adding
            // a second line.
            Assert.Equal(0, Assert.Single(lines).Quantite);
            Pick(app, "MyListReappro", lines[0]);
            app.Tap("Supprimer");
            // "Non" keeps the line.
            app.Alert("Confirmation de suppression", "Non");
            app.Tap("Envoyer");
            // A zero quantity blocks sending: the page stays, no request header is written and the
            // line is still "A valider".
            app.Alert("ATTENTION !");
            Assert.IsType<vwCreationListeDemandeReappro>(app.Page);
            Assert.Equal("0|A valider", Sql("SELECT (SELECT COUNT(*) FROM SYMETIX_M2M_DMDREAPENT) || '|' || GROUP_CONCAT(StatutSynchro) FROM SYMETIX_M2M_DMDREAPLIG"));
        }

        [Fact]
        public void ARequestInErrorOpensForCorrectionKeepsItsCommentOnBackAndIsSentAgain()
        {
            string login = AppSession.NewLogin();
            using var app = Start(login);
            Open<vwEcranSelectionEtatDemandeReappro>(app, "Réappros spécifiques");
            Open<vwCreationListeDemandeReappro>(app, "SAISIE EN COURS (0 articles)");
            Add(app, "P100", "3");
            app.Tap("Envoyer");
            app.Alert("Informations");
            SylaTor.LanveTra.SendDatas();
            // The back office acknowledges with an error text, and ScanDownloadAndRunDataUpdate
            // brings that state to the device. The wait uses ?. because the button is missing
            // until the screen has loaded.
            BackOffice("ack", login, "Erreur : référence bloquée");
            SylaTor.LanveTra.ScanDownloadAndRunDataUpdate();
            app.Until(() => app.Named<Button>("bEnErreur")?.Text == "En erreur (1)");

            var list = Open<vwListeDemandeReappro>(app, "En erreur (1)").FindByName<ListView>("MyListReappro");
            long id = (long)Prop(list.ItemsSource.Cast<object>().Single(), "idDemande");
            Pick(app, "MyListReappro", list.ItemsSource.Cast<object>().Single());
            app.Until(() => app.Page is vwCreationListeDemandeReappro);
            var page = (vwCreationListeDemandeReappro)app.Page;
            app.Named<Entry>("eCommentaires").Text = "Remplacer par P12";
            page.LignesDeLaDemande[0].Commentaires = "bloquée";
            // Going back saves both the request comment and the line comment.
            AndroidStub.Host.PressHome();
            app.Until(() => app.Page is vwListeDemandeReappro);
            Assert.Equal("Remplacer par P12|bloquée", Sql("SELECT E.Commentaires || '|' || L.Commentaires FROM SYMETIX_M2M_DMDREAPENT E JOIN SYMETIX_M2M_DMDREAPLIG L ON L.idDemande = E.idDemande"));

            Pick(app, "MyListReappro", list.ItemsSource.Cast<object>().Single());
            // Reopening builds a new page instance, so the wait skips the old one.
            app.Until(() => app.Page is vwCreationListeDemandeReappro && app.Page != page);
            Assert.Equal("Remplacer par P12", app.Named<Entry>("eCommentaires").Text);
            ((vwCreationListeDemandeReappro)app.Page).LignesDeLaDemande[0].Quantite = 1.5;
            app.Tap("Envoyer");
            app.Alert("Informations");
            // The request is resent under the same id, both statuses become "A envoyer", and
            // qteRestante follows the new quantity, 1.5.
            Assert.Equal(id + "|A envoyer|A envoyer|1.5|1.5", Sql("SELECT E.idDemande || '|' || E.StatutSynchro || '|' || L.StatutSynchro || '|' || L.Quantite || '|' || L.qteRestante FROM SYMETIX_M2M_DMDREAPENT E JOIN SYMETIX_M2M_DMDREAPLIG L ON L.idDemande = E.idDemande"));
        }
    }
}
