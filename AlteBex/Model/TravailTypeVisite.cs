/*
 * Link pairing a service voucher id with a visit-type id, shaped like BonSAVTypeVisite but with
 * IdBonSAV capitalised.
 */
using System;

namespace AlteBex.Model
{
    public class TravailTypeVisite
    {
        public long IdBonSAV { get; set; }
        public Int32 idTypeVisites { get; set; }
    }
}
