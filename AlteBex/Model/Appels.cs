/*
 * SQLite row for a service call: the client, contact, phone and place, the origin, problem and
 * call types, the queue, subject and remarks, the priority and status, and the intervention times.
 * CallID is the primary key and is not auto-incremented, so each row needs its id set before
 * insert. BonsSAV rows point back to a call through their own CallID.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace AlteBex.Model
{
    public class Appels
    {
        [PrimaryKey, NotNull]
        public Int32 CallID { get; set; }//clé primaire
        public string NomClient { get; set; }
        public string Contact { get; set; }
        public string Telephone { get; set; }
        public string Lieu { get; set; }
        public string Origine { get; set; }
        public string TypeProbleme { get; set; }
        public string TypeAppel { get; set; }
        public string FileAttente { get; set; }
        public string Sujet { get; set; }
        public string Remarques { get; set; }
        public DateTime DateCreation { get; set; }
        public string Priorite { get; set; }
        public string Status { get; set; }
        public Int32 Deplacement { get; set; }
        public string HArrivee { get; set; }
        public string HDepart { get; set; }
        public DateTime DateIntervention { get; set; }
        public string Queue{ get; set; }
        public string statutIntervention { get; set; }
    }
}
