using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Centros de división con su cuenta colectora (Ctacol, texto).
    /// </summary>
    [Keyless]
    [Table("CENDIVS")]
    public class CendivsModel
    {
        [Display(Name = "Centro")]
        [Column("CENTRO")]
        public short Centro { get; set; }

        [Display(Name = "Ctacol")]
        [Column("CTACOL")]
        public string Ctacol { get; set; }
    }
}
