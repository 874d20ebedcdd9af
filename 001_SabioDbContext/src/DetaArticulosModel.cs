/*
 * Maps DETA_ARTICULOS as an EF Core keyless entity, so its rows can be queried but are never
 * tracked, and no change to them is saved through the context. Nothing in the model keeps Codigo
 * unique, so one article can have several rows, each with its own FechaDesde.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Datos de artículo vigentes desde FechaDesde: rubro, cuenta contable y unidades por bulto.
    /// </summary>
    [Keyless]
    [Table("DETA_ARTICULOS")]
    public class DetaArticulosModel
    {
        [Display(Name = "Codigo")]
        [Column("CODIGO")]
        public string Codigo { get; set; }

        [Display(Name = "FechaDesde")]
        [Column("FECHADESDE")]
        public DateTime FechaDesde { get; set; }

        [Display(Name = "Rubro")]
        [Column("RUBRO")]
        public int Rubro { get; set; }

        [Display(Name = "Cuenta")]
        [Column("CUENTA")]
        public int Cuenta { get; set; }

        /// <summary>
        /// CtaRenVta and CtaRenCom are nullable flags, so an unset value reads as null, not false.
        /// </summary>
        [Display(Name = "CtaRenVta")]
        [Column("CTARENVTA")]
        public bool? CtaRenVta { get; set; }

        [Display(Name = "CtaRenCom")]
        [Column("CTARENCOM")]
        public bool? CtaRenCom { get; set; }

        [Display(Name = "Unibul")]
        [Column("UNIBUL")]
        public decimal? Unibul { get; set; }
    }
}
