using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Cabecera del autoasiento de un comprobante por unidad de negocio (unidad 0: la configuración
    /// por defecto): si pregunta, la contabilidad y el último número.
    /// </summary>
    [Table("COMPROXUNIDN")]
    public class ComproxunidnModel
    {
        [IsPrimaryKey]
        [Required]
        [MaxLength(3)]
        [Display(Name = "Comprobante")]
        [Column("COMPRO")]
        public string Compro { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "U.Negocio")]
        [Column("UNINEG")]
        public short Unineg { get; set; }

        [Display(Name = "Pregun")]
        [Column("PREGUN")]
        public string Pregun { get; set; }

        [Display(Name = "Conta")]
        [Column("CONTA")]
        public string Conta { get; set; }

        [Display(Name = "Ultnro")]
        [Column("ULTNRO")]
        public short? Ultnro { get; set; }
    }
}
