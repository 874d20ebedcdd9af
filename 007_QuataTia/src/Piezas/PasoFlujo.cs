namespace QuataTia.Piezas;

/// <summary>
/// El uso que se le da al sistema, de punta a punta: las piezas puestas, en el
/// orden en que se van sumando sobre las pantallas base.
/// </summary>
public sealed record PasoFlujo(string Id, string Nombre, string? Detalle = null,
    string? Pieza = null, string? SinPieza = null, string? Pantalla = null)
{
}
