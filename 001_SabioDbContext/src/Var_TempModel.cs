using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Temporary variable rows, keyed by ID under the constraint name PK_NEW_TABLE. TIPO must name
    /// an existing VAR_TIPO.NUMERO through FK_VAR_TEMP_TIPO. TIPO is a short while VAR_TIPO.NUMERO
    /// is an int, so only type numbers up to 32767 can be stored here. DESCRI holds at most 40
    /// characters. V1 to V10 each hold at most 20 characters and may be null. Their own
    /// descriptions mark them as unused and reserved for extra values of a variable. Any value
    /// placed in them must fit that limit.
    /// </summary>
    [Table("VAR_TEMP")]
    [ClavePrimaria("PK_NEW_TABLE")]
    [ClaveForanea("FK_VAR_TEMP_TIPO", "TIPO", "VAR_TIPO", "NUMERO")]
    public class Var_TempModel
    {
        /// <summary>
        /// DES: Numero unico de cada registro de la tabla.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Id")]
        [Column("ID")]
        public int Id { get; set; }

        /// <summary>
        /// DES: Identifica el tipo de variable, referencia a VAR_TIPO.
        /// </summary>
        [Display(Name = "Tipo")]
        [Column("TIPO")]
        [IsForeignKey(Tabla = "VAR_TIPO", Campo = "NUMERO")]
        public short Tipo { get; set; }

        /// <summary>
        /// DES: Descripcion interna de la variable.
        /// LBL: Descri
        /// </summary>
        [MaxLength(40)]
        [Display(Name = "Descripción")]
        [Column("DESCRI")]
        public string? Descri { get; set; }

        /// <summary>
        /// DES: No se usa. Es un campo a futuro por si se quiere agregar mas valores relacionados a una variable situacion.
        /// </summary>
        [MaxLength(20)]
        [Display(Name = "V1")]
        [Column("V1")]
        public string? V1 { get; set; }

        /// <summary>
        /// DES: No se usa. Es un campo a futuro por si se quiere agregar mas valores relacionados a una variable situacion.
        /// </summary>
        [MaxLength(20)]
        [Display(Name = "V2")]
        [Column("V2")]
        public string? V2 { get; set; }

        /// <summary>
        /// DES: No se usa. Es un campo a futuro por si se quiere agregar mas valores relacionados a una variable situacion.
        /// </summary>
        [MaxLength(20)]
        [Display(Name = "V3")]
        [Column("V3")]
        public string? V3 { get; set; }

        /// <summary>
        /// DES: No se usa. Es un campo a futuro por si se quiere agregar mas valores relacionados a una variable situacion.
        /// </summary>
        [MaxLength(20)]
        [Display(Name = "V4")]
        [Column("V4")]
        public string? V4 { get; set; }

        /// <summary>
        /// DES: No se usa. Es un campo a futuro por si se quiere agregar mas valores relacionados a una variable situacion.
        /// </summary>
        [MaxLength(20)]
        [Display(Name = "V5")]
        [Column("V5")]
        public string? V5 { get; set; }

        /// <summary>
        /// DES: No se usa. Es un campo a futuro por si se quiere agregar mas valores relacionados a una variable situacion.
        /// </summary>
        [MaxLength(20)]
        [Display(Name = "V6")]
        [Column("V6")]
        public string? V6 { get; set; }

        /// <summary>
        /// DES: No se usa. Es un campo a futuro por si se quiere agregar mas valores relacionados a una variable situacion.
        /// </summary>
        [MaxLength(20)]
        [Display(Name = "V7")]
        [Column("V7")]
        public string? V7 { get; set; }

        /// <summary>
        /// DES: No se usa. Es un campo a futuro por si se quiere agregar mas valores relacionados a una variable situacion.
        /// </summary>
        [MaxLength(20)]
        [Display(Name = "V8")]
        [Column("V8")]
        public string? V8 { get; set; }

        /// <summary>
        /// DES: No se usa. Es un campo a futuro por si se quiere agregar mas valores relacionados a una variable situacion.
        /// </summary>
        [MaxLength(20)]
        [Display(Name = "V9")]
        [Column("V9")]
        public string? V9 { get; set; }

        /// <summary>
        /// DES: No se usa. Es un campo a futuro por si se quiere agregar mas valores relacionados a una variable situacion.
        /// </summary>
        [MaxLength(20)]
        [Display(Name = "V10")]
        [Column("V10")]
        public string? V10 { get; set; }

    }
}
