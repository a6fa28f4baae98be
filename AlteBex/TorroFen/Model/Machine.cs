using System;
using SYMETIX_ClassLib;
using SQLite;
using Xamarin.Forms;

namespace TorroFen.Model
{
    /// <summary>
    /// Keyed by serial number, so inserting the same NoSerie twice fails on the primary key.
    /// </summary>
    public class Machine
    {
        //no serie, nom

        [PrimaryKey]
        public String NoSerie { get; set; }

        public String Nom { get; set; }

    }
}
