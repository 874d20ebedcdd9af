namespace QuataTia.Piezas;

/// <summary>
/// El mapa que se les muestra a los clientes: las piezas del sistema acomodadas a
/// la manera en que un rubro las mira (una clínica cuenta pacientes; un taller,
/// autos). No se leen de una base: son un catálogo fijo del que sale una foto
/// nueva en cada corrida de Sabio y va a la web. El mapa y el cuestionario cuentan
/// de las mismas piezas y del mismo modelo.
/// </summary>
public sealed record RubroPiezas(
    string Id,
    string Nombre,
    string Modelo,
    string Bajada,
    string Circuito,
    string[] PantallasBase,
    string Inicio,
    Pieza[] Piezas,
    string[] Prendidas,
    PasoFlujo[] Flujo,
    string[] Preguntas,
    string FueraDeLaWeb)
{
    /// <summary>Como lo escribe el catálogo (columnaDefault va antes que pantallasBase para
    /// que la firma no choque con la del registro).</summary>
    public RubroPiezas(string id, string nombre, string modelo, string descripcion, string textoFlujo, string columnaDefault,
        string[] pantallasBase, Pieza[] piezas, string[] piezasVitrina, PasoFlujo[] flujo, string[] preguntasSugeridas, string? aclaracion = null)
        : this(id, nombre, modelo, descripcion, textoFlujo, pantallasBase, columnaDefault, piezas, piezasVitrina, flujo, preguntasSugeridas, aclaracion) { }
}
