/*
 * SQLite row for an article, keyed by its Reference string, holding a designation and a StockVeh
 * count.
 */
using System;
using SQLite;

namespace AlteBex.Model
{
    public class Articles
    {
        [PrimaryKey]
        public string Reference { get; set; }
        public string Designation { get; set; }
        public Int32 StockVeh { get; set; }
    }
}
