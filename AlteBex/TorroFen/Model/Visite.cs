/*
 * SQLite row pairing an explicitly assigned integer Id with a label.
 */
using System;
using SYMETIX_ClassLib;
using SQLite;
using Xamarin.Forms;

namespace TorroFen.Model
{
    public class Visite
    {
        [PrimaryKey]
        public int Id { get; set; }

        public String Libelle { get; set; }

    }
}
