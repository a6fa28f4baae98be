/*
 * Link row pairing a service voucher id with a visit-type id.
 */
using System;

namespace AlteBex.Model
{
    public class BonSAVTypeVisite
    {
        public long idBonSAV { get; set; }
        public Int32 idTypeVisites { get; set; }
    }
}
