/*
 * Maps rows of the PICKING table, keyed by NUMINT, to properties that carry column names, display
 * captions and key markings; the PICKING_NOCON, PICKING_USER and PICKING_CONTA link tables point
 * back at NUMINT.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Comunes.Models;

namespace SabioDbContext
{
    [Table("PICKING")]
    [ClavePrimaria("PK_PICKING")]
    [ClaveForanea("FK_PICKING_1", "ESTADO", "PICKING_ESTADOS", "NUMERO")]
    public class PickingModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nro.Interno")]
        [Column("NUMINT")]
        public int Numint { get; set; }

        [Display(Name = "Orden")]
        [Column("ORDEN")]
        public int? Orden { get; set; }

        [Display(Name = "Estado")]
        [Column("ESTADO")]
        [IsForeignKey(Tabla = "PICKING_ESTADOS", Campo = "NUMERO")]
        public int Estado { get; set; }

        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime? Fecha { get; set; }

        [Display(Name = "Hora")]
        [Column("HORA")]
        public TimeSpan? Hora { get; set; }

        [MaxLength(100)]
        [Display(Name = "Observación")]
        [Column("OBSERV")]
        public string Observ { get; set; }

    }
}
