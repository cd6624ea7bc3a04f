/*
 * Internal entity for T_Iterations that records when an iteration was created, by which user and
 * module name, and whether it was incremental training.
 */
using System;
using System.Web;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Security.Cryptography;


namespace Alnonex.Gavia.DB.DBEntities
{
	[Table("T_Iterations")]
    internal class DBIteration
    {
        public int ID { get; set; }
        public DateTime Created { get; set; }
        public string Username { get; set; }
        public string Modulename { get; set; }
        public bool WasIncrementalTraining { get; set; }
    }
}
