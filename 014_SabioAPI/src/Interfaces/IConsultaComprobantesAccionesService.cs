using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

namespace SabioAPI.Interfaces;

/// <summary>
/// Actions on a single voucher, most taking the same request DTO.
/// </summary>
public interface IConsultaComprobantesAccionesService
{
    /// <summary>
    /// A single call covers both voiding and restoring.
    /// </summary>
    Task<ConsultaComprobanteAccionResponseDTO> AnularRecuperarAsync(ConsultaComprobanteAccionRequestDTO request);
    /// <summary>
    /// Deletes the voucher.
    /// </summary>
    Task<ConsultaComprobanteAccionResponseDTO> EliminarAsync(ConsultaComprobanteAccionRequestDTO request);
    /// <summary>
    /// Modifies the voucher.
    /// </summary>
    Task<ConsultaComprobanteAccionResponseDTO> ModificarAsync(ConsultaComprobanteModificarRequestDTO request);
    /// <summary>
    /// Removes the voucher's applications.
    /// </summary>
    Task<ConsultaComprobanteAccionResponseDTO> DesaplicarAsync(ConsultaComprobanteAccionRequestDTO request);
    /// <summary>
    /// Changes the voucher's status.
    /// </summary>
    Task<ConsultaComprobanteAccionResponseDTO> CambiarEstadoAsync(ConsultaComprobanteCambiarEstadoRequestDTO request);
    /// <summary>
    /// A null table uses the default table.
    /// </summary>
    Task<List<ComprobanteAsientoLineaDTO>> ObtenerAsientoAsync(int asient, string? tabla = null);

    /// <summary>Resuelve el número de asiento a partir del <c>Asient</c> entrante del cliente.
    /// No inventa el número: los que no existen siguen fallando.</summary>
    Task<int> ResolverNumeroAsientoAsync(int asient, string? tabla = null);

    /// <summary>
    /// De qué registros viene el comprobante (ImportarOrigen/aplicación a liquidación) y
    /// adónde aplica a su vez (Aplicaciones/liquidación). El receptor de la factura ve sus
    /// RECIBOS, procesa sus REMITOS y los SALDOS de un RESUMEN. Los ORDENES_DE_* no figuran:
    /// nunca se consultan.
    /// </summary>
    /// <param name="aliasEmpresa">Alias a consultar explícito; si es vacío o nulo se mira el de la API.</param>
    Task<ComprobanteHistorialDTO> ObtenerAplicacionesAsync(int asient, string? tabla = null, string? aliasEmpresa = null);

    /// <summary>
    /// Qué comprobantes distintos del suyo aceptan a este como ORIGEN (los que lo traen por su
    /// importación). Una consulta a la tabla <c>Comportamientos</c>, <c>clave='ImportarOrigen'</c>, excluyendo a TESTING y
    /// al propio comprobante. Solo lectura: el verbo de la flecha es "destino lo acepta".
    /// </summary>
    /// <param name="aliasEmpresa">Alias a consultar explícito; si es vacío o nulo se mira el de la API
    /// (el de la barra superior). Solo cambia qué empresa se lee: la regla —incluida TESTING— no.</param>
    Task<ConsultaComprobanteReglasDestinoDTO> ObtenerReglasDestinoAsync(string compro, string? aliasEmpresa = null);

    /// <summary>
    /// Destinos que la matriz de compañeros habilita para el comprobante
    /// de origen, junto con la etiqueta nombre→titulo3en→codigo.
    /// </summary>
    /// <param name="cruzado">true = hermanos SIN instancias (matriz);
    /// false = compañeros del tipo con instancias.</param>
    Task<List<ConsultaComprobanteDestinoHacerOtroDTO>> ObtenerDestinosHacerOtroAsync(
        string compro, bool cruzado);

    /// <summary>
    /// Regenerates the voucher.
    /// </summary>
    Task<ConsultaComprobanteRegenerarResponseDTO> RegenerarAsync(ConsultaComprobanteRegenerarRequestDTO request);
    /// <summary>
    /// Imports the voucher's origin records.
    /// </summary>
    Task<ConsultaComprobanteImportarOrigenResponseDTO> ImportarOrigenAsync(ConsultaComprobanteAccionRequestDTO request);
    /// <summary>
    /// Reprints the voucher.
    /// </summary>
    Task<ConsultaComprobanteReimprimirResponseDTO> ReimprimirAsync(ConsultaComprobanteAccionRequestDTO request);

    /// <summary>
    /// El dialog "Enviar mail" mezcla DOS fuentes. Sale de dos querys aparte y se las
    /// junta acá para que la UI vea una sola colección:
    ///   - EDITABLE: los agregados a mano en <c>MailDestinatario</c>.
    ///   - VIGENTE:  los configurados en la solapa Avisos (las claves del mail), que
    ///     arman el destino al enviar. Marcados EDITABLE=0 en la respuesta y la UI
    ///     los pinta atenuados, sin acción de borrar; se cambian en Avisos.
    /// </summary>
    Task<ConsultaDatosReimpresionDTO> DatosReimpresionAsync(ConsultaComprobanteAccionRequestDTO request);

    /// <summary>
    /// Sends the voucher by mail.
    /// </summary>
    Task<ConsultaComprobanteAccionResponseDTO> EnviarMailAsync(ConsultaComprobanteEnviarMailRequestDTO request);
    /// <summary>
    /// Reads the voucher's settlement.
    /// </summary>
    Task<ConsultaComprobanteLiquidacionResponseDTO> ObtenerLiquidacionAsync(ConsultaComprobanteAccionRequestDTO request);
    /// <summary>
    /// Adjusts the voucher's settlement.
    /// </summary>
    Task<ConsultaComprobanteAjustarLiqResponseDTO> AjustarLiquidacionAsync(ConsultaComprobanteAjustarLiqRequestDTO request);
    /// <summary>
    /// Sends the voucher to Friar.
    /// </summary>
    Task<ConsultaComprobanteFriarResponseDTO> EnviarFriarAsync(ConsultaComprobanteFriarRequestDTO request);
    /// <summary>
    /// Sends the voucher to Ralmevan.
    /// </summary>
    Task<ConsultaComprobanteRalmevanResponseDTO> EnviarRalmevanAsync(ConsultaComprobanteRalmevanRequestDTO request);
}
