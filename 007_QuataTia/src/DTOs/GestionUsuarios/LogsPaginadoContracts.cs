/*
 * Shapes a paged log listing, with Total, Page and PageSize next to the Items of one page, and the
 * user and case catalogs offered as filters. The catalogs' strings start empty and are never null.
 */
namespace QuataTia.DTOs.GestionUsuarios;

public sealed class LogsPaginadoDTO
{
    public int Total { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    public List<LogItemDTO> Items { get; set; } = [];
}

public sealed class LogsCatalogosDTO
{
    public List<LogCatalogoUsuarioRowDTO> Usuarios { get; set; } = [];
    public List<LogCatalogoCasoRowDTO> Casos { get; set; } = [];
}

public sealed class LogCatalogoUsuarioRowDTO
{
    public short Numero { get; set; }
    public string Nombre { get; set; } = "";
}

public sealed class LogCatalogoCasoRowDTO
{
    public string Codigo { get; set; } = "";
    public string Label { get; set; } = "";
}
