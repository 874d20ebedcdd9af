/*
 * Link table joining a PICKING row (NROPIC) to a MOVNOCONTABLES row (NOCONT), so one picking can
 * relate to many entries and the reverse.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Comunes.Models;

namespace SabioDbContext
{
    [Table("PICKING_NOCON")]
    [ClavePrimaria("PK_PICKING_NOCON")]
    [ClaveForanea("FK_PICKING_NOCON_1", "NROPIC", "PICKING", "NUMINT")]
    [ClaveForanea("FK_PICKING_NOCON_2", "NOCONT", "MOVNOCONTABLES", "NUMINT")]
    public class Picking_NoconModel
    {
        /// <summary>
        /// Both properties carry IsPrimaryKey, so the key is the pair of columns, not either one
        /// alone.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nropic")]
        [Column("NROPIC")]
        [IsForeignKey(Tabla = "PICKING", Campo = "NUMINT")]
        public int Nropic { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nocont")]
        [Column("NOCONT")]
        [IsForeignKey(Tabla = "MOVNOCONTABLES", Campo = "NUMINT")]
        public int Nocont { get; set; }

    }
}
