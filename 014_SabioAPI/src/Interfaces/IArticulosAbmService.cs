using QuataTia.DTOs.Articulos;

namespace SabioAPI.Interfaces;

/// <summary>
/// Lógica de negocio del mantenimiento de artículos (ABM).
/// </summary>
public interface IArticulosAbmService
{
    /// <summary>
    /// Permisos efectivos del use case (HEB02363) y variantes seleccionadas para fraccionados (HEPON0016).
    /// </summary>
    /// <remarks>
    /// Lo consume el dispatcher <c>artDispatcher</c> (ver <c>ArticulosAbmApiClient.ObtenerConfigAsync</c>
    /// y <c>Frontend/wwwroot/js/sabio-articulos-abm-dispatcher.js</c>).
    /// </remarks>
    Task<ArticuloABMConfigDTO> ObtenerConfigAsync(string useCaseCodigo = null);

    /// <summary>
    /// Combos del ABM (rubros, marcas, unidades, ivas, etc.) usando los parámetros configurados para fraccionados y depósito por defecto.
    /// </summary>
    /// <remarks>
    /// Lo consume <c>ArticulosAbmApiClient.ObtenerLookupsAsync</c>
    /// para poblar los combos de la grilla interpretada por el dispatcher JS.
    /// </remarks>
    Task<ArticuloABMLookupsDTO> ObtenerLookupsAsync();

    /// <summary>
    /// Ficha detallada del artículo: cabecera, precios por lista, composición, sustitutos, atributos e imagen principal.
    /// </summary>
    Task<ArticuloABMFichaResponseDTO> ObtenerFichaAsync(string codart);

    /// <summary>
    /// Grabación unificada de un artículo (alta, actualización o eliminación). El campo <c>estado</c>
    /// del request determina qué SP de Firebird dispara (<c>ItemArticuloA</c> / <c>ItemArticuloM</c> /
    /// <c>ItemArticuloB</c>), validaciones previas y SPs de custom layer.
    /// </summary>
    Task<ArticuloABMGuardarResponseDTO> GuardarAsync(ArticuloABMGuardarRequestDTO request);

    /// <summary>
    /// Eliminación de un artículo. Wrapper funcional sobre el SP <c>ItemArticuloB</c>; sigue
    /// estando expuesto como endpoint independiente por compatibilidad con el cliente del
    /// dispatcher post-redux (<c>POST /api/articulos-abm/eliminar</c>)
    /// y con los tests E2E HEB02363 (TC_02_*). Internamente delega en <see cref="GuardarAsync"/>
    /// con <c>estado=B</c>; toda la lógica del SP y de las confirmaciones se reutiliza.
    /// </summary>
    Task<ArticuloABMGuardarResponseDTO> EliminarAsync(ArticuloABMEliminarRequestDTO request);

    /// <summary>
    /// Copia los datos de un artículo existente sobre un artículo nuevo (<c>CodartPar</c>). Wrapper
    /// funcional sobre el SP <c>ItemArticuloC</c>; sigue estando expuesto como endpoint
    /// independiente por compatibilidad con el cliente del dispatcher post-redux
    /// (<c>POST /api/articulos-abm/copiar</c>) y con los tests E2E
    /// HEB02363 (TC_04_02_Copiar_Articulo). Para alinear con la lógica centralizada se delega
    /// a través de <see cref="GuardarAsync"/> con <c>estado=C</c>; el dispatcher JS1 hace el
    /// rehidratado defensivo posterior con <c>GET /api/articulos-abm/ficha</c> tras la copia.
    /// </summary>
    Task<ArticuloABMGuardarResponseDTO> CopiarAsync(ArticuloABMCopiarRequestDTO request);

    /// <summary>
    /// Graba en un solo lote las altas / modificaciones / bajas de artículos resultantes de la
    /// importación (pasos 7.d + 7.e). Las filas en <paramref name="filas"/> deben ser ya
    /// validadas por <see cref="ArticuloLoteValidador"/> y completadas por
    /// <see cref="ArticuloLoteCompletador"/>. Para cada fila se dispara el SP correspondiente
    /// (<c>ItemArticuloA</c> / <c>ItemArticuloM</c> /
    /// <c>ItemArticuloB</c>) con el mismo cableado que <see cref="GuardarAsync"/> y personalizados
    /// pre/post; ante falla se hace rollback del lote completo (todas las filas afectadas).
    /// El parámetro <paramref name="estado"/> indica con qué botón del CRUD corrobora la importación
    /// (ALTAS / MODIFICACIONES / BAJA), que se toma del botón también seleccionado (mismo botón alta
    /// para todas las filas nuevas al grabar dentro del lote). Retorna el resultado en formato
    /// envelope <c>{ ok, articulos[], errores[], advertencias[] }</c> exigido por
    /// <see cref="ILoteOperador"/>, con
    /// códigos numéricos <c>L1..L8</c>
    /// (ver CONTRATO_API_ARTICULOS_ABM §6.d.6). Además persiste el reporte técnico
    /// (<c>DESCRIPCION</c> y <c>DETALLE</c> de <c>MensajeTemporalArticulos</c>) para la consulta
    /// del paso 10.
    /// </summary>
    Task<LoteResultado> GrabarTandaAsync(
        IReadOnlyList<ArticuloLoteFila> filas,
        LoteEstado estado,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Mensaje técnico de servidor cuando el usuario no tiene permiso de alta
    /// (<see cref="UsecasePermisos.ArtPlantilla"/> ni <see cref="UsecasePermisos.ArtPlantillaLegacy"/>).
    /// </summary>
    Task<string> SinPermisoAltaAsync();

    /// <summary>
    /// Recalcula los precios de un artículo mock para notificar cambios de parámetros y costos.
    /// Retorna todos los valores calculados sin necesidad de round-trip extra.
    /// </summary>
    ArticuloABMCalculoPreciosResponseDTO CalcularPrecios(ArticuloABMCalculoPreciosRequestDTO request);

    /// <summary>
    /// Busca artículos por texto libre (nombre o código) y retorna un máximo de <paramref name="take"/> resultados,
    /// incluyendo la composición (hijos) de cada artículo.
    /// </summary>
    Task<List<ArticuloABMBusquedaItemDTO>> BuscarArticulosAsync(string texto, int take = 30);

    /// <summary>
    /// Genera el PDF del listado de artículos con los mismos filtros/orden que la grilla.
    /// Devuelve bytes del PDF o arroja excepción con mensaje de usuario.
    /// </summary>
    Task<byte[]> ImprimirListadoAsync(ArticuloABMImprimirRequestDTO request);
}
