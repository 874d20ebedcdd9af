/*
 * Maps a SUCURSALES row: an Int16 number as primary key, a name, a mail address, a Mercado Pago ID
 * and six logistics columns, of which only DEPOSI is declared as a foreign key, to
 * DEPOSITOS.NUMERO.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Es el maestro de sucursales.
    /// </summary>
    [Table("SUCURSALES")]
    [Descripcion(texto: "Es el maestro de sucursales.")]
    [ClavePrimaria("PK_SUCURSALES")]
    public class SucursalesModel
    {
        #region =================================================== Properties
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public Int16 Numero { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }

        [MaxLength(200)]
        [Display(Name = "Mail")]
        [Column("MAIL")]
        public string Mail { get; set; }

        /// <summary>
        /// Nullable and capped at 100 characters; the LBL prefix in the Descripcion text carries
        /// the same label as Display.
        /// </summary>
        [MaxLength(100)]
        [Display(Name = "ID Mercado Pago")]
        [Column("IDMEPA")]
        [Descripcion(texto: "LBL:ID Mercado Pago")]
        public string Idmepa { get; set; }

        // Columnas de logística de faenas (FaenasLogisticaService): depósito de la sucursal,
        // código, marca (S/N), zona tarifaria, tipo de despacho y si es virtual (S/N).
        [Display(Name = "Depósito")]
        [Column("DEPOSI")]
        [IsForeignKey(Tabla = "DEPOSITOS", Campo = "NUMERO")]
        public Int16 Deposi { get; set; }

        /// <summary>
        /// CODSUC through ESVIRT declare no MaxLength and none is [Required], so no length or
        /// presence is checked for them here.
        /// </summary>
        [Display(Name = "Código")]
        [Column("CODSUC")]
        public string Codsuc { get; set; }

        [Display(Name = "Marca")]
        [Column("MARCA")]
        public string Marca { get; set; }

        [Display(Name = "Zona")]
        [Column("ZONA")]
        public string Zona { get; set; }

        [Display(Name = "Tipo de despacho")]
        [Column("TIPDES")]
        public string Tipdes { get; set; }

        /// <summary>
        /// Stored as a string, unlike the bool? flags tagged TIP:Boolean in other models, so S/N is
        /// kept as text.
        /// </summary>
        [Display(Name = "Es virtual")]
        [Column("ESVIRT")]
        public string Esvirt { get; set; }

        #endregion Properties
    }
}
