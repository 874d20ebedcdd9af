using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.Interfaces;

/// <summary>
/// Servicio de IA de Configuración del Sistema: búsqueda por el texto crudo del
/// cliente (parámetros + casos de uso, sin fraseo del agente) + rama/nodo del menú completo.
/// Las tools del agente son wrappers finos sobre estos métodos; pueden reemplazarse por MCP.
/// </summary>
public interface IConfiguracionIAService
{
    /// <summary>Búsqueda de configuración (parámetros + casos de uso). Si vienen DOCX/RTF extraídos,
    /// cada página con texto hace hits que buscan contra la web (mensaje del cliente).</summary>
    Task<BusquedaConfiguracionDTO> BuscarAsync(string alias, string texto, int tope, CancellationToken ct,
        IReadOnlyList<(string Nombre, IReadOnlyList<string> Paginas)>? paginasWeb = null);
    /// <summary>
    /// Lists the use cases for the alias.
    /// </summary>
    Task<CasoUsoInventarioDTO> InventarioAsync(string alias, CancellationToken ct);

    /// <summary>Radiografía las FICHAS completas. codigo NO nulo devuelve TODO sin acotar la web
    /// (datos/función/funcionamiento por idioma, ramas, vistas, usuarios onshow, documentación).</summary>
    Task<CasoUsoDetalleDTO> RadiografiaCasoUsoAsync(string alias, string codigo, CancellationToken ct);
    /// <summary>
    /// Returns the full record of one general parameter.
    /// </summary>
    Task<ParametroGeneralDetalleDTO> RadiografiaParametroAsync(string alias, string codigo, CancellationToken ct);

    /// <summary>Propone el alta/cambio del caso de uso en el borrador: la cabecera en
    /// tiposcasouso (destacado y estado del caso) + el lote del detalle (opciones
    /// web multiidioma, descripcionsolicitado y los CHECKs de acceso desmarcados). Deja el resumen
    /// en RegistroConfiguracion. La radiografía devuelve la descripción DESTACADA separada.</summary>
    Task<ConfiguracionBorradorResultDTO> ProponerCasoUsoAsync(string alias, CasoUsoPedidoDTO pedido,
        ConfiguracionWriteSesion sesion, CancellationToken ct);

    /// <summary>Propone el alta/actualización del parámetro general en el borrador y deja
    /// actualizado el resumen de RegistroConfiguracion. Respeta candados y reintentos del SP 9706.</summary>
    Task<ConfiguracionBorradorResultDTO> ProponerParametroAsync(string alias, ParametroPedidoDTO pedido,
        ConfiguracionWriteSesion sesion, CancellationToken ct);

    /// <summary>Propone la baja de una rama del menú, con el usuario de la SESIÓN:
    /// usuarios distintos no comparten borradores.</summary>
    Task<ConfiguracionBorradorResultDTO> ProponerBajaRamaAsync(string alias, string codigo,
        ConfiguracionWriteSesion sesion, CancellationToken ct);

    /// <summary>Propone el alta o actualización de la rama padre en SistemaDeMenu al borrador,
    /// más su fila de resumen en RegistroConfiguracion.</summary>
    Task<ConfiguracionBorradorResultDTO> ProponerRamaAsync(string alias, RamaMenuDTO pedido,
        ConfiguracionWriteSesion sesion, CancellationToken ct);

    /// <summary>El grupo al que se otorgan los casos de uso resuelto
    /// contra el alias real: un control mal escrito NO puede colgar los casos de uso
    /// de un grupo inventado.</summary>
    Task<ConfiguracionBorradorResultDTO> ProponerOtorgarGrupoAsync(string alias, string grupo,
        IReadOnlyList<string> codigos, ConfiguracionWriteSesion sesion, CancellationToken ct);

    /// <summary>Visibilidad WEB de UN caso de uso o VARIOS, resuelta contra el
    /// alias real (Ocultar4web). Opera sobre
    /// <c>tiposcasouso</c>/<c>CasosUsoIdiomas</c>/<c>ObjetosHistoricoCUidi</c>, tablas del alias
    /// del cliente.</summary>
    Task<ConfiguracionBorradorResultDTO> ProponerVisibilidadWebAsync(string alias, IReadOnlyList<string> codigos,
        bool ocultar, ConfiguracionWriteSesion sesion, CancellationToken ct);

    /// <summary>
    /// The draft is scoped to the session's user, so different users never share drafts.
    /// </summary>
    ConfiguracionBorradorResultDTO VerBorrador(string alias, ConfiguracionWriteSesion sesion);
    /// <summary>
    /// Removes only the draft entries that match the given hints.
    /// </summary>
    ConfiguracionBorradorResultDTO SacarDelBorrador(string alias, ConfiguracionWriteSesion sesion, IReadOnlyList<string> pistas);
    /// <summary>
    /// Clears every pending entry for this session.
    /// </summary>
    ConfiguracionBorradorResultDTO LimpiarBorrador(string alias, ConfiguracionWriteSesion sesion);
    /// <summary>
    /// Writes the draft to the alias tables; until this runs, nothing in the database changes.
    /// </summary>
    Task<ConfiguracionBorradorResultDTO> AplicarAsync(string alias, ConfiguracionWriteSesion sesion, CancellationToken ct);
}
