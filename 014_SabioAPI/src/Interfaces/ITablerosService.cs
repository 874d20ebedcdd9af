using SabioAPI.Services.Tableros;
using QuataTia.DTOs.Tableros;

namespace SabioAPI.Interfaces;

/// <summary>
/// Tableros y reportes editables (Etapa AE). Un único servicio con modos por quién consulta:
/// el usuario final consume vista + datos y nada más; la autoría la agrega el modo autor.
///
/// Los filtros salen todos por parámetros (nada por concatenación) y el único FROM posible
/// es la vista generada desde un objeto del catálogo.
/// </summary>
public interface ITablerosService
{
    /// <summary>
    /// Los tableros a disposición del usuario al entrar.
    /// </summary>
    Task<TablerosInicioDTO> InicioAsync(TableroQuien quien, CancellationToken ct);

    /// <summary>
    /// Los tableros visibles para el usuario pasado.
    /// </summary>
    Task<TablerosInicioDTO> VisiblesAsync(TableroQuien quien, CancellationToken ct);

    /// <summary>La vista adaptada al usuario — el JSON del front la renderiza (AE-9 / C-5).</summary>
    Task<TableroVistaDTO> VistaAsync(TableroQuien quien, string codigo, CancellationToken ct);

    /// <summary>
    /// The data behind the dashboard codigo for this user; the query is shaped by the request.
    /// </summary>
    Task<TableroDatosDTO> DatosAsync(TableroQuien quien, string codigo, TableroDatosRequestDTO request, CancellationToken ct);

    /// <summary>
    /// Filtros manuales + visual + página. Los filtros del visitante van todos por parámetros.
    /// </summary>
    Task<TableroDatosDTO> ConsultarAsync(
        TableroQuien quien, string codigo, string pagina,
        TableroVisualDTO visual, List<TableroFiltroDTO> filtros,
        bool conFiltrosPorDefecto, bool borrador, CancellationToken ct);

    // ---------------------------------------------------------------------------
    // Modo AUTOR — la herramienta que crea/edita/publica tableros (Etapa AF).
    // ---------------------------------------------------------------------------
    Task<TablerosDisenoListaDTO> ListaDisenoAsync(TableroQuien quien, CancellationToken ct);

    /// <summary>El borrador del autor; si no hay, el publicado.</summary>
    Task<TableroDisenoDTO> DisenoAsync(TableroQuien quien, string codigo, CancellationToken ct);

    /// <summary>
    /// Creates an empty dashboard with only a name.
    /// </summary>
    Task<TableroGuardadoDTO> NuevoAsync(TableroQuien quien, string nombre, CancellationToken ct);

    /// <summary>
    /// Saves the author's draft; nothing is visible to end users until PublicarAsync.
    /// </summary>
    Task<TableroGuardadoDTO> GuardarAsync(TableroQuien quien, TableroDefinicionDTO definicion, CancellationToken ct);

    /// <summary>
    /// Runs the draft against real data without publishing it.
    /// </summary>
    Task<TableroPruebaDTO> ProbarAsync(TableroQuien quien, string codigo, TableroProbarRequestDTO request, CancellationToken ct);

    /// <summary>
    /// Turns the author's draft into the published dashboard.
    /// </summary>
    Task<TableroPublicadoDTO> PublicarAsync(TableroQuien quien, string codigo, CancellationToken ct);

    /// <summary>
    /// Throws away the draft, so DisenoAsync falls back to the published version.
    /// </summary>
    Task<TableroGuardadoDTO> DescartarAsync(TableroQuien quien, string codigo, CancellationToken ct);

    /// <summary>
    /// The flag both archives and restores the dashboard.
    /// </summary>
    Task<TableroGuardadoDTO> ArchivarAsync(TableroQuien quien, string codigo, bool archivado, CancellationToken ct);

    /// <summary>Borra del todo el tablero.</summary>
    Task<TableroGuardadoDTO> EliminarAsync(TableroQuien quien, string codigo, CancellationToken ct);

    /// <summary>
    /// Refreshes the dashboard and returns the updated view.
    /// </summary>
    Task<TableroVistaDTO> ActualizarAsync(TableroQuien quien, string codigo, CancellationToken ct);

    /// <summary>
    /// The branches available to this author.
    /// </summary>
    Task<TableroRamasDTO> RamasAsync(TableroQuien quien, CancellationToken ct);

    /// <summary>
    /// El motor de migración de dashboards: por cada tablero basado en convenciones
    /// antiguas arma su versión nueva, la comprueba y la reemplaza; lo que no mapea
    /// pasa a manual.
    /// </summary>
    Task<TableroMigracionDTO> MigrarDashboardsAsync(TableroQuien quien, CancellationToken ct);
}
