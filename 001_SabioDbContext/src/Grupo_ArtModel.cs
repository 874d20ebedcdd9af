/*
 * Maps GRUPO_ART, which defines composite articles: each row states that the PADRE article
 * contains the HIJO article in quantity CANTID. Both columns reference ARTICULOS.CODIGO with
 * cascade on delete and update, so deleting or recoding either article deletes or updates these
 * rows.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Definicion de articulos compuestos.
    /// </summary>
    [Table("GRUPO_ART")]
    [Descripcion("Es la definicion de los articulos compuestos, padres e hijos.")]
    [ClavePrimaria("PK_GRUPO_ART")]
    [ClaveForanea("FK_GRUPO_ART_HIJO", "HIJO", "ARTICULOS", "CODIGO", AlBorrar = "CASCADE", AlActualizar = "CASCADE")]
    [ClaveForanea("FK_GRUPO_ART_PADRE", "PADRE", "ARTICULOS", "CODIGO", AlBorrar = "CASCADE", AlActualizar = "CASCADE")]
    public class Grupo_ArtModel
    {
        /// <summary>
        /// PADRE and HIJO together form the key, so a child appears only once per parent.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [MaxLength(20)]
        [Display(Name = "Padre")]
        [Column("PADRE")]
        [IsForeignKey(Tabla = "ARTICULOS", Campo = "CODIGO")]
        public String Padre { get; set; }

        [IsPrimaryKey]
        [Required]
        [MaxLength(20)]
        [Display(Name = "Hijo")]
        [Column("HIJO")]
        [IsForeignKey(Tabla = "ARTICULOS", Campo = "CODIGO")]
        public String Hijo { get; set; }

        /// <summary>
        /// Nullable quantity stored with the MONTOS type name.
        /// </summary>
        [Display(Name = "Cantidad")]
        [Column("CANTID")]
        [Firebird("MONTOS")]
        public Decimal? Cantid { get; set; }
    }
}
