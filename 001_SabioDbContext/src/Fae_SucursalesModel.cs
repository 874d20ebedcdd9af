/*
 * Maps FAE_SUCURSALES rows to a flat set of string properties keyed by the text column CODIGO. The
 * nullable context is off for the whole file, so these strings raise no nullability warnings and
 * may hold null read from the database.
 */
#nullable disable
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Sucursales propias (combo de entrega de faenas): codigo, descripciones, zona, direccion y las
    /// marcas ESXGUA / ESACTIVO / VIRTUAL ('SI' o 'NO').
    /// </summary>
    [Table("FAE_SUCURSALES")]
    [Descripcion("Sucursales propias para el combo de entrega de faenas.")]
    public class Fae_SucursalesModel
    {

        #region ==== Propiedades ====

        /// <summary>
        /// Codigo is the only key-marked property, and as a string it has no length limit in this
        /// class.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Código")]
        [Column("CODIGO")]
        public string Codigo { get; set; }

        [Display(Name = "Descri")]
        [Column("DESCRI")]
        public string Descri { get; set; }

        [Display(Name = "Descrp")]
        [Column("DESCRP")]
        public string Descrp { get; set; }

        [Display(Name = "Zona")]
        [Column("ZONA")]
        public string Zona { get; set; }

        [Display(Name = "DescZonaEmp")]
        [Column("DESCZONAEMP")]
        public string DescZonaEmp { get; set; }

        [Display(Name = "Direccio")]
        [Column("DIRECCIO")]
        public string Direccio { get; set; }

        [Display(Name = "Telefono")]
        [Column("TELEFONO")]
        public string Telefono { get; set; }

        /// <summary>
        /// Esactivo, Esxgua and Virtual are stored as text, not bool, so callers compare their
        /// contents rather than test true or false. A null, or any other text, matches neither
        /// value named in the summary.
        /// </summary>
        [Display(Name = "Esactivo")]
        [Column("ESACTIVO")]
        public string Esactivo { get; set; }

        [Display(Name = "Esxgua")]
        [Column("ESXGUA")]
        public string Esxgua { get; set; }

        [Display(Name = "Virtual")]
        [Column("VIRTUAL")]
        public string Virtual { get; set; }

        #endregion
    }
}
