using System.Collections.Generic;

namespace SabioAPI.Services.Domain;

public sealed partial class ImportacionesListaService : ServiceErrorBase
{
    // Celda normalizada: texto visible, número si se pudo leer, y el valor crudo.
    private readonly record struct Celda(string Texto, decimal? Numero, bool EsTexto = false, string Crudo = "");

    // Fila de la lista de origen con su código y precio.
    private sealed record FilaOrigen(string Codigo, decimal Precio, string? Anterior = null, string? Texto = null, string? Linea = null);

    // Resultado de detectar las columnas de código y precio en la planilla.
    private sealed record Deteccion(bool Pares, string TituloCodigo, string TituloPrecio, List<FilaOrigen> Filas);

    /// <summary>
    /// Catalogue item with costs, discounts, category and make/model. Subrub is always set, while
    /// Rubro and the cost and discount fields may be null. Names travel alongside the numeric Marca
    /// and Modelo ids.
    /// </summary>
    private sealed record ArticuloLite(
        string Codigo,
        string Codabr,
        string Codbar,
        string Descri,
        decimal? Cosrep,
        decimal? Prelis,
        decimal? Bonifi,
        decimal? Poruti,
        short Subrub,
        short? Rubro,
        string RubroNombre,
        string SubrubroNombre,
        string MarcaNombre,
        string ModeloNombre,
        int Marca,
        int Modelo);
}
