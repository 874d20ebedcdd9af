/*
 * Link table tying a PICKING row (NROPIC) to accounting entries in MOVCONTABLES through their
 * ASIENT column, with both columns forming the key.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Comunes.Models;

namespace SabioDbContext
{
    [Table("PICKING_CONTA")]
    [ClavePrimaria("PK_PICKING_CONTA")]
    [ClaveForanea("FK_PICKING_CONTA_1", "NROPIC", "PICKING", "NUMINT")]
    [ClaveForanea("FK_PICKING_CONTA_2", "ASIENT", "MOVCONTABLES", "ASIENT")]
    public class Picking_ContaModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nropic")]
        [Column("NROPIC")]
        [IsForeignKey(Tabla = "PICKING", Campo = "NUMINT")]
        public int Nropic { get; set; }

        /// <summary>
        /// Refers to MOVCONTABLES by ASIENT rather than by NUMINT, unlike the NOCONT column in the
        /// non-accounting link table, which refers to MOVNOCONTABLES by NUMINT.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Asiento")]
        [Column("ASIENT")]
        [IsForeignKey(Tabla = "MOVCONTABLES", Campo = "ASIENT")]
        public int Asient { get; set; }

    }
}
