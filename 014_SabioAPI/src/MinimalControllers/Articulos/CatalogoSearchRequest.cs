/*
 * Bundles a search request into one positional record: the query text, paging values and optional
 * filters that a caller may leave unset.
 */
namespace SabioAPI.MinimalControllers.Articulos;

/// <summary>
/// Only Query must be given; paging defaults to page 1 with a page size of 50, each nullable filter
/// defaults to null, CliDtos to zero and each flag to false.
/// </summary>
public record CatalogoSearchRequest(
    string Query,
    int Page = 1,
    int PageSize = 50,
    short? Valu = null,
    short? Mone = null,
    short? Nlis = null,
    int CliDtos = 0,
    short? Deposito = null,
    List<short>? Depositos = null,
    short? Rubr = null,
    short? Subr = null,
    short? Marc = null,
    short? Modelo = null,
    short? TipoProd = null,
    short? Esliqui = null,
    short? TDescue = null,
    short? VMstk = null,
    int? AtribNumero = null,
    int? AtribOpcion = null,
    bool IncluirNoWeb = false,
    bool EsCompras = false,
    bool IncluirCodigosPack = false,
    string? Etiqueta = null);
