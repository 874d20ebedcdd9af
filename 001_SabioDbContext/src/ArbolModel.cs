/*
 * Maps the ARBOL table, one property per column, with a single string key and optional ordering
 * and visibility columns; it holds no logic.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Nodos del arbol de menues.
    /// </summary>
    [Table("ARBOL")]
    [ClavePrimaria("PK_ARBOL")]
    public class ArbolModel
    {
        /// <summary>
        /// Codigo is the sole key, a Required string of at most 20 characters.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [MaxLength(20)]
        [Display(Name = "Código")]
        [Column("CODIGO")]
        public string Codigo { get; set; }

        /// <summary>
        /// Padre is an unbounded string with no MaxLength, unlike the 20-character Codigo.
        /// </summary>
        [Display(Name = "Padre")]
        [Column("PADRE")]
        public string Padre { get; set; }

        [Display(Name = "Label")]
        [Column("LABEL")]
        public string Label { get; set; }

        [Display(Name = "Edicio")]
        [Column("EDICIO")]
        public string Edicio { get; set; }

        [Display(Name = "Image1")]
        [Column("IMAGE1")]
        public string Image1 { get; set; }

        [Display(Name = "Image2")]
        [Column("IMAGE2")]
        public string Image2 { get; set; }

        /// <summary>
        /// Orden is a nullable short, so rows may lack an order value.
        /// </summary>
        [Display(Name = "Orden")]
        [Column("ORDEN")]
        public short? Orden { get; set; }

        /// <summary>
        /// Oculta and Activo are bool?, so each can be true, false or null.
        /// </summary>
        [Display(Name = "Oculta")]
        [Column("OCULTA")]
        public bool? Oculta { get; set; }

        [Display(Name = "Activo")]
        [Column("ACTIVO")]
        public bool? Activo { get; set; }
    }
}
