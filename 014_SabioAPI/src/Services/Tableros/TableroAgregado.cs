namespace SabioAPI.Services.Tableros;

/// <summary>
/// Un agregado que pide una expresión de tablero: la función (suma, promedio, min, max, cuenta,
/// distintos) y la columna real del cubo; sin columna, cuenta filas.
/// </summary>
internal sealed record TableroAgregado(string Funcion, string? Campo);
