/*
 * Maps LOGS rows to LogsModel, one entry per row, keyed by the int Numero, whose SabioPkGenerator
 * attribute names GEN_LOG.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Registro de acciones de los usuarios.
    /// </summary>
    [Table("LOGS")]
    [ClavePrimaria("PK_LOGS")]
    [SabioPkGenerator("GEN_LOG")]
    public class LogsModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        /// <summary>
        /// Usuari is a required short. The date lives in the DateTime Fecha and the time separately
        /// in the text Hora, so a reader must combine the two to get a full moment.
        /// </summary>
        [Required]
        [Display(Name = "Usuario")]
        [Column("USUARI")]
        public short Usuari { get; set; }

        [Required]
        [Display(Name = "Fecha")]
        [Column("FECHA")]
        public DateTime Fecha { get; set; }

        [Display(Name = "Hora")]
        [Column("HORA")]
        public string Hora { get; set; }

        [Display(Name = "Casous")]
        [Column("CASOUS")]
        public string Casous { get; set; }

        [Display(Name = "Observaciones")]
        [Column("OBSERV")]
        public string Observ { get; set; }

        /// <summary>
        /// Pknume and Pktext sit side by side as an optional int and an optional string, and either
        /// can be null without the other.
        /// </summary>
        [Display(Name = "Pknume")]
        [Column("PKNUME")]
        public int? Pknume { get; set; }

        [Display(Name = "Pktext")]
        [Column("PKTEXT")]
        public string Pktext { get; set; }

        [Display(Name = "Winuse")]
        [Column("WINUSE")]
        public string Winuse { get; set; }

        [Display(Name = "Winnet")]
        [Column("WINNET")]
        public string Winnet { get; set; }
    }
}
