/*
 * Contract for obtaining a SQLiteConnection, so that callers get a connection without knowing how
 * it is created.
 */
using SQLite;

namespace AlteBex.Service
{
    public interface ISQLite
    {
        SQLiteConnection GetConnection();
    }
}
