/*
 * SQLite row for a machine, keyed by serial number, with its name.
 */
using SQLite;

namespace AlteBex.Model
{
    public class Machines
    {
        [PrimaryKey]
        public string NoSerie { get; set; }
        public string Nom { get; set; }
    }
}
