using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Registro de bajas pendientes de exportar a la barra (journal): tipo de conexión, tabla,
    /// orden de la operación, clave borrada (Campo) y marca de exportación (Valor).
    /// Columnas tal como las lee ComprobantesAdminService.ImportarAsync.
    /// </summary>
    [Table("REFERENCIASBORRADAS")]
    public class ReferenciasBorradasModel
    {
        [IsPrimaryKey]
        [Required]
        [Column("TIPOCONEX")]
        public short Tipoconex { get; set; }

        [IsPrimaryKey]
        [Required]
        [Column("CODTAB")]
        public string Codtab { get; set; }

        [IsPrimaryKey]
        [Required]
        [Column("ORDEN")]
        public short Orden { get; set; }

        [IsPrimaryKey]
        [Required]
        [Column("CAMPO")]
        public string Campo { get; set; }

        [Column("VALOR")]
        public string Valor { get; set; }
    }
}
