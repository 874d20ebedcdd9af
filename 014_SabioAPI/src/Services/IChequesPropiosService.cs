using QuataTia.DTOs.Tesoreria;

namespace SabioAPI.Services;

/// <summary>
/// Servicio de cheques propios (Tesorería › Cheques propios). Lista los cheques PROPIOS con sus
/// filtros, modifica los dos campos reales de la planilla ≥3.6.2 (cuenta de salida y comentario),
/// anula, recupera y rechaza — SIEMPRE vía el store compartido, nunca la planilla (que es un
/// reporte, sin septimo siquiera en el menú) ni el POST al ABM. Además muestra el movimiento de
/// cada cheque (los orígenes/destinos en que se usó) y los SALDOS de cuentas y chequeras.
/// </summary>
public interface IChequesPropiosService
{
    /// <summary>Cheques propios según los filtros (caja y sucursal opcionales; el resto con valor es un WHERE).</summary>
    Task<ChequesPropiosResponseDTO> ConsultarAsync(ChequesPropiosFiltrosDTO filtros);

    /// <summary>Movimiento (origen→destino) de un cheque propio. <paramref name="chequera"/> y <paramref name="numero"/> de <see cref="ChequePropioDTO"/>.</summary>
    Task<MovimientosChequePropioResponseDTO> ObtenerMovimientosAsync(short chequera, int numero);

    /// <summary>Modifica el comentario y, si es cheque de caja, su cuenta de salida — los dos campos
    /// que la planilla ≥3.6.2 trata como reales; el resto del cheque es del banco. Los combos
    /// (<see cref="ChequesPropiosCatalogosDTO.CuentasSalida"/>) ya vienen sólo con candidatas de caja.</summary>
    Task<ModificarChequePropioResponseDTO> ModificarAsync(ModificarChequePropioRequestDTO dto);

    /// <summary>Anula un cheque propio (la planilla sólo admite cheques de caja). Mensaje
    /// abierto igual para CAJA no abierta y CAJA inexistente de la planilla — privacidad.</summary>
    Task<AnularChequePropioResponseDTO> AnularAsync(AnularChequePropioRequestDTO dto);

    /// <summary>Recupera un cheque propio anulado, con el mismo mensaje abierto.</summary>
    Task<RecuperarChequePropioResponseDTO> RecuperarAsync(RecuperarChequePropioRequestDTO dto);

    /// <summary>Rechaza el cheque propio emitido en la caja del pedido. La planilla no
    /// guarda el número del cheque rechazado, así que <see cref="RechazarChequePropioRequestDTO.Numero"/>
    /// es pura referencia del movimiento que se genera. Mensaje abierto igual para CAJA no abierta y CAJA inexistente.</summary>
    Task<RechazarChequePropioResponseDTO> RechazarAsync(RechazarChequePropioRequestDTO dto);

    /// <summary>Lista los catálogos del panel: cuentas, cajas y sucursales. <c>CuentasSalida</c> solo
    /// trae las candidatas a caja (el dato para saber cuándo la cuenta de salida del rechazo es obligatoria).</summary>
    Task<ChequesPropiosCatalogosDTO> ObtenerCatalogosAsync();

    /// <summary>
    /// Permisos del panel por caja — lo que permiten VEN y sus plazos. Cada plazo vuelve
    /// aparte (<c>HoyAdmiteAnular</c>, <c>HoyAdmiteRecuperar</c>) y llega como
    /// <see cref="Nullable{T}"/>: hay dos formas permitidas de no saber —
    /// el plazo no se leyó, y el plazo no está cargado (0)—, y son cosas distintas.
    /// </summary>
    Task<ChequesPropiosPermisosDTO> ObtenerPermisosAsync();

    /// <summary>
    /// Imprime el PDF de cheques propios del cliente, con los mismos filtros que la
    /// consulta. Devuelve los bytes crudos — base64 y nombre de archivo los arma el controller.
    /// Primitivo sin caché: cada llamada corre la planilla entera.
    /// </summary>
    Task<byte[]> ImprimirChequesAsync(ImprimirChequesPropiosRequestDTO dto);
}
