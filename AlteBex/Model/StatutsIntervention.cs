/*
 * Intervention status lookup row with an auto-incremented id and a label.
 */
using System;
using SQLite;

namespace AlteBex.Model
{
    public class StatutsIntervention
    {
        [PrimaryKey, AutoIncrement]
        public Int32 id { get; set; }
        public string libelle { get; set; }
    }
}
