namespace QuataTia.Implementaciones;

/// <summary>
/// El destino de una respuesta del relevamiento cuando se lleva: alguno de ellos la
/// configura sola, otro pide que lo haga una persona en una pantalla, y otro no
/// configura nada.
/// </summary>
public static class ImplementacionDestinos
{
    public const string Sola = "SOLA";
    public const string Guiado = "GUIADO";
    public const string Selrovik = "SELROVIK";
    public const string Informa = "INFORMA";

    public static readonly IReadOnlyList<string> Todos = [Sola, Guiado, Selrovik, Informa];

    public static string Normalizar(string destino) => (destino ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Only INFORMA and unknown values return false, so a misspelled destination counts as
    /// configuring nothing.
    /// </summary>
    public static bool Configura(string destino)
    {
        var normalizado = Normalizar(destino);
        return normalizado is Sola or Guiado or Selrovik;
    }

    /// <summary>
    /// The default branch also catches unknown text, which gets labeled "Informa" with no sign that
    /// it is invalid.
    /// </summary>
    public static string Nombre(string destino) => Normalizar(destino) switch
    {
        Sola => "Se configura sola",
        Guiado => "Paso guiado",
        Selrovik => "Selrovik o a mano",
        _ => "Informa",
    };

    /// <summary>
    /// Same fallback as Nombre: any unrecognised destination gets the Informa detail text.
    /// </summary>
    public static string Detalle(string destino) => Normalizar(destino) switch
    {
        Sola => "El sistema la aplica al llevar el relevamiento a la base.",
        Guiado => "La configura una persona, en una pantalla que ya se sabe cuál es.",
        Selrovik => "Es configuración sin un camino armado: la hace Selrovik en la base del cliente, o una persona.",
        _ => "No configura nada: sirve para la demo, la migración o el plan.",
    };
}
