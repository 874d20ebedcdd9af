using System.Text.Json.Serialization;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tesoreria;

public class ConciliacionFiltrosDTO
{
    public short CuentaBancaria { get; set; }

    /// <summary>0 = no conciliados, 1 = conciliados, 2 = todos.</summary>
    public int Estado { get; set; } = 2;

    public DateTime? FecContableDesde { get; set; }

    public DateTime? FecContableHasta { get; set; }

    public DateTime? FecExtractoDesde { get; set; }

    public DateTime? FecExtractoHasta { get; set; }

    public string? Contiene { get; set; }

    /// <summary>0 = todos, otro valor = tipo de movimiento (numero del tipo).</summary>
    public short TipoMovimiento { get; set; }

    public string? Extracto { get; set; }
}

public class ConciliacionResponseDTO : ResponseModelDTO
{
    public List<LibroBancoFilaDTO> Filas { get; set; } = [];
}

// =============================================================================
// CONCILIAR CON INTELIGENCIA ARTIFICIAL
//
// La IA compara el extracto bancario (bfd) contra los movimientos del libro bancario
// y arma los matcheos propuestos. Es un optimizador de sugerencias: el usuario
// confirma y la conciliacion se guarda por el guardado normal.
// =============================================================================

/// <summary>Un movimiento del extracto bancario del período (bloque superior de la hoja).</summary>
public class MovimientoExtractoDTO
{
    /// <summary>
    /// Position of the line in the parsed statement; matches point back to it through
    /// IndiceExtracto.
    /// </summary>
    public int Indice { get; set; }

    public DateTime? Fecha { get; set; }

    public decimal Debito { get; set; }

    public decimal Credito { get; set; }

    public string? Referencia { get; set; }

    public string? Descripcion { get; set; }

    public string? Cuit { get; set; }

    /// <summary>Texto crudo de la línea del extracto, enviado a la IA para validación semántica.</summary>
    public string? LineaOriginal { get; set; }

    /// <summary>
    /// Código de banco del extracto resuelto contra BAN_CUE (Codban). Sirve para mostrar la
    /// cuenta contable/bancaria correspondiente al movimiento en nuevos movimientos.
    /// </summary>
    public short? CodigoBancoSugerido { get; set; }

    public string? CodigoBancoNombre { get; set; }

    public string? CodigoBancoCuenta { get; set; }
}

/// <summary>Un matcheo propuesto por la IA: una línea del extracto con su movimiento del ERP.</summary>
public class ConciliacionIAMatchDTO
{
    /// <summary>False si el usuario descartó la sugerencia en la vista previa.</summary>
    public bool Incluir { get; set; } = true;

    /// <summary>
    /// Points back to MovimientoExtractoDTO.Indice of the statement line this match belongs to.
    /// </summary>
    public int IndiceExtracto { get; set; }

    public DateTime? FechaExtracto { get; set; }

    public decimal DebitoExtracto { get; set; }

    public decimal CreditoExtracto { get; set; }

    public string? ReferenciaExtracto { get; set; }

    public string? DescripcionExtracto { get; set; }

    /// <summary>
    /// Display text of the ERP movement; Asient, Reglon and NumeroCuenta identify the row itself.
    /// </summary>
    public string MovimientoErp { get; set; } = string.Empty;

    public short NumeroCuenta { get; set; }

    public int Asient { get; set; }

    public short Reglon { get; set; }

    public DateTime FechaErp { get; set; }

    public DateTime? FechaVencimientoErp { get; set; }

    public string? ReferenciaErp { get; set; }

    public decimal DebeErp { get; set; }

    public decimal HaberErp { get; set; }

    /// <summary>
    /// Porcentaje de coincidencia (1-100) entre el movimiento del ERP y el del extracto:
    /// qué tanto coinciden fecha, importe y referencia. Se usa para resaltar las diferencias.
    /// </summary>
    [JsonIgnore]
    public int Coincidencia
    {
        get
        {
            // The score starts at 100 and loses points for amount gap, date gap and model
            // confidence, then is clamped to 1-100.
            var puntaje = 100m;

            // La diferencia de importe resta en proporción al total del movimiento del ERP, hasta 30 puntos.
            var total = DebeErp > 0 ? DebeErp : HaberErp;
            if (DiferenciaImporte != 0 && total > 0)
            {
                // Each 1% of gap costs 30 points, so the cap is reached at 1%. Example: a gap of
                // 50 on 10000 is 0.5%, which costs 15 points.
                puntaje -= Math.Min(30m, (Math.Abs(DiferenciaImporte) / total) * 3000m);
            }

            {
                // Defaults to 15 points when the statement line has no date.
                var pesoFecha = 15m;
                if (FechaExtracto.HasValue)
                {
                    var dias = Math.Abs((FechaErp.Date - FechaExtracto.Value.Date).Days);
                    if (FechaVencimientoErp.HasValue)
                    {
                        // The closer of the posting date and the due date is the one that counts.
                        dias = Math.Min(dias, Math.Abs((FechaVencimientoErp.Value.Date - FechaExtracto.Value.Date).Days));
                    }
                    // Costs 2 points per day up to 5 days, then 10 plus 1 per extra day, capped at
                    // 30. Example: 3 days cost 6, and 12 days cost 17.
                    pesoFecha = Math.Min(30m, dias <= 5 ? dias * 2m : 10m + (dias - 5));
                }
                // A matching reference halves the date penalty.
                puntaje -= MismaReferencia ? pesoFecha / 2m : pesoFecha;
            }

            // La confianza del modelo no resta más de 30 puntos; los matcheos deterministas no restan.
            if (!string.Equals(Origen, "Determinista", StringComparison.OrdinalIgnoreCase))
            {
                // Any value other than Alta or Media, including null or a typo, costs the full 30.
                var resta = Confianza switch
                {
                    "Alta" => 5m,
                    "Media" => 15m,
                    _ => 30m,
                };
                puntaje -= resta;
            }

            // Example: a Media AI match with no amount gap, 2 days apart and different references
            // gives 100 - 4 - 15 = 81.
            return (int)Math.Clamp(Math.Round(puntaje, MidpointRounding.AwayFromZero), 1m, 100m);
        }
    }

    /// <summary>True cuando las referencias del extracto y del ERP visibles en la grilla coinciden.</summary>
    private bool MismaReferencia
    {
        get
        {
            // References are compared by digits only, with leading zeros dropped, so "A-00123"
            // equals "123".
            var ext = SoloDigitos(ReferenciaExtracto);
            // When the statement reference has no digits, the references never count as matching.
            return ext.Length > 0 && ext == SoloDigitos(ReferenciaErp);
        }
    }

    private static string SoloDigitos(string? texto)
        => string.IsNullOrWhiteSpace(texto)
            ? string.Empty
            : new string([.. texto.Where(char.IsDigit)]).TrimStart('0');

    /// <summary>Confianza del emparejamiento: Alta, Media o Baja.</summary>
    public string Confianza { get; set; } = "Media";

    /// <summary>
    /// Origen del match:
    ///   Determinista = matcheo prioritario por referencia exacta o regla bancaria (código bancario).
    ///   IA           = match difuso evaluado por el modelo.
    /// </summary>
    public string Origen { get; set; } = "Determinista";

    /// <summary>
    /// Código de banco del extracto resuelto contra BAN_CUE. Lo usa el modal al presionar un
    /// match o un faltante: si está presente, Codban se preselecciona y el usuario ve la
    /// cuenta contable correspondiente al movimiento.
    /// </summary>
    public short? CodigoBancoSugerido { get; set; }

    public string? CodigoBancoNombre { get; set; }

    public string? CodigoBancoCuenta { get; set; }

    public string? Justificacion { get; set; }

    /// <summary>
    /// Diferencia en pesos entre el importe del extracto y el del movimiento del ERP
    /// (matcheos 1:N). 0 cuando coincide al peso. Lo muestra la vista previa.
    /// </summary>
    public decimal DiferenciaImporte { get; set; }

    /// <summary>
    /// Fecha de conciliación ya registrada en el ERP (Ban.FecCon), o nulo si todavía no fue conciliado.
    /// </summary>
    public DateTime? FecConPropuesta { get; set; }

    /// <summary>
    /// Extracto (Ban.ExtCon) ya conciliado contra este movimiento ERP, o nulo si todavía
    /// no fue conciliado.
    /// </summary>
    public string? ExtConPropuesto { get; set; }

    /// <summary>Alerta: el match no es seguro, destacar en la vista previa (diferencia de importe u otra duda).</summary>
    public bool RequiereRevision { get; set; }
}

/// <summary>Resultado de la IA: la propuesta de matcheo para revisar. No escribe nada.</summary>
public class ConciliacionIAPreviewResponseDTO : ResponseModelDTO
{
    public int CantExtracto { get; set; }

    public int CantNoConciliado { get; set; }

    /// <summary>Matcheos resueltos por regla determinista (referencia exacta / código bancario).</summary>
    public int CantDeterminista { get; set; }

    /// <summary>Matcheos armados por el modelo de IA.</summary>
    public int CantIA { get; set; }

    public string? Resumen { get; set; }

    /// <summary>
    /// Matches flagged Incluir=false stay in this list and are filtered out only when the user
    /// saves.
    /// </summary>
    public List<ConciliacionIAMatchDTO> Matches { get; set; } = [];

    public List<MovimientoExtractoDTO> ExtractoSinMatch { get; set; } = [];

    public List<LibroBancoFilaDTO> ErpSinMatch { get; set; } = [];

    /// <summary>Tipos de movimiento para cargar desde la vista previa los movimientos del extracto sin match.</summary>
    public List<LibroBancoTipoMovimientoDTO> TiposMovimiento { get; set; } = [];

    /// <summary>Cuenta efectivamente usada para la preliminar (la forzada o la detectada).</summary>
    public short CuentaUtilizada { get; set; }

    /// <summary>Descripción de la cuenta usada, si está disponible.</summary>
    public string? CuentaUtilizadaDescripcion { get; set; }

    /// <summary>True cuando el usuario no seleccionó una cuenta y la IA la detectó del extracto.</summary>
    public bool CuentaDetectadaPorIA { get; set; }

    /// <summary>Fecha máxima del extracto parseado: candidata a sugerir en los faltantes.</summary>
    public DateTime? FechaExtractoDefault { get; set; }

    public string? ExtractoIdDefault { get; set; }

    /// <summary>Rango de fechas ocupado por los movimientos del extracto parseado (para validar antes).</summary>
    public DateTime? FechaExtractoDesde { get; set; }

    public DateTime? FechaExtractoHasta { get; set; }

    /// <summary>Rango de fechas ocupado por los movimientos ERP del preliminar (para confirmar antes).</summary>
    public DateTime? FechaErpDesde { get; set; }

    public DateTime? FechaErpHasta { get; set; }

    /// <summary>
    /// Mes base (día 1) usado para acotar los candidatos ERP. Null cuando no se aplicó.
    /// </summary>
    public DateTime? PeriodoDesde { get; set; }
}

/// <summary>Un faltante del extracto (sin match en el ERP) que el usuario quiere cargar como movimiento.</summary>
public class ConciliacionIAFaltanteItemDTO
{
    public DateTime? Fecha { get; set; }

    /// <summary>
    /// Un mismo movimiento de extracto representa o bien el débito o bien el crédito,
    /// nunca ambos — el modal manda uno solo en Debito/Credito y el TipoMovimiento según corresponda.
    /// </summary>
    public decimal Debito { get; set; }

    /// <summary>
    /// Only one of Debito and Credito is set per item; the other stays zero.
    /// </summary>
    public decimal Credito { get; set; }

    public string? Descripcion { get; set; }

    public string? Referencia { get; set; }

    /// <summary>
    /// Tipo de movimiento del libro bancario, seleccionado por el usuario desde el modal.
    /// El modal filtra los tipos de entrada/salida según si cargó en Débito o Crédito.
    /// </summary>
    public short TipoMovimiento { get; set; }
}

/// <summary>Cargar faltantes: cuenta, fecha y extracto comunes, con un item por movimiento.</summary>
public class ConciliacionIACargarFaltantesRequestDTO
{
    public short CuentaBancaria { get; set; }

    public DateTime FechaExtracto { get; set; }

    /// <summary>Extracto (ExtCon) usado para el comprobante/asientos de todos los faltantes cargados.</summary>
    public string ExtCon { get; set; } = string.Empty;

    public List<ConciliacionIAFaltanteItemDTO> Items { get; set; } = [];
}

public class ConciliacionIACargarFaltantesResponseDTO : ResponseModelDTO
{
    public int Cargados { get; set; }

    /// <summary>
    /// One text per item that failed; Cargados counts only the items that were loaded.
    /// </summary>
    public List<string> Errores { get; set; } = [];
}

// Progreso del job de IA que corre en background. El frontend lo consulta mientras el job esta en curso
// para mostrar el paso actual y, durante el matching por lotes, el lote N de M.
public class ConciliacionIAProgresoDTO
{
    /// <summary>Lote terminado (0..Total) — solo informativo.</summary>
    public int? Hecho { get; set; }

    /// <summary>Lotes totales del paso de IA — solo informativo.</summary>
    public int? Total { get; set; }

    /// <summary>Resultado del job; null hasta que el job termina.</summary>
    public ConciliacionIAPreviewResponseDTO? Resultado { get; set; }

    /// <summary>Paso actual del job, interpretado por el frontend para el detalle del progreso.</summary>
    public string Paso { get; set; } = string.Empty;
}

// Al presionar un match de IA en la tabla se genera el comprobante contable.
// Si el match corresponde a varios comprobantes, el frontend repite este flujo por cada uno,
// con su propia fecha, comprobante y clave de idempotencia.
// Si la operacion falla, la respuesta trae Mensajes no vacio.
public class ConciliacionIAGenerarComprobanteRequestDTO
{
    /// <summary>
    /// CuentaBancaria is the bank account (short), while Cuenta is the accounting account (int).
    /// </summary>
    public short CuentaBancaria { get; set; }

    public int Cuenta { get; set; }

    public DateTime Fecha { get; set; }

    public decimal Debito { get; set; }

    public decimal Credito { get; set; }

    public short Caja { get; set; }

    /// <summary>false = presupuesto (sin asiento, sin chequera); true = aplicar (con asiento y chequera).</summary>
    public bool Aplicar { get; set; }

    /// <summary>Tipo de comprobante (BtaCto.Codcom). Obligatorio — sin fallback a constante.</summary>
    public string CodigoComprobante { get; set; } = string.Empty;

    /// <summary>Etiqueta que se persiste en Ban.Nrocom (generalmente "Extracto"). Obligatoria — sin fallback a constante.</summary>
    public string ExtCon { get; set; } = string.Empty;

    public string? Descripcion { get; set; }

    /// <summary>Fecha del movimiento del extracto BFD (Ban.ExtFec). Llegada del frontend; sin default.</summary>
    public DateTime FechaExtracto { get; set; }

    /// <summary>
    /// Clave de idempotencia generada por el frontend. Si se manda no vacia, el back evita crear
    /// dos asientos por doble click/retry. Cuando una sugerencia agrupa varios comprobantes contables,
    /// cada comprobante lleva clave propia.
    /// </summary>
    public string? IdempotencyKey { get; set; }
}

public class ConciliacionIAGenerarComprobanteResponseDTO : ResponseModelDTO
{
    /// <summary>Asiento generado (o 0 si el modo es Presupuesto).</summary>
    public int NumeroAsiento { get; set; }

    /// <summary>
    /// Monto realmente aplicado del extracto a los movimientos ERP. Puede ser menor al monto del extracto
    /// cuando el prorrateo no cierra. El frontend lo usa para actualizar la lectura local y no "matchear" de más.
    /// </summary>
    public decimal Aplicado { get; set; }

    /// <summary>True si después de aplicar quedó cerrada la diferencia contra el extracto (|Aplicado - Esperado| &lt;= umbral).
    /// El frontend la usa para marcar la fila como match en la grilla en lugar de dejarla amarilla como dudosa.</summary>
    public bool Conciliado { get; set; }

    /// <summary>
    /// Comprobante contable correspondiente al movimiento generado, para mostrarlo en la columna
    /// "Comprobante" de la tabla.
    /// </summary>
    public string Comprobante { get; set; } = string.Empty;
}

/// <summary>
/// Concil=false unmarks the row; FecCon and ExtCon then go with the unmarked state.
/// </summary>
public class ConciliacionItemGrabarDTO
{
    public short Numero { get; set; }

    public int Asient { get; set; }

    public short Reglon { get; set; }

    public bool Concil { get; set; }

    public DateTime? FecCon { get; set; }

    public string? ExtCon { get; set; }
}

public class ConciliacionGrabarRequestDTO
{
    public short CuentaBancaria { get; set; }

    public List<ConciliacionItemGrabarDTO> Items { get; set; } = [];
}

public class ConciliacionGrabarResponseDTO : ResponseModelDTO
{
    /// <summary>Cantidad de movimientos marcados como conciliados en ESTE guardado.</summary>
    public int Conciliados { get; set; }

    /// <summary>Cantidad de movimientos DESmarcados de conciliación (Concil=false).</summary>
    public int Desconciliados { get; set; }
}

public class ConciliacionTotalesBloqueDTO
{
    public int Cantidad { get; set; }

    public decimal Debitos { get; set; }

    public decimal Creditos { get; set; }

    /// <summary>Saldo del bloque: Creditos - Debitos, con el signo del saldo del libro banco.</summary>
    public decimal Saldo { get; set; }
}

public class ConciliacionFilaTotalesDTO
{
    /// <summary>Marca de conciliación de la fila (false / true).</summary>
    public bool Concil { get; set; }

    public decimal Debe { get; set; }

    public decimal Haber { get; set; }
}

/// <summary>
/// Totals are computed from the row marks the client sends, so marks not yet saved count as
/// ConciliadosAhora.
/// </summary>
public class ConciliacionTotalesRequestDTO
{
    public short CuentaBancaria { get; set; }

    /// <summary>Usa el mismo filtro de fecha del grid (FecCon o FecAsi). Null = sin filtro.</summary>
    public DateTime? FecContableDesde { get; set; }

    public List<ConciliacionFilaTotalesDTO> Filas { get; set; } = [];
}

public class ConciliacionTotalesResponseDTO : ResponseModelDTO
{
    public ConciliacionTotalesBloqueDTO YaConciliados { get; set; } = new ConciliacionTotalesBloqueDTO();

    public ConciliacionTotalesBloqueDTO ConciliadosAhora { get; set; } = new ConciliacionTotalesBloqueDTO();

    public ConciliacionTotalesBloqueDTO NoConciliados { get; set; } = new ConciliacionTotalesBloqueDTO();

    public ConciliacionTotalesBloqueDTO TotalGeneral { get; set; } = new ConciliacionTotalesBloqueDTO();
}
