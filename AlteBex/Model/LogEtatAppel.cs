/*
 * Log of a technician's button press on a call and its time. It is keyed by numAppel, so there is
 * one row per call number.
 */
using SQLite;

namespace AlteBex.Model
{
    class LogEtatAppel
    {
        [PrimaryKey,NotNull]
        public int numAppel { get; set; }//clé primaire
        public string loginTech { get; set; }
        public string typeBouton { get; set; }
        public string heureAppuie { get; set; }
        public int idLog { get; set; }
        public string StatutSynchro { get; set; }
    }
}
