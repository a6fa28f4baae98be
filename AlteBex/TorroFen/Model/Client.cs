/*
 * SQLite table row for a client, with an auto-incremented Id key and name, address, postal code
 * and city as text.
 */
using System;
using SYMETIX_ClassLib;
using SQLite;
using Xamarin.Forms;

namespace TorroFen.Model
{
    public class Client
    {
        //code client, nom, Adresse, code postal, ville
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public String Nom { get; set; }

        public String Adresse { get; set; }

        public String CodePostale { get; set; }

        public String Ville { get; set; }

    }
}
