using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Vínculo de un renglón de documento con su cuenta menor.
    /// </summary>
    [Table("detfc")]
    public class DetfcModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Id")]
        [Column("id")]
        public int Id { get; set; }

        [Display(Name = "Idd")]
        [Column("idd")]
        public int Idd { get; set; }

        [Display(Name = "Detminor")]
        [Column("detminor")]
        public int Detminor { get; set; }
    }
}
