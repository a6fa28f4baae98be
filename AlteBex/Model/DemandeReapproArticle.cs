/*
 * One article line of a restocking request, tied to its header by idDemande, with reference,
 * designation, quantity, comments, ordered flag, remaining quantity as text, and sync status.
 */
using System;

namespace AlteBex.Model
{
    public class DemandeReapproArticle
    {
        public string ReferenceArticle { get; set; }
        public string Designation { get; set; }
        public double Quantite { get; set; }
        public string StatutSynchro { get; set; }
        public Int32 idDemandeArticle { get; set; }
        public long idDemande { get; set; }//clé étrangère
        public string Commentaires { get; set; }
        public string estCommande { get; set; }
        public string qteRestante { get; set; }
    }
}
