/*
 * Maps VISITAS: each visit is identified by NUMINT, points at a MOTIVOS_VISITAS row through
 * MOTIVO, and carries an optional code of up to ten characters. Its state changes are kept in
 * VISITAS_MOV, whose VISITA column references NUMINT here.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Comunes.Models;

namespace SabioDbContext
{
    [Table("VISITAS")]
    [Descripcion("Visitas dadas de alta por el totem.")]
    [ClavePrimaria("PK_VISITAS")]
    [ClaveForanea("FK_VISITAS_MOTIVO", "MOTIVO", "MOTIVOS_VISITAS", "NUMERO")]
    public class VisitasModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nro.Interno")]
        [Column("NUMINT")]
        public Int32 Numint { get; set; }

        /// <summary>
        /// Motivo is a non-nullable Int32, so every visit needs a reason even without a Required
        /// attribute.
        /// </summary>
        [Display(Name = "Motivo")]
        [Column("MOTIVO")]
        [IsForeignKey(Tabla = "MOTIVOS_VISITAS", Campo = "NUMERO")]
        public Int32 Motivo { get; set; }

        [MaxLength(10)]
        [Display(Name = "Código")]
        [Column("CODIGO")]
        public String? Codigo { get; set; }
    }
}
