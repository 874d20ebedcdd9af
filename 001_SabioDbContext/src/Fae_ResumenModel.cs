/*
 * Maps one row of FAE_RESUMEN, a stored summary whose payload is the Datos text. It is keyed from
 * GEN_FAE_RESUMEN and tied to a FAE_FAENAS row that cascades its deletion here.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

using Comunes.Models;

namespace SabioDbContext
{
    [Table("FAE_RESUMEN")]
    [Descripcion("Snapshot inmutable del resumen ejecutivo de costos de una faena, en JSON.\nGEN: GEN_FAE_RESUMEN")]
    [ClavePrimaria("PK_FAE_RESUMEN")]
    [ClaveForanea("FK_FAE_RESUMEN_FAENA", "FAENA", "FAE_FAENAS", "NUMERO", AlBorrar = "CASCADE")]
    [ClaveForanea("FK_FAE_RESUMEN_GENPOR", "GENPOR", "USUARIOS", "NUMERO")]
    [Indice("IDX_FAE_RESUMEN_FAENA", "FAENA")]
    [SabioPkGenerator("GEN_FAE_RESUMEN")]
    public class Fae_ResumenModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }
        /// <summary>
        /// The index on FAENA is not unique, so the declared constraints allow several rows for one
        /// Faena.
        /// </summary>
        [Required]
        [Display(Name = "Faena")]
        [Column("FAENA")]
        [IsForeignKey(Tabla = "FAE_FAENAS", Campo = "NUMERO")]
        public int Faena { get; set; }
        [Required]
        [Display(Name = "Genen")]
        [Column("GENEN")]
        [Firebird("TIMESTAMP")]
        [Defecto("CURRENT_TIMESTAMP")]
        public DateTime Genen { get; set; }
        [Display(Name = "Genpor")]
        [Column("GENPOR")]
        [IsForeignKey(Tabla = "USUARIOS", Campo = "NUMERO")]
        public short? Genpor { get; set; }
        /// <summary>
        /// Required but unbounded; nothing in this class checks that the text is valid JSON.
        /// </summary>
        [Required]
        [MaxLength(int.MaxValue)]
        [Display(Name = "Datos")]
        [Column("DATOS")]
        public string Datos { get; set; }
    }
}
