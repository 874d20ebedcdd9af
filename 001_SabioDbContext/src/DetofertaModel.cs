/*
 * Maps DETOFERTA lines identified by Numero plus Reglon under PK_DETOFERTA. Numofe is a separate
 * non-nullable int column, and Cosrep is a nullable decimal tagged Firebird MONTOS.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Renglones de las ofertas.
    /// </summary>
    [Table("DETOFERTA")]
    [ClavePrimaria("PK_DETOFERTA")]
    public class DetofertaModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Renglón")]
        [Column("REGLON")]
        public short Reglon { get; set; }

        [Display(Name = "Oferta")]
        [Column("NUMOFE")]
        public int Numofe { get; set; }

        /// <summary>
        /// Codart is declared string?, so a line without an article holds null as an ordinary
        /// value.
        /// </summary>
        [Display(Name = "Artículo")]
        [Column("CODART")]
        public string? Codart { get; set; }

        [Display(Name = "Costo de reposición")]
        [Column("COSREP")]
        [Firebird("MONTOS")]
        public decimal? Cosrep { get; set; }
    }
}
