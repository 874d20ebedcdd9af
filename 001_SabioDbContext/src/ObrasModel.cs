/*
 * Maps OBRAS rows keyed by Numint, with Cuenta, Descri, Fecven and Lispre all optional.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Obras de los clientes.
    /// </summary>
    [Table("OBRAS")]
    [ClavePrimaria("PK_OBRAS")]
    public class ObrasModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Nº Interno")]
        [Column("NUMINT")]
        public int Numint { get; set; }

        /// <summary>
        /// Nullable, so a row can exist with no Cuenta linked.
        /// </summary>
        [Display(Name = "Cuenta")]
        [Column("CUENTA")]
        public int? Cuenta { get; set; }

        [Display(Name = "Descripción")]
        [Column("DESCRI")]
        public string Descri { get; set; }

        /// <summary>
        /// DateTime? maps to a nullable column, so null means no Fecven is stored.
        /// </summary>
        [Display(Name = "Vencimiento")]
        [Column("FECVEN")]
        public DateTime? Fecven { get; set; }

        [Display(Name = "Lispre")]
        [Column("LISPRE")]
        public short? Lispre { get; set; }
    }
}
