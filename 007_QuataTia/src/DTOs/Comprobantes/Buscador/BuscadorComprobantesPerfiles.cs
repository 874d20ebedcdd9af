namespace QuataTia.DTOs.Comprobantes.Buscador;

/// <summary>
/// Perfil de búsqueda que el finder de comprobantes (Finder2) habilita para cada tipo de comprobante.
/// Se viaja como query param "perfil" hacia Buscadores/Cargar y, desde el marco, aparece como tag del
/// filtro armado. Debe coincidir caracter a caracter con los perfiles evaluados en el servidor
/// (ese es el consumidor real: el servidor aplica la restricción SQL).
/// </summary>
public static class BuscadorComprobantesPerfiles
{
    /// <summary>
    /// Un solo perfil canónico por comprobante. Coincidencia ordinal y case-sensitive con los
    /// perfiles del servidor.
    /// </summary>
    public const string Remitos = "REMITOS";
    /// <summary>
    /// These must match the server profiles character for character, case included.
    /// </summary>
    public const string Facturas = "FACTURAS";
    public const string Liquidaciones = "LIQUIDACIONES";
    public const string Movcontables = "MOVCONTABLES";
    public const string Recibos = "RECIBOS";
}
