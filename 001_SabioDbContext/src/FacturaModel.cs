/*
 * Maps rows of the lowercase table factura to FacturaModel. Only five columns are mapped, so any
 * other column of that table is never read or written through this type.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Documentos (facturas y no consignados) del esquema de documentos; la lee ConsultaComprobantesService.BuscarPrimeroYUltimo/BuscarDetalleComprobante.
    /// </summary>
    [Table("factura")]
    public class FacturaModel
    {
        /// <summary>
        /// Id is the only key-marked property, so it alone identifies each row.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Id")]
        [Column("id")]
        public int Id { get; set; }

        [Display(Name = "Idtip")]
        [Column("idtip")]
        public int Idtip { get; set; }

        [Display(Name = "Idsuc")]
        [Column("idsuc")]
        public int Idsuc { get; set; }

        /// <summary>
        /// Fecha and Detasi are nullable, while Idtip and Idsuc are plain int and expect a value in
        /// every row.
        /// </summary>
        [Display(Name = "Fecha")]
        [Column("fecha")]
        public DateTime? Fecha { get; set; }

        [Display(Name = "Detasi")]
        [Column("detasi")]
        public int? Detasi { get; set; }
    }
}
