/*
 * Maps VISITA_X_TURNOS, which links a VISITAS_MOV row, through VISITA pointing at its NUMINT, to a
 * turn number. Since VISITA and TURNO form the key together, one movement can hold several turns,
 * but the same turn only once.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Comunes.Models;

namespace SabioDbContext
{
    [Table("VISITA_X_TURNOS")]
    [ClavePrimaria("PK_VISITA_X_TURNOS")]
    [ClaveForanea("FK_VISITAS_TURNOS", "VISITA", "VISITAS_MOV", "NUMINT")]
    public class Visita_X_TurnosModel 
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Visita")]
        [Column("VISITA")]
        [IsForeignKey(Tabla = "VISITAS_MOV", Campo = "NUMINT")]
        public Int32 Visita { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Turno")]
        [Column("TURNO")]
        public Int32 Turno { get; set; }
    }
}
