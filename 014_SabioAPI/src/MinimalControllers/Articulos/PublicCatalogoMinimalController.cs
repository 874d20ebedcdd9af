/*
 * Declares request shapes for catalog search: a free-text query with paging (default 100 per page)
 * and an optional MarcaId.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Interfaces;

namespace SabioAPI.MinimalControllers.Articulos;

public record PublicCatalogoSearchRequest(
    string? Query,
    int Page = 1,
    int PageSize = 100,
    int? MarcaId = null);

/// <summary>
/// Extends the article filter with an ETIQUETA value.
/// </summary>
public class FiltroCatalogoRequest : FiltroArticulosModel
{
    public string? ETIQUETA { get; set; }
}
