/*
 * Visit-type row keyed by a supplied, not generated, id, with a label.
 */
using System;
using SQLite;

namespace AlteBex.Model
{
    public class TypeVisites
    {
        [PrimaryKey]
        public Int32 Id { get; set; }
        public string Libelle { get; set; }
    }
}
