using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Conceptos de un asiento con su cuenta de traspaso (Ctatra), por Numint del concepto.
    /// </summary>
    [Keyless]
    [Table("GOTICONCEPTOS")]
    public class GoticonceptosModel
    {
        [Display(Name = "Asient")]
        [Column("ASIENT")]
        public int Asient { get; set; }

        [Display(Name = "Numint")]
        [Column("NUMINT")]
        public int Numint { get; set; }

        [Display(Name = "Ctatra")]
        [Column("CTATRA")]
        public int? Ctatra { get; set; }
    }
}
