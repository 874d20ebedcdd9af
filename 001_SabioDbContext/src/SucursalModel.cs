#nullable disable
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Representa la tabla SUCURSAL: el código de la sucursal de la instalación, con el que se comparan
/// los movimientos cuando el usuario no es supervisor. La consulta de percepciones solo la lee, por eso
/// no lleva clave.
/// </summary>
[Keyless]
[Table("SUCURSAL")]
public class SucursalModel
{
    [Display(Name = "Código")]
    [Column("CODIGO")]
    public short Codigo { get; set; }
}
