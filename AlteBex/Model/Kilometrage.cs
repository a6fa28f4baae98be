using SQLite;

namespace AlteBex.Model
{
    class Kilometrage
    {
        /// <summary>
        /// Keyed by date, so a second entry for the same day conflicts instead of adding a row.
        /// </summary>
        [PrimaryKey, NotNull]
        public string date { get; set; }//clé primaire on ne peut saisir qu'un kilométrage par jour
    
        public int kilometrage { get; set; }
        public string StatutSynchro { get; set; }
    }
}
