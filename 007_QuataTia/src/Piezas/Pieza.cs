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
    /// <summary>Como la escribe el catálogo: quiere es la pregunta, rutas las pantallas,
    /// aparece el paso del flujo y etiquetaSolicitud la opción que la prende.</summary>
    public Pieza(string id, string nombre, string resumen, string? quiere, string[] rutas, string recomendacion,
        string sinPieza, string? aparece = null, string? detalle = null, string? etiquetaSolicitud = null)
        : this(id, nombre, resumen, quiere, rutas, recomendacion, sinPieza, aparece, detalle, null, etiquetaSolicitud) { }

    /// <summary>La clave con que se guarda la pieza: su id.</summary>
    public string Clave => Id;
    public string Descripcion => Resumen;

    /// <summary>La clave sin espacios; null si viene vacía.</summary>
    public static string? Limpio(string? clave) => string.IsNullOrWhiteSpace(clave) ? null : clave.Trim();
}
