using System.IO;
using SQLite;
using AlteBex.Service;

namespace AlteBex.Droid
{
    /// <summary>
    /// Connexion à la base locale BonsSAV.db, dans le dossier que LanveTra vérifie, envoie et supprime.
    /// Les tables de base et leurs lignes de référence viennent du schéma livré avec l'application
    /// (Assets/BonsSAV.sql) : elles sont créées avec une base nouvelle (fichier absent). Une base
    /// corrompue est laissée telle quelle, pour que LanveTra la signale et que la page de connexion
    /// permette de la réinitialiser.
    /// </summary>
    public class SQLite_Android : ISQLite
    {
        public SQLiteConnection GetConnection()
        {
            string DBFullPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), App.DBName);

            bool isNew = !File.Exists(DBFullPath);
            // Les dates sont stockées en texte (DATETIME(...), LIKE 'yyyy-MM-dd%')
            var cnx = new SQLiteConnection(DBFullPath, storeDateTimeAsTicks: false);

            if (!isNew)
                return cnx;
            string schema;
            using (var reader = new StreamReader(Android.App.Application.Context.Assets.Open("BonsSAV.sql")))
            {
                schema = reader.ReadToEnd();
            }
            foreach (string req in schema.Split(';'))
            {
                if (req.Trim() != "")
                    cnx.Execute(req);
            }
            return cnx;
        }
    }
}
