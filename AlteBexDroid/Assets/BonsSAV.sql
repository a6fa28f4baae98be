-- Base initiale de l'application (BonsSAV.db) : tables de base et lignes de référence, créées par SQLite_Android quand elles manquent. CheckInstall ajoute le reste.
CREATE TABLE IF NOT EXISTS Appels (CallID INTEGER PRIMARY KEY NOT NULL, NomClient TEXT, Contact TEXT, Telephone TEXT, Lieu TEXT, Origine TEXT, TypeProbleme TEXT, TypeAppel TEXT, FileAttente TEXT, Sujet TEXT, Remarques TEXT, DateCreation TEXT, Priorite TEXT, Status TEXT, Deplacement INTEGER, HArrivee TEXT, HDepart TEXT, DateIntervention TEXT, Queue TEXT, statutIntervention TEXT);
CREATE TABLE IF NOT EXISTS BonsSAV (Id INTEGER PRIMARY KEY, CallID INTEGER, Observation TEXT, StatutSynchro TEXT, StatutIntervention INTEGER, StatutMachine INTEGER, InfosInternes TEXT, Superviser INTEGER, IdTypeTravaux INTEGER);
CREATE TABLE IF NOT EXISTS BonSAVArticles (idBonSAV INTEGER, ReferenceArticle TEXT, Designation TEXT, Quantite REAL, aReappro INTEGER);
CREATE TABLE IF NOT EXISTS BonSAVMachine (IdBonSAV INTEGER, NoSerie TEXT, Designation TEXT, Moh INTEGER, Mom INTEGER, NbHeures REAL, EtatCompteur TEXT);
CREATE TABLE IF NOT EXISTS BonSAVTravaux (idBonSAV INTEGER, idTravaux INTEGER);
CREATE TABLE IF NOT EXISTS BonSAVTypeVisite (idBonSAV INTEGER, idTypeVisites INTEGER);
CREATE TABLE IF NOT EXISTS Articles (Reference TEXT PRIMARY KEY, Designation TEXT, StockVeh INTEGER);
CREATE TABLE IF NOT EXISTS Machines (NoSerie TEXT PRIMARY KEY, Nom TEXT);
CREATE TABLE IF NOT EXISTS Societe (Id INTEGER PRIMARY KEY AUTOINCREMENT, Nom TEXT, Tel TEXT, Fax TEXT);
CREATE TABLE IF NOT EXISTS Travaux (Id INTEGER PRIMARY KEY, Libelle TEXT);
CREATE TABLE IF NOT EXISTS TypeVisites (Id INTEGER PRIMARY KEY, Libelle TEXT);
CREATE TABLE IF NOT EXISTS StatutsIntervention (id INTEGER PRIMARY KEY AUTOINCREMENT, libelle TEXT);
CREATE TABLE IF NOT EXISTS StatutsMachine (id INTEGER PRIMARY KEY AUTOINCREMENT, libelle TEXT);
CREATE TABLE IF NOT EXISTS TravailTypeVisite (IdBonSAV INTEGER, idTypeVisites INTEGER);
INSERT OR IGNORE INTO StatutsIntervention (id, libelle) VALUES (0, 'Non renseigné'), (1, 'En cours'), (2, 'Terminée'), (3, 'En attente de pièces'), (4, 'Devis à établir'), (5, 'Non réalisée');
INSERT OR IGNORE INTO StatutsMachine (id, libelle) VALUES (0, 'Non renseigné'), (1, 'En fonctionnement'), (2, 'En panne'), (3, 'Fonctionnement dégradé'), (4, 'Arrêtée'), (5, 'Hors service'), (6, 'A remplacer');
INSERT OR IGNORE INTO TypeVisites (Id, Libelle) VALUES (1, 'Dépannage'), (2, 'Entretien'), (3, 'Devis'), (4, 'Mise en service');
INSERT OR IGNORE INTO Travaux (Id, Libelle) VALUES (1, 'Diagnostic'), (2, 'Réglages'), (3, 'Remplacement de pièces'), (4, 'Nettoyage'), (5, 'Essais');
