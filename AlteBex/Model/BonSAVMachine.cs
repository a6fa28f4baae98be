/*
 * Machine entry on a service voucher, linked by IdBonSAV, with serial number, designation, Moh,
 * Mom, an hour count and a counter state.
 */
using System;

namespace AlteBex.Model
{
    public class BonSAVMachine
    {
        public long IdBonSAV { get; set; }
        public string NoSerie { get; set; }
        public string Designation { get; set; }
        public Int32 Moh { get; set; }
        public Int32 Mom { get; set; }
        public double NbHeures { get; set; }
        public string EtatCompteur { get; set; }
    }
}
