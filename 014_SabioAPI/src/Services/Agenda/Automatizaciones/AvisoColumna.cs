namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// Columna de un <see cref="AvisoListado"/>.
/// La lista de columnas y el array de valores de cada fila
/// deben tener el mismo orden.
/// </summary>
public sealed record AvisoColumna(
    string Nombre, AvisoTipoColumna Tipo = AvisoTipoColumna.Texto);
