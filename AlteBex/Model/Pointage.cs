/*
 * Daily time-sheet row keyed by the date string, so there is one row per date. The starts and ends
 * of the day, the intervention, three numbered pauses and one unnumbered pause are stored as
 * strings. hReels is an integer and StatutSynchro holds a sync state.
 */
using System;
using SQLite;

namespace AlteBex.Model
{
    class Pointage
    {
        [PrimaryKey,NotNull]
        public string date { get; set; }
        public string hDebutInter { get; set; }
        public string hFinInter { get; set; }
        public string hDebutPause1 { get; set; }
        public string hDebutPause2 { get; set; }
        public string hDebutPause3 { get; set; }
        public string hDebutJournee { get; set; }
        public string hFinPause1 { get; set; }
        public string hFinPause2 { get; set; }
        public string hFinPause3 { get; set; }
        public string hFinJournee { get; set; }
        public string hDebutPause { get; set; }
        public string hFinPause { get; set; }
        public string StatutSynchro { get; set; }
        public Int32 hReels { get; set; }
    }
}
