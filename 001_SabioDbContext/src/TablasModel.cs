using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Códigos por tipo de tabla: para cada TIPOTABLAS, el CODIGO que corresponde al NUMERO de la
    /// entidad (p. ej. el código de una cuenta). Columnas tomadas de
    /// ComprobantesNoContablesService.ResolverTitulaNoConAsync.
    /// </summary>
    [Table("TABLAS")]
    public class TablasModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Tipo de tabla")]
        [Column("TIPOTABLAS")]
        public string Tipotablas { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public int Numero { get; set; }

        [Display(Name = "Código")]
        [Column("CODIGO")]
        public string Codigo { get; set; }
    }
}
