/*
 * Maps one row of the ALERTAS table to an entity, one property per column. The data annotations
 * name each column, mark the required fields, set a single length limit and give display labels.
 * The attributes from Comunes.Models add the primary-key marker and a Firebird tag on one decimal
 * column. The class holds no logic.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Avisos y eventos de la agenda de cada usuario.
    /// </summary>
    [Table("ALERTAS")]
    [ClavePrimaria("PK_ALERTAS")]
    public class AlertasModel
    {
        /// <summary>
        /// Numero is the only column marked IsPrimaryKey, so one alert is identified by this number
        /// alone. Unlike AsientosModel and CuentasModel, the class names no SabioPkGenerator.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        /// <summary>
        /// Usuari and Propie are Required, non-nullable shorts, so every instance carries both. A
        /// property that is never set stays 0 rather than null.
        /// </summary>
        [Required]
        [Display(Name = "Usuario")]
        [Column("USUARI")]
        public short Usuari { get; set; }

        [Required]
        [Display(Name = "Propie")]
        [Column("PROPIE")]
        public short Propie { get; set; }

        [Display(Name = "Tipo")]
        [Column("TIPO")]
        public short? Tipo { get; set; }

        [Display(Name = "Asunto")]
        [Column("ASUNTO")]
        public string Asunto { get; set; }

        [Display(Name = "Detall")]
        [Column("DETALL")]
        public string Detall { get; set; }

        /// <summary>
        /// Dettel is the only text column here with a MaxLength, capped at 400 characters. Detall,
        /// Asunto and the other strings carry no length limit in this model.
        /// </summary>
        [MaxLength(400)]
        [Display(Name = "Dettel")]
        [Column("DETTEL")]
        public string Dettel { get; set; }

        [Display(Name = "Priori")]
        [Column("PRIORI")]
        public string Priori { get; set; }

        /// <summary>
        /// Date and time live in separate nullable columns, Fecha as DateTime? and Hora as
        /// TimeSpan?, so either can be missing without the other.
        /// </summary>
        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime? Fecha { get; set; }

        [Display(Name = "Hora")]
        [Column("HORA")]
        public TimeSpan? Hora { get; set; }

        [Display(Name = "Inicio")]
        [Column("INICIO")]
        public DateTime? Inicio { get; set; }

        [Display(Name = "Vencim")]
        [Column("VENCIM")]
        public DateTime? Vencim { get; set; }

        [Display(Name = "Leido")]
        [Column("LEIDO")]
        public short? Leido { get; set; }

        /// <summary>
        /// Comple is a nullable decimal tagged PORCENTAJES through the Firebird attribute, the same
        /// tag ArtcomModel.Iva and the ArtiprModel percentages use.
        /// </summary>
        [Display(Name = "Comple")]
        [Column("COMPLE")]
        [Firebird("PORCENTAJES")]
        public decimal? Comple { get; set; }

        [Display(Name = "Respue")]
        [Column("RESPUE")]
        public string Respue { get; set; }

        /// <summary>
        /// Idprod is Required and a non-nullable int, so every alert row must have a value here,
        /// not only a key.
        /// </summary>
        [Required]
        [Display(Name = "Idprod")]
        [Column("IDPROD")]
        public int Idprod { get; set; }

        [Display(Name = "Ipuser")]
        [Column("IPUSER")]
        public string Ipuser { get; set; }

        [Display(Name = "De")]
        [Column("DE")]
        public string De { get; set; }

        [Display(Name = "FechaGen")]
        [Column("FECHAGEN")]
        public DateTime? FechaGen { get; set; }

        [Display(Name = "Enviado")]
        [Column("ENVIADO")]
        public short? Enviado { get; set; }

        [Display(Name = "TipoRepe")]
        [Column("TIPOREPE")]
        public short? TipoRepe { get; set; }
    }
}
