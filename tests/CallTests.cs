/*
 * Drives the app through its call screens from start to finish. Each test publishes rows on the
 * Démonstration server. Start then logs in a new technician and answers the login reminders. After
 * that the test taps buttons, picks list items and answers alerts through AppSession and Host.
 * Call, Bon and Catalogue build the XML rows. Back returns to a page and runs pending host work,
 * and Open returns the view model of a call page. Assertions read both the view models bound to
 * the pages and the local database through Sql, so each step checks what is shown and what is
 * stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlteBex.Model;
using AlteBex.View;
using AlteBex.ViewModel;
using AndroidStub;
using Xamarin.Forms;
using Xunit;
using RadioGroup = XLabs.Forms.Controls.BindableRadioGroup;
using static Tests.AppSession;

namespace Tests
{
    // State screen, call lists, call page, toolbar back. Data from the back-office stand-in on the
    // "Démonstration" server, whose shared check-list file only these tests use.
    public class CallTests
    {
        /// <summary>
        /// Root of the Démonstration server. Publish and Start pass it to BackOffice with --root,
        /// so the rows and the account go to that server.
        /// </summary>
        internal const string Demo = "/tmp/bonssav-ftp/ftp-demo.example";
        /// <summary>
        /// Today in yyyy-MM-dd form. Call writes it into DateCreation and, with a midnight time,
        /// into DateIntervention.
        /// </summary>
        internal static readonly string Today = DateTime.Now.ToString("yyyy-MM-dd");

        /// <summary>
        /// One Appels row. Every call gets the same address, which the map check of the new-call
        /// test expects, and Deplacement -1.
        /// </summary>
        internal static string Call(int id, string client, string date) => $"<Appels><CallID>{id}</CallID><NomClient>{client}</NomClient><Lieu>3 rue des Lilas Lyon</Lieu>"
            + $"<DateCreation>{date}</DateCreation><DateIntervention>{date} 00:00:00</DateIntervention><Deplacement>-1</Deplacement></Appels>";

        /// <summary>
        /// A BonsSAV report with its BonSAVMachine line. The sync status given here decides the
        /// call's state list: the count test expects "Nouveau" under A traiter and "Envoyé" under
        /// sent.
        /// </summary>
        static string Bon(int id, int call, string statut, string serie) => $"<BonsSAV><Id>{id}</Id><CallID>{call}</CallID><StatutSynchro>{statut}</StatutSynchro><StatutIntervention>2</StatutIntervention>"
            + $"<StatutMachine>2</StatutMachine><IdTypeTravaux>-1</IdTypeTravaux></BonsSAV><BonSAVMachine><IdBonSAV>{id}</IdBonSAV><NoSerie>{serie}</NoSerie><EtatCompteur>Présent</EtatCompteur></BonSAVMachine>";

        /// <summary>
        /// Two machines and two articles. The new-call test reaches SN-100 by typing SN-1 into the
        /// serial search.
        /// </summary>
        internal const string Catalogue = "<Machines><NoSerie>SN-100</NoSerie><Nom>Compresseur A</Nom></Machines><Machines><NoSerie>SN-200</NoSerie><Nom>Four B</Nom></Machines>"
            + "<Articles><Reference>REF-1</Reference><Designation>Filtre</Designation></Articles><Articles><Reference>REF-2</Reference><Designation>Courroie</Designation></Articles>";

        // 2001 without report, 2002 report "Nouveau", 2003 one report sent and one in error, 2004 sent, 2005 archived.
        static readonly string Restore = Call(2001, "Boulangerie Martin", "2025-03-01") + Call(2002, "Garage Durand", "2025-03-02") + Bon(902, 2002, "Nouveau", "SN-2")
            + Call(2003, "Hôtel Dumas", "2025-03-03") + Bon(931, 2003, "Envoyé", "SN-31") + Bon(932, 2003, "ERR: refusé", "SN-32")
            + Call(2004, "Mairie de Bron", "2025-03-04") + Bon(904, 2004, "Envoyé", "SN-4") + Call(2005, "Pharmacie Roux", "2025-03-05") + Bon(905, 2005, "Ok", "SN-5");

        /// <summary>
        /// Comma-joined call ids in list order, such as "2002,2001". This is the form the list
        /// assertions compare, and an empty list gives "".
        /// </summary>
        static string Ids(IEnumerable<Appels> calls) => string.Join(",", calls.Select(a => a.CallID));

        /// <summary>
        /// Writes the rows to a data file and publishes it for the login on the Démonstration root,
        /// under a type such as RESTORE or APPELS.
        /// </summary>
        internal static void Publish(string login, string type, string rows) => BackOffice("--root", Demo, "publish", login, type, DataFile(rows));

        /// <summary>Publishes the data, starts the app on the "Démonstration" server without AutoSync, logs in (first download) and answers the reminders.</summary>
        internal static AppSession Start(params string[] typeAndRows)
        {
            string login = AppSession.NewLogin();
            // Arguments come as type/rows pairs, so Start("RESTORE", Restore) publishes one file.
            // An odd count throws on the missing rows.
            for (int i = 0; i < typeAndRows.Length; i += 2) Publish(login, typeAndRows[i], typeAndRows[i + 1]);
            var app = new AppSession();
            app.Tap("Paramètres");
            app.Until(() => app.Page is LoginParametrage);
            // Server and AutoSync are set on the settings page before the first login. This way
            // the login downloads from the Démonstration server, and with AutoSync off the
            // background tick leaves the data alone.
            app.Named<Picker>("pkServeur").SelectedItem = "Démonstration";
            app.Named<XLabs.Forms.Controls.CheckBox>("AutoSync").Checked = false;
            Back<Login>(app);
            // The account is created on the same root. Its password is the one Type enters below.
            AppSession.BackOffice("--root", Demo, "params", login, "secret", "Jean Dupont", "12", "1", "100");
            app.Type(login, "secret");
            app.Tap("Connexion");
            // Logging in downloads the data, then shows the state screen with at least one
            // ATTENTION ! reminder. The first download is given up to 60 seconds.
            app.Until(() => app.Page is EcranSelectionEtatsAppels && Host.PendingAlerts.Any(a => a.Title == "ATTENTION !"), 60000);
            Host.RunPending();
            while (Host.PendingAlerts.Any(a => a.Title == "ATTENTION !")) Host.Answer(true);
            return app;
        }

        /// <summary>Toolbar back, then waits for the page it leads to.</summary>
        internal static void Back<T>(AppSession app)
        {
            // The host's Home key serves as the toolbar back. RunPending then runs the work queued
            // by the page it arrives on.
            Host.PressHome();
            app.Until(() => app.Page is T);
            Host.RunPending();
        }

        /// <summary>Taps the item of a named list, as the user does.</summary>
        internal static void Pick(AppSession app, string list, Func<dynamic, bool> which)
        {
            var view = app.Named<ListView>(list);
            // Setting SelectedItem fires the list's selection as a tap does. First throws if
            // nothing matches, so a missing call fails the test here.
            view.SelectedItem = view.ItemsSource.Cast<object>().First(x => which(x));
        }

        internal static VM_Appel_et_ListeAppels Open(AppSession app, string list, int callId)
        {
            Pick(app, list, c => c.CallID == callId);
            app.Until(() => app.Page is vwAppel);
            // The call page is bound to the same view model type that holds the call lists. A test
            // can therefore read both the call and the lists (as the outbox check does) from the
            // returned object.
            return (VM_Appel_et_ListeAppels)app.Page.BindingContext;
        }

        internal static string Tapped(AppSession app, string button, string title, string answer = null)
        {
            // Returns the message of the alert with the given title, answered with answer, so
            // callers can compare refusal texts.
            app.Tap(button);
            return app.Alert(title, answer).Message;
        }

        [Fact]
        public void StateScreenCountsEachStateOpensItsNinePagesAndAsksBeforeClosing()
        {
            using var app = Start("RESTORE", Restore);
            var vm = (VM_EcranSelectionEtatsAppels)app.Page.BindingContext;
            // The first six entries are state-button labels with the count in parentheses, and the
            // last three are fixed texts. One array thus serves both the count check and the taps.
            var buttons = new[] { vm.tATraiter, vm.tBoiteDEnvoi, vm.tElementEnvoye, vm.tenErreur, vm.tArchives, vm.tTout, "Remontées sociales", "Réappros stock", "Réappros spécifiques" };
            // 2003 has a report in error: it is not counted as sent.
            Assert.Equal("A Traiter  (2)|Boîte d'envoi  (0)|Éléments envoyés  (1)|En erreur  (1)|Archives  (1)|Tout  (5)", string.Join("|", buttons.Take(6)));
            // Buttons 0 to 5 open the tabbed call list on the tab with the same index; for
            // example, Archives (4) opens tab 4. Button 6 opens the social menu, and 7 and 8 open
            // the restocking state screen.
            for (int i = 0; i < 9; i++)
            {
                app.Tap(buttons[i]);
                app.Until(() => !(app.Page is EcranSelectionEtatsAppels));
                if (app.Page is ListeAppels tabs)
                    Assert.Equal(i, tabs.Children.IndexOf(tabs.CurrentPage));
                else
                    Assert.IsType(i == 6 ? typeof(vwMenuSocial) : typeof(vwEcranSelectionEtatDemandeReappro), app.Page);
                Back<EcranSelectionEtatsAppels>(app);
            }
            // Answering Non keeps the app running; only Oui kills it.
            Tapped(app, "Fermer l'application", "Confirmation de fermeture", "Non");
            Assert.False(app.Killed);
            Tapped(app, "Fermer l'application", "Confirmation de fermeture", "Oui");
            Assert.True(app.Killed);
        }

        [Fact]
        public void CallListsHoldTheirCallsNarrowByDateClientAndSerialAndOpenEditableOnlyWhereAllowed()
        {
            using var app = Start("RESTORE", Restore);
            // Tab labels have two spaces before the count, so the tap text must match exactly.
            app.Tap("Tout  (5)");
            app.Until(() => app.Page is ListeAppels);
            var l = (VM_Appel_et_ListeAppels)app.Page.BindingContext;
            // Each list is compared with the highest call id first. 2003 appears only in the error
            // list, not among the sent ones.
            Assert.Equal(new[] { "2002,2001", "", "2004", "2003", "2005", "2005,2004,2003,2002,2001" },
                new[] { l.AppelsATraiter, l.BoiteDEnvoi, l.AppelsElementsEnvoyes, l.AppelsSynchroEnErreur, l.AppelsArchive, l.AppelsTout }.Select(Ids));
            // Each search bar filters only its own list. The error list's client bar also finds
            // 2003 by its number. The archive date search for 2004's day finds nothing, because
            // 2004 is not archived. SN-3 finds 2003 through SN-31 and SN-32.
            foreach (var (bar, text, list, ids) in new (string, string, Func<IEnumerable<Appels>>, string)[] { ("SBaTraiternomCli", "garage", () => l.AppelsATraiter, "2002"),
                ("SBaTraiterdateInter", "2025-03-01", () => l.AppelsATraiter, "2001"), ("SBsynchroenerreurnomCli", "2003", () => l.AppelsSynchroEnErreur, "2003"),
                ("SBarchivedateInter", "2025-03-04", () => l.AppelsArchive, ""), ("SBtoutnoSerie", "SN-3", () => l.AppelsTout, "2003") })
            {
                app.Named<SearchBar>(bar).Text = text;
                Assert.Equal(ids, Ids(list()));
                // Clearing each bar restores its list, which the full-list count after the loop
                // confirms.
                app.Named<SearchBar>(bar).Text = "";
            }
            Assert.Equal(5, l.AppelsTout.Count);

            // Editable from "A traiter" and "En erreur" only, whatever was opened before; a call of the full list is in no state of its own.
            foreach (var (list, id, editable, type) in new[] { ("ListeElementsEnvoyes", 2004, false, "Elément envoyé"), ("MyListeAppels", 2002, true, "A Valider"),
                ("ListeEnErreur", 2003, true, "En erreur"), ("ListeArchives", 2005, false, "Archives"), ("ListeTout", 2001, false, "") })
            {
                var call = Open(app, list, id);
                // One tuple checks the id, editability, type label, send button (hidden only for
                // Archives) and the Déplacement radio group. The group is enabled exactly when the
                // call is editable.
                Assert.Equal((id, editable, type, type != "Archives", editable), (call.CallID, call.IsNotReadOnly, call.TypeBon, call.IsBoutonEnvoieVisible, app.Named<RadioGroup>("RadioGroupDeplacement").IsEnabled));
                Back<ListeAppels>(app);
            }
        }

        [Fact]
        public void NewCallGoesFromATraiterThroughASavedReportToTheOutbox()
        {
            // Two new calls plus the catalogue: A traiter starts at 2, and the report page can
            // find machines.
            using var app = Start("APPELS", Call(1001, "Boulangerie Martin", Today) + Call(1002, "Garage Durand", Today), "ARTICLES", Catalogue);
            app.Tap("A Traiter  (2)");
            app.Until(() => app.Page is ListeAppels);
            var call = Open(app, "MyListeAppels", 1001);
            // Console.Out is swapped only around the tap, because opening the map shows up as an
            // [OPENURI] console line. Spaces in the address become + in the query.
            var (console, output) = (Console.Out, new StringWriter());
            Console.SetOut(output);
            var address = app.Named<Label>("lLieu");
            ((TapGestureRecognizer)address.GestureRecognizers[0]).SendTapped(address);
            Console.SetOut(console);
            Assert.Contains("[OPENURI] https://maps.google.com/?q=3+rue+des+Lilas+Lyon", output.ToString());

            // Début has to be confirmed before a machine can be added.
            Tapped(app, "Début", "Confirmation de statut", "Oui");
            app.Tap("Ajouter une machine");
            app.Until(() => app.Page is vwBonSAV);
            var report = (VM_BonSAV)app.Page.BindingContext;
            // The expected id is built as digits and then parsed: 1, six date digits and 1201 give
            // an 11-digit long.
            Assert.Equal(long.Parse("1" + DateTime.Now.ToString("yyMMdd") + "1201"), report.MonModeleBonSAV.Id); // société, day, technician, rank
            app.Named<SearchBar>("SBnoSerie").Text = "SN-1";
            // Typing SN-1 narrows the serial list to SN-100, since SN-200 does not contain it, so
            // the first item is that machine.
            Pick(app, "ListeNoSerie", m => true);
            app.Named<Entry>("EnbHmachine").Text = "1250";
            app.Named<Entry>("Moh").Text = "1";
            app.Named<Picker>("InterventionPicker").SelectedIndex = 1;
            app.Named<Picker>("MachinePicker").SelectedIndex = 1;
            app.Tap("Enregistrer");
            app.Until(() => app.Page is vwAppel);
            Host.RunPending();
            // The report line shows the serial, the name taken from the catalogue and the status
            // Nouveau.
            Assert.Equal("SN-100 Compresseur A Nouveau", string.Join(",", call.PresResumeMachine.Select(m => m.NoSerie + " " + m.Designation + " " + m.StatutSynchro)));

            Tapped(app, "Fin", "Confirmation de statut", "Oui");
            app.Named<Entry>("hdep").Text = "08:00";
            app.Named<Entry>("hfin").Text = "10:30";
            // Item 1 of the Déplacement group is stored as 1, as the query below expects.
            app.Named<RadioGroup>("RadioGroupDeplacement").Items[1].Checked = true;
            app.Tap("Envoyer");
            app.Until(() => app.Page is ListeAppels);
            Host.RunPending();
            // Sending moves 1001 from A traiter to the outbox, and 1002 stays.
            Assert.Equal(("1002", "1001"), (Ids(call.AppelsATraiter), Ids(call.BoiteDEnvoi)));
            // The report, its times and its Déplacement are stored as A envoyer. The log holds
            // both status presses, and the day's clocking takes the start time shown on the call
            // page.
            Assert.Equal("A envoyer 08:00 10:30 1", Sql("SELECT b.StatutSynchro||' '||HArrivee||' '||HDepart||' '||Deplacement FROM Appels a JOIN BonsSAV b ON b.CallID=a.CallID"));
            Assert.Equal("Début d'intervention,Fin d'intervention", Sql("SELECT GROUP_CONCAT(typeBouton) FROM SYMETIX_M2M_LOG_ETAT_APPEL WHERE numAppel=1001 AND StatutSynchro='A envoyer'"));
            Assert.Equal(call.lStatutDeb.Text + " A envoyer", Sql("SELECT hDebutInter||' '||StatutSynchro FROM SYMETIX_M2M_POINTAGE WHERE date='" + DateTime.Now.ToString("dd/MM/yyyy") + "'"));
            Back<EcranSelectionEtatsAppels>(app);
            var states = (VM_EcranSelectionEtatsAppels)app.Page.BindingContext;
            // The state screen counts follow: one call left to handle and one in the outbox.
            Assert.Equal(("A Traiter  (1)", "Boîte d'envoi  (1)"), (states.tATraiter, states.tBoiteDEnvoi));
        }

        [Fact]
        public void CallPageRefusesStatusButtonsOutOfOrderAndIncompleteSendsAndDeletesAReport()
        {
            Environment.SetEnvironmentVariable("ANDROID_LOCALE", "en-US"); // a month-first device
            using var app = Start("RESTORE", Restore);
            // Cleared right after Start, so the locale applies to this session only, and the dates
            // typed later are in day-first form.
            Environment.SetEnvironmentVariable("ANDROID_LOCALE", null);
            app.Tap("A Traiter  (2)");
            app.Until(() => app.Page is ListeAppels);
            var call = Open(app, "MyListeAppels", 2002);
            // Before Début, every other action is refused with its own message under Attention !.
            foreach (var (button, message) in new[] { ("Pause", "L'appel n'est pas démarré ou est déjà terminé."), ("Fin", "L'appel n'est pas démarré."),
                ("Ajouter une machine", "Cet appel n'a pas encore été démarré !"), ("Envoyer", "Cet appel n'est pas clôturé.") })
                Assert.Equal(message, Tapped(app, button, "Attention !"));
            Tapped(app, "Début", "Confirmation de statut", "Non");
            // Answering Non writes no status log.
            Assert.Equal("0", Sql("SELECT COUNT(*) FROM SYMETIX_M2M_LOG_ETAT_APPEL"));
            Tapped(app, "Début", "Confirmation de statut", "Oui");
            Tapped(app, "Pause", "Confirmation de statut", "Oui");
            Assert.Equal("L'appel est actuellement en pause.", Tapped(app, "Début", "Attention !"));
            Tapped(app, "Reprise", "Confirmation de statut", "Oui");
            // Reprise is logged as En cours and sets the call's statutIntervention to En cours.
            // Ordering by idLog keeps the press order.
            Assert.Equal("Début d'intervention,En pause,En cours En cours", Sql("SELECT GROUP_CONCAT(typeBouton) FROM (SELECT typeBouton FROM SYMETIX_M2M_LOG_ETAT_APPEL ORDER BY idLog)")
                + " " + Sql("SELECT statutIntervention FROM Appels WHERE CallID=2002"));
            Back<ListeAppels>(app);
            Open(app, "MyListeAppels", 2001);
            // While 2002 is started, no other call can be started.
            Assert.Equal("Un appel est déjà ouvert !", Tapped(app, "Début", "Attention !"));
            Back<ListeAppels>(app);
            Open(app, "MyListeAppels", 2002);
            Tapped(app, "Fin", "Confirmation de statut", "Oui");

            app.Named<Entry>("DateIntervention").Text = "01/01/2020";
            // Maintenant replaces the typed date with today and sets the start time to the app's
            // current hour.
            app.Tap("Maintenant");
            Assert.Equal((DateTime.Now.ToString("dd/MM/yyyy"), AlteBex.modAlteBex.getHeure()), (call.DateIntervention, call.PresHeureDebut.Text));
            app.Named<Entry>("DateIntervention").Text = "25/03/2025";
            app.Named<Entry>("hfin").Text = call.PresHeureDebut.Text;
            // Envoyer validates in this order: an end time equal to the start, then an end time
            // like 9h30, then a missing Déplacement, and finally no machine.
            Assert.Equal("Heure de fin d'intervention égale à l'heure de départ", Tapped(app, "Envoyer", "Enregistrement impossible"));
            app.Named<Entry>("hdep").Text = "10:00";
            app.Named<Entry>("hfin").Text = "9h30";
            Assert.Equal("L'heure de fin d'intervention est incorrecte", Tapped(app, "Envoyer", "Enregistrement impossible"));
            app.Named<Entry>("hfin").Text = "11:00";
            Assert.Equal("Veuillez renseigner le champ \"Déplacement\".", Tapped(app, "Envoyer", "Enregistrement impossible"));
            app.Named<RadioGroup>("RadioGroupDeplacement").Items[0].Checked = true;
            foreach (string answer in new[] { "Non", "Oui" })
            {
                // The delete command takes the report id. The first confirmation is refused and
                // keeps the report; the second removes it and its machine line.
                call.PresResumeMachine.Single().c_suppr.Execute(902L);
                app.Alert("Confirmation de suppression", answer);
            }
            Assert.Equal((0, "0"), (call.PresResumeMachine.Count, Sql("SELECT (SELECT COUNT(*) FROM BonsSAV WHERE Id=902)+(SELECT COUNT(*) FROM BonSAVMachine WHERE IdBonSAV=902)")));
            Assert.Equal("Aucune machine de renseignée.", Tapped(app, "Envoyer", "Enregistrement impossible"));
        }

        [Fact]
        public void ToolbarBackAsksTheReportClockingAndRestockingPagesAsTheyDecide()
        {
            using var app = Start("RESTORE", Restore);
            app.Tap("Tout  (5)");
            app.Until(() => app.Page is ListeAppels);
            // One report of an editable call (2002) and one of a sent call (2004).
            foreach (var (list, id) in new[] { ("MyListeAppels", 2002), ("ListeElementsEnvoyes", 2004) })
            {
                Open(app, list, id);
                Pick(app, "ListeMachines", m => true);
                app.Until(() => app.Page is vwBonSAV);
                if (id == 2002) // editable: asks; read-only: nothing to lose
                {
                    Assert.True(Host.PressHome());
                    app.Alert("Confirmation", "Non");
                    Assert.IsType<vwBonSAV>(app.Page);
                    Host.PressHome();
                    app.Alert("Confirmation", "Oui");
                }
                else
                    Host.PressHome();
                // For the read-only report, Home leaves at once without an alert.
                app.Until(() => app.Page is vwAppel);
                Back<ListeAppels>(app);
            }
            Back<EcranSelectionEtatsAppels>(app);
            app.Tap("Remontées sociales");
            app.Until(() => app.Page is vwMenuSocial);
            app.Tap("Temps de travail");
            app.Until(() => app.Page is vwPointage);
            Host.RunPending();
            // Changing the start-of-day time makes leaving the clocking page ask for confirmation.
            app.Named<TimePicker>("tpHeureDebutJournee").Time = new TimeSpan(7, 30, 0);
            Host.PressHome();
            app.Alert("Confirmation", "Non");
            Assert.IsType<vwPointage>(app.Page);
            Host.PressHome();
            app.Alert("Confirmation", "Oui");
            app.Until(() => app.Page is vwMenuSocial);
            Back<EcranSelectionEtatsAppels>(app);
            app.Tap("Réappros stock");
            app.Until(() => app.Page is vwEcranSelectionEtatDemandeReappro);
            ((IButtonController)app.Named<Button>("bAValider")).SendClicked();
            app.Until(() => app.Page is vwCreationListeDemandeReappro);
            // The restocking creation page goes back to its state screen without a confirmation
            // alert.
            Assert.True(Host.PressHome());
            app.Until(() => app.Page is vwEcranSelectionEtatDemandeReappro);
        }
    }
}
