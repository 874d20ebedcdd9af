using System;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext;

/// <summary>
/// Fechas guardadas por nombre, como las lee CobrosPagosService: una fila
/// "ULTIMO_Nº_CHEQUERA_{chequera}_..." lleva el último número usado en el día de FECHA. Sus
/// consultas no nombran una clave.
/// </summary>
[Keyless]
[Table("FECHAS_TIPORECS")]
public class Fechas_TiporecsModel
{
    [Display(Name = "Nombre")]
    [Column("NOMBRE")]
    public string Nombre { get; set; } = string.Empty;

    [Display(Name = "Fecha")]
    [Column("FECHA")]
    public DateTime Fecha { get; set; }
}
