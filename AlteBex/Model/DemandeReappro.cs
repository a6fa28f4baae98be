/*
 * Restocking request header, visible only inside the assembly, with its id, an article quantity,
 * and text fields for date, comments, ordered flag, status and sync.
 */
using System;

namespace AlteBex.Model
{
    class DemandeReappro
    {
        public long idDemande { get; set; }
        public Int32 QuantiteArticles { get; set; }
        public string dateDemande { get; set; }
        public string StatutSynchro { get; set; }
        public string Commentaires { get; set; }
        public string estCommande { get; set; }
        public string statutDemande { get; set; }
    }
}
