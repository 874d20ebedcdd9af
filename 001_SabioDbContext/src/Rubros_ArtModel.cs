using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Es el maestro de Rubros de Articulos.
    /// </summary>
    [Table("RUBROS_ART")]
    [Descripcion(texto: "Es el maestro de Rubros de Articulos.")]
    [ClavePrimaria("PK_RUBROS_ART")]
    [ClaveForanea("FK_RUBROS_ART_UNINEG", "UNINEG", "UNIDADNEGOCIO", "NUMERO")]
    public class Rubros_ArtModel
    {
        #region =================================================== Properties
        /// <summary>
        /// Int16 key, up to 32767. SUBRUBROS_ART.RUBRO points at this number.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public Int16 Numero { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }

        /// <summary>
        /// Null when the rubro has no business unit; otherwise a UNIDADNEGOCIO.NUMERO.
        /// </summary>
        [Display(Name = "U.Negocio")]
        [Column("UNINEG")]
        [IsForeignKey(Tabla = "UNIDADNEGOCIO", Campo = "NUMERO")]
        public Int16? Unineg { get; set; }

        #endregion Properties
    }
}
