/*
 * Maps a RUTAS_DET row, one line of a route, keyed by the pair NUMRUT and ORDEN, with NUMRUT
 * pointing back at RUTAS and LOCALI at LOCALIDADES.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Es el detalle de las rutas.
    /// </summary>
    [Table("RUTAS_DET")]
    [ClavePrimaria("PK_RUTAS_DET")]
    [ClaveUnica("UNQ1_RUTAS_DET", "NUMRUT,LOCALI")]
    [ClaveForanea("FK_RUTAS_DET_LOCALI", "LOCALI", "LOCALIDADES", "NUMERO")]
    [ClaveForanea("FK_RUTAS_DET_NUMRUT", "NUMRUT", "RUTAS", "NUMERO")]
    public class Rutas_DetModel
    {
        #region =================================================== Properties
        /// <summary>
        /// First half of the composite key and also a foreign key to RutasModel.Numero, which has
        /// the same Int32 type.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Numrut")]
        [Column("NUMRUT")]
        [IsForeignKey(Tabla = "RUTAS", Campo = "NUMERO")]
        public Int32 Numrut { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Orden")]
        [Column("ORDEN")]
        public Int32 Orden { get; set; }

        /// <summary>
        /// Not nullable, so an unset value is 0, and the unique key UNQ1_RUTAS_DET declares that
        /// each NUMRUT and LOCALI pair may appear only once, whatever the ORDEN.
        /// </summary>
        [Display(Name = "Localidad")]
        [Column("LOCALI")]
        [IsForeignKey(Tabla = "LOCALIDADES", Campo = "NUMERO")]
        public Int32 Locali { get; set; }

        #endregion Properties
    }
}
