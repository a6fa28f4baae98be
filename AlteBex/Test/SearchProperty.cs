/*
 * Chooses which field a search matches, or All of them.
 */
namespace AlteBex.Test
{
    public enum SearchProperty
    {
        Name,
        Title,
        Department,
        All
    }
}
