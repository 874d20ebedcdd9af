/*
 * Maps VISITAS_MOV, where each row records one state change of a visit. It points at the visit
 * (VISITAS.NUMINT), the state reached (ESTADOS_VISITAS), a zone (ZONAS_TV) and a user (USUARIOS),
 * and it is indexed by FECHA. Rows in VISITA_X_TURNOS refer back to its NUMINT.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Comunes.Models;
using System.Runtime.CompilerServices;

namespace SabioDbContext
{
    [Table("VISITAS_MOV")]
    [Descripcion("Cambios de estado de las visitas del totem")]
    [ClavePrimaria("PK_VISITAS_MOV")]
    [ClaveForanea("FK_VISITAS_MOV_ESTADOS_VISITAS", "ESTADO", "ESTADOS_VISITAS", "NUMERO")]
    [ClaveForanea("FK_VISITAS_MOV_USURARIOS", "USUARI", "USUARIOS", "NUMERO")]
    [ClaveForanea("FK_VISITAS_MOV_VISITAS", "VISITA", "VISITAS", "NUMINT")]
    [ClaveForanea("FK_VISITAS_MOV_ZONAS_TV", "ZONATV", "ZONAS_TV", "NUMERO")]
    [Indice("IDX_VISITAS_MOV_FECHA", "FECHA")]
    public class Visitas_MovModel 
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nro.Interno")]
        [Column("NUMINT")]
        public Int32 Numint { get; set; }

        [Display(Name = "Visita")]
        [Column("VISITA")]
        [IsForeignKey(Tabla = "VISITAS", Campo = "NUMINT")]
        public Int32 Visita { get; set; }

        /// <summary>
        /// The date and time are in separate nullable columns, so ordering movements by moment
        /// needs both, and a row can have neither; only FECHA is indexed.
        /// </summary>
        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime? Fecha { get; set; }

        [Display(Name = "Hora")]
        [Column("HORA")]
        public TimeSpan? Hora { get; set; }

        [Display(Name = "Estado")]
        [Column("ESTADO")]
        [IsForeignKey(Tabla = "ESTADOS_VISITAS", Campo = "NUMERO")]
        public Int32 Estado { get; set; }

        [Display(Name = "Zonatv")]
        [Column("ZONATV")]
        [IsForeignKey(Tabla = "ZONAS_TV", Campo = "NUMERO")]
        public Int32 Zonatv { get; set; }

        /// <summary>
        /// Usuari is Int16 while the other references are Int32, so the user number it holds must
        /// lie in -32768 to 32767.
        /// </summary>
        [Required]
        [Display(Name = "Usuari")]
        [Column("USUARI")]
        [IsForeignKey(Tabla = "USUARIOS", Campo = "NUMERO")]
        public Int16 Usuari { get; set; }

        [Display(Name = "Nrobox")]
        [Column("NROBOX")]
        public Int32? Nrobox { get; set; }

        /// <summary>
        /// Showtv is a nullable Boolean, so true, false and null are three separate states to
        /// handle.
        /// </summary>
        [Display(Name = "Showtv")]
        [Column("SHOWTV")]
        [Descripcion("TIP:Boolean")]
        public Boolean? Showtv { get; set; }
    }
}
