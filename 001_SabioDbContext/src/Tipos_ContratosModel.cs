/*
 * Maps the TIPOS_CONTRATOS table of contract types to a short key, an optional name, a long
 * optional description and a nullable short in DEBAJA; only the key is required.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{

    [Table("TIPOS_CONTRATOS")]
    [ClavePrimaria("PK_TIPOS_CONTRATOS")]
    public class Tipos_ContratosModel
    {
        [Comunes.Models.IsPrimaryKeyAttribute]
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        [System.ComponentModel.DataAnnotations.MaxLength(40)]
        [System.ComponentModel.DataAnnotations.Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string? Nombre { get; set; }

        /// <summary>
        /// Allows up to 10240 characters, far more than the 40 allowed for the name.
        /// </summary>
        [System.ComponentModel.DataAnnotations.MaxLength(10240)]
        [System.ComponentModel.DataAnnotations.Display(Name = "Descripción")]
        [Column("DESCRI")]
        public string? Descri { get; set; }

        /// <summary>
        /// A nullable short rather than a bool, so both null and any short value can be stored.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Display(Name = "Debaja")]
        [Column("DEBAJA")]
        public short? Debaja { get; set; }
    }
}
