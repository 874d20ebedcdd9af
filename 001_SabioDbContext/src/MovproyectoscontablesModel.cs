/*
 * Maps MOVPROYECTOSCONTABLES, a link table that pairs a PROYECTOS row with a MOVCONTABLES entry by
 * ASIENT.
 */
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    [Table("MOVPROYECTOSCONTABLES")]
    [ClavePrimaria("PK_MOVPROYECTOSCONTABLES")]
    [ClaveForanea("FK_MOVPROYECTOSCON_ASIENT", "ASIENT", "MOVCONTABLES", "ASIENT")]
    [ClaveForanea("FK_MOVPROYECTOSCON_PROYEC", "PROYEC", "PROYECTOS", "NUMERO")]
    public class MovproyectoscontablesModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Proyec")]
        [Column("PROYEC")]
        [IsForeignKey(Tabla = "PROYECTOS", Campo = "NUMERO")]
        public int Proyec { get; set; }

        /// <summary>
        /// Proyec and Asient together form the key, so one project and entry pair appears at most
        /// once, while either value alone can repeat.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Asiento")]
        [Column("ASIENT")]
        [IsForeignKey(Tabla = "MOVCONTABLES", Campo = "ASIENT")]
        public int Asient { get; set; }
    }
}
