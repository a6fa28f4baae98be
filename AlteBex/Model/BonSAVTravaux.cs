/*
 * Link row pairing a service voucher id with a work id.
 */
using System;

namespace AlteBex.Model
{
    public class BonSAVTravaux
    {
        public long idBonSAV { get; set; }
        public Int32 idTravaux { get; set; }
    }
}
