#nullable disable
using System;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Representa la tabla IMPRETOTDET9: los pasos del cálculo de cada retención (código del paso,
/// orden y valor guardado como texto). La consulta de retenciones solo la lee, por eso no lleva clave.
/// </summary>
[Keyless]
[Table("IMPRETOTDET9")]
public class IMPRETOTDET9Model
{
    [Display(Name = "Nro.Retención")]
    [Column("NUMRET")]
    public int Numret { get; set; }

    [Display(Name = "Código")]
    [Column("CODIGO")]
    public string Codigo { get; set; }

    [Display(Name = "Orden")]
    [Column("ORDEN")]
    public int Orden { get; set; }

    [Display(Name = "Valor")]
    [Column("VALOR")]
    public string Valor { get; set; }
}
