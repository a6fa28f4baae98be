/*
 * Maps SQLite's internal sqlite_sequence table, which stores the last AUTOINCREMENT value of each
 * table by name; here seq is read as a string.
 */
namespace AlteBex.Model
{
    public class sqlite_sequence
    {
        public string name { get; set; }
        public string seq { get; set; }
    }
}
