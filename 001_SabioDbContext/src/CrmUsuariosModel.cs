using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    /// <summary>
    /// Usuarios comerciales del CRM: el alias IDSC002 (0..255) de cada nombre SC002U, para atribuir una
    /// oportunidad por nombre.
    /// </summary>
    [Table("CRMUSUARIOS")]
    [Keyless]
    public class CrmUsuariosModel
    {
        [Display(Name = "Idsc002")]
        [Column("IDSC002")]
        public int? Idsc002 { get; set; }

        [Display(Name = "Sc002u")]
        [Column("SC002U")]
        public string? Sc002u { get; set; }
    }
}
