namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// Cómo se muestra el valor de una <see cref="AvisoColumna"/> en el aviso: texto, número, importe o fecha.
/// </summary>
public enum AvisoTipoColumna
{
    Texto,
    Numero,
    Importe,
    Fecha
}
