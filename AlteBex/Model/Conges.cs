/*
 * Leave request record holding a long request id and, as strings, the type, day count, comment,
 * request, start and end dates, leave status and sync status.
 */
namespace AlteBex.Model
{
    public class Conges
    {
        public string typeConge { get; set; }
        public long idDemande { get; set; }
        public string congeAutres { get; set; }
        public string nbJoursConge { get; set; }
        public string comConge { get; set; }
        public string dateDemandeConge { get; set; }
        public string dateDebConge { get; set; }
        public string dateFinConge { get; set; }
        public string StatutConge { get; set; }
        public string StatutSynchro { get; set; }
    }
}
