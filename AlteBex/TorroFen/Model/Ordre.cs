/*
 * SQLite order row with an auto-incremented Id, three integer fields and an observation, plus
 * arrival and departure times stored as strings.
 */
using SYMETIX_ClassLib;
using SQLite;
using Xamarin.Forms;

namespace TorroFen.Model
{
    public class Ordre
    {

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int Societe { get; set; }

        public int Visite { get; set; }

        public int Client { get; set; }

        public string Observation { get; set; }

        public string HArrive { get; set; }

        public string HDepart { get; set; }
    }
}
