/*
 * Company row with name, phone and fax, where SQLite assigns Id on insert through AutoIncrement.
 */
using SQLite;

namespace AlteBex.Model
{
    public class Societe
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string Nom { get; set; }
        public string Tel { get; set; }
        public string Fax { get; set; }
    }
}
