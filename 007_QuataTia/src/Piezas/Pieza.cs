namespace QuataTia.Piezas;

/// <summary>
/// Una pieza del cálculo. Sirve para el cliente y para quien lo pone: el cliente
/// se queda con el Resumen y con la leyenda que la acompaña; quien lo pone ve,
/// además, de qué pieza se trata y la clave del cuestionario.
/// </summary>
public sealed record Pieza(
    string Id,
    string Nombre,
    string Resumen,
    string Pregunta,
    string[] Pantallas,
    string Con,
    string Sin,
    string? Paso = null,
    string? EnElPaso = null,
    string[]? DependeDe = null,
    string? Opcion = null)
{
}
