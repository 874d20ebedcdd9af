using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Pares de sucursales cuyos asientos se excluyen entre sí en el balance (en cualquiera de los dos sentidos).
    /// </summary>
    [Table("EXCLUIRSUCURSAL")]
    [ClavePrimaria("PK_EXCLUIRSUCURSAL")]
    public class ExcluirSucursalModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Sucursal")]
        [Column("NUMEROSUCURSAL")]
        public int NumeroSucursal { get; set; }

        [IsPrimaryKey]
        [Required]
        [Display(Name = "Sucursal a excluir")]
        [Column("NUMEROSUCURSALEXCLUIR")]
        public int NumeroSucursalExcluir { get; set; }
    }
}
