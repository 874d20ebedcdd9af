/*
 * Maps a RUTAS header row: an Int32 number as primary key, a name, a description of up to 1024
 * characters and the Desact flag.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Es la cabecera de las rutas.
    /// </summary>
    [Table("RUTAS")]
    [ClavePrimaria("PK_RUTAS")]
    public class RutasModel
    {
        #region =================================================== Properties
        /// <summary>
        /// Rutas_DetModel.Numrut has the same Int32 type and points here.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public Int32 Numero { get; set; }

        [MaxLength(100)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }

        [MaxLength(1024)]
        [Display(Name = "Descripción")]
        [Column("DESCRI")]
        public string Descri { get; set; }

        /// <summary>
        /// Nullable, so the column can hold true, false or null, and the TIP:Boolean tag in the
        /// Descripcion text marks it as a boolean column.
        /// </summary>
        [Display(Name = "Desact")]
        [Column("DESACT")]
        [Descripcion(texto: "TIP:Boolean")]
        public bool? Desact { get; set; }

        #endregion Properties
    }
}
