using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.Interfaces;

/// <summary>
/// Servicio de IA de Comprobantes: permisos + radiografía del tipo de comprobante.
/// Sigue el patrón de IConfiguracionIAService: lee la BASE E INTERPRETA, nunca ejecuta código del cliente.
/// </summary>
public interface IComprobantesIAService
{
    /// <summary>Radiografía la FICHA del tipo ENTERA en UNA respuesta: cabecera, destino/cuenta/
    /// mov-cta, numeración (bocas), circuito de aprobación, obsolmedornes de comprobantes y retenciones.
    /// Lista vacía en una sección = falta configurar (es información, no problema).</summary>
    Task<ComprobanteTipoRadiografiaDTO> RadiografiaTipoAsync(string alias, string codigo, CancellationToken ct, bool operadorSupervisor = false);

    /// <summary>Inventario de comprobantes de la empresa: los "conceptos"
    /// (gestión/expresión/asiento+%IVA, de lo tildado en comportamientos) que la empresa USA,
    /// modelos de impresión E impresoras usados, y tipos asignados a usuarios.</summary>
    Task<ComprobanteInventarioDTO> InventarioAsync(string alias, CancellationToken ct, bool operadorSupervisor = false);

    /// <summary>Captura de diagnóstico: caja/boca definida y talonario válido en
    /// BocaTalonarios, vencimiento y numerador en Parametros1 del comprobante (y del PVCM de
    /// las familias si las tiene asignadas).</summary>
    Task<ComprobanteNumeracionDiagnosticoDTO> DiagnosticarNumeracionAsync(
        string alias, string codigo, string? letra, short? boca,
        IReadOnlyList<string>? retenciones, short? unineg, CancellationToken ct, bool operadorSupervisor = false);

    /// <summary>Comprobantes configurados por cada familia (ComprobantesPorVendedorClienteMoneda).</summary>
    Task<IReadOnlyDictionary<string, string>> ComprobantesDeFamiliasAsync(
        string alias, IReadOnlyCollection<string> familias, CancellationToken ct);

    /// <summary>Arma y graba los talonarios que les faltan a los comprobantes fiscales de venta para las
    /// letras que emite la empresa (después de cambiar su condición frente al IVA).</summary>
    Task<(List<string> Ejemplos, string? Error)> AlinearNumeracionAsync(string alias, CancellationToken ct);

    /// <summary>Propone el circuito de aprobación al borrador (descamada objetos,
    /// cadena unineg→revisor→autorizador→superior→director, opción 1/2 como supuestos).</summary>
    Task<ComprobanteBorradorResultDTO> ProponerFlujoAsync(string alias, ComprobanteFlujoRequestDTO pedido,
        ComprobanteWriteSesion sesion, CancellationToken ct);

    /// <summary>Propone los TRAMOS de un circuito existente (tabla Circuitos), al mismo
    /// borrador: talonario, itinerario, seguimiento por cuotas, texto, encabezado
    /// e imputaciones presupuestarias.</summary>
    Task<ComprobanteBorradorResultDTO> ProponerTramosAsync(string alias, ComprobanteTramosRequestDTO pedido,
        ComprobanteWriteSesion sesion, CancellationToken ct);

    /// <summary>Propone en el borrador la FICHA del tipo (cabecera pestaña 1): nombre,
    /// letra, AFIP, acciones, el llamado/circuito como campos de primer nivel, FiscalPuc,
    /// tildes AFIP (respetando lo ya tildado) y calificación mov-cta. Candados: letra/AFIP no
    /// se tocan con datos. Aplica tablas
    /// puente+madres (TiposCom, cabecera TiposComDatos, TipoComprobante_* con conservación,
    /// PuntoVentaComprobante.Descripcion). Deja resumen en RegistroConfiguracion.</summary>
    Task<ComprobanteBorradorResultDTO> ProponerTipoAsync(string alias, ComprobanteTipoRequestDTO pedido,
        ComprobanteWriteSesion sesion, CancellationToken ct);

    /// <summary>Propone la grilla de COMPORTAMIENTOS del comprobante al borrador: el lote
    /// entero o una regla suelta (FacturarA, MinTotalComprobantesMoneda, AfectaCajaComprobanteProyecto,
    /// TransferenciaBancaria/FE) hacia las tablas de datos (Comportamientos, FacturarA, ComprobantesPorProyecto,
    /// ComprobantesByMonedas, TiposComDatos.DatosExternosFE) y el resumen en RegistroConfiguracion.</summary>
    Task<ComprobanteBorradorResultDTO> ProponerComportamientosAsync(string alias, ComprobanteComportamientosRequestDTO pedido,
        ComprobanteWriteSesion sesion, CancellationToken ct);

    /// <summary>
    /// The supervisor flag defaults to false, so the default call gets the non-supervisor view.
    /// </summary>
    Task<ComprobanteCajasListadoDTO> ListarCajasAsync(string alias, CancellationToken ct, bool operadorSupervisor = false);

    /// <summary>
    /// Adds a cash-box proposal to the session draft without writing to the tables; AplicarAsync
    /// writes it.
    /// </summary>
    Task<ComprobanteBorradorResultDTO> ProponerCajaAsync(string alias, ComprobanteCajaRequestDTO pedido,
        ComprobanteWriteSesion sesion, CancellationToken ct);

    // -------- borrador: el sistema agrega o saca, de a poco, sin pisar --------
    ComprobanteBorradorResultDTO VerBorrador(string alias, ComprobanteWriteSesion sesion);
    /// <summary>
    /// Removes only the draft entries that match the given hints and leaves the rest pending.
    /// </summary>
    ComprobanteBorradorResultDTO SacarDelBorrador(string alias, ComprobanteWriteSesion sesion, IReadOnlyList<string> pistas);
    /// <summary>Renombre del comprobante en el borrador (sobre lo pendiente).</summary>
    Task<ComprobanteBorradorResultDTO> RenombrarEnBorradorAsync(string alias, ComprobanteWriteSesion sesion,
        string viejo, string nuevo, CancellationToken ct);
    /// <summary>Asienta la descripción detallada del tipo (tabla ObjetosDescripciones) en el borrador.</summary>
    ComprobanteBorradorResultDTO DescribirEnBorrador(string alias, ComprobanteWriteSesion sesion, string codigo, string descripcion);
    /// <summary>
    /// Empties the whole draft for this session.
    /// </summary>
    ComprobanteBorradorResultDTO LimpiarBorrador(string alias, ComprobanteWriteSesion sesion);
    /// <summary>
    /// Writes the pending draft into the alias tables.
    /// </summary>
    Task<ComprobanteBorradorResultDTO> AplicarAsync(string alias, ComprobanteWriteSesion sesion, CancellationToken ct);

    // -------- propuestas publicadas --------
    Task<ComprobanteBorradorResultDTO> AplicarDraftAsync(string aliasClaims, string usuario, string id, CancellationToken ct);
    /// <summary>
    /// Published drafts are looked up by claims alias, user and id, so one user cannot reach
    /// another's draft.
    /// </summary>
    string RetomarDraft(string aliasClaims, string usuario, string id);
    /// <summary>
    /// The data alias and the claims alias are passed separately, and the published draft is stored
    /// under the claims alias.
    /// </summary>
    ComprobantePreviaPropuestaDTO PublicarDraft(ComprobanteWriteSesion sesion, string aliasDatos, string aliasClaims);
    /// <summary>
    /// Returns the preview of a published draft.
    /// </summary>
    ComprobantePreviaPropuestaDTO ObtenerDraft(string aliasClaims, string usuario, string id);
    /// <summary>
    /// Returns the most recent published draft for this user.
    /// </summary>
    ComprobantePreviaPropuestaDTO UltimoDraft(string aliasClaims, string usuario);
}
