/*
 * Maps the CABCOBRANZAS table to an entity keyed by NUMERO, carrying the paying client's code and
 * name.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Cabecera de cobranzas con el cliente que paga (columnas de TarjetasLiquidacionService).
    /// </summary>
    [Table("CABCOBRANZAS")]
    public class CabcobranzasModel
    {
        /// <summary>
        /// Sole key column; unlike several sibling models, no ClavePrimaria constraint name is
        /// declared.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Numero")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        /// <summary>
        /// Nullable, so readers must handle a header with no client code.
        /// </summary>
        [Display(Name = "Codcli")]
        [Column("CODCLI")]
        public int? Codcli { get; set; }

        [Display(Name = "Nomcli")]
        [Column("NOMCLI")]
        public string Nomcli { get; set; }
    }
}
