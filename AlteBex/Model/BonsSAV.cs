/*
 * Service voucher row keyed by Id, a long that is not auto-incremented, and tied to its call
 * through CallID. Intervention and machine statuses are integers, and StatutSynchro holds a sync
 * state as text.
 */
using System;
using SQLite;

namespace AlteBex.Model
{
    public class BonsSAV
    {
        [PrimaryKey]
        public long Id { get; set; }
        public Int32 CallID { get; set; }//clé étrangère vers appel
        public string Observation { get; set; }
        public string StatutSynchro { get; set; }
        public Int32 StatutIntervention { get; set; }
        public Int32 StatutMachine { get; set; }
        public string InfosInternes { get; set; }
        public Int32 Superviser { get; set; }
        public Int32 IdTypeTravaux { get; set; }

    }
}
