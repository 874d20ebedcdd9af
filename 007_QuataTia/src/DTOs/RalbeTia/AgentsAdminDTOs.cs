namespace QuataTia.DTOs.RalbeTia;

using System.Text.Json.Serialization;
using QuataTia.DTOs.Consola;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;

/// <summary>Un caso de uso/formulario dependiente de una config, como aparece en el catálogo.</summary>
public record CasoUsoFormularioDTO(string Formul, int Pantallas);

/// <summary>
/// Qué pasó al guardar una configuración con el panel del agente.
/// </summary>
public sealed class ConfiguracionBorradorResultDTO
{
    /// <summary>True si la compuerta devolvió el borrador; false, el error trae el detalle.</summary>
    public bool Ok { get; set; }

    /// <summary>La primera cosa a revisar, ya armada para mostrar: qué se toca y con qué va a correr.</summary>
    public ConfiguracionPreviaPropuestaDTO Previa { get; set; }

    /// <summary>Las versiones que dejó la propuesta, en orden.</summary>
    public List<int> Versiones { get; set; } = new();

    /// <summary>Código que devuelve la compuerta.</summary>
    public string Codigo { get; set; }

    /// <summary>Mensaje de la respuesta de error.</summary>
    public string Mensaje { get; set; } = "";
}

/// <summary>
/// Cómo se ve una propuesta pendiente en la empresa que todavía no entró en vigor:
/// qué cambia sin mirar el XML.
/// </summary>
public sealed class ConfiguracionPreviaPropuestaDTO
{
    /// <summary>Id de la propuesta en la bandeja.</summary>
    public string Id { get; set; } = "";

    /// <summary>
    /// Revision number of the proposal; an int with no default, so it reads 0 when absent.
    /// </summary>
    public int Revision { get; set; }

    /// <summary>Quién la dejó.</summary>
    public string Operador { get; set; } = "";

    /// <summary>
    /// Whether the proposal already took effect; a pending proposal shown here leaves it false.
    /// </summary>
    public bool Aplicado { get; set; }

    /// <summary>Alias de la base de datos.</summary>
    public string AliasDatos { get; set; } = "";

    /// <summary>Qué cambió, renglón por renglón en palabras.</summary>
    public List<ConfiguracionPreviaItemVistaDTO> Items { get; set; } = new();
}

/// <summary>
/// Cómo desarman el formulario de nueva operación: cada código es un trabajo distinto,
/// con sus campos y sus validaciones.
/// </summary>
public sealed class CasoUsoPedidoDTO
{
    /// <summary>
    /// Code of the use case; left null unless set, unlike Accion, which defaults to "alta".
    /// </summary>
    public string Codigo { get; set; }

    /// <summary>Alta o baja.</summary>
    public string Accion { get; set; } = "alta";

    /// <summary>La frase que la gente reconoce: «Panel de clientes».</summary>
    public string Descri { get; set; }

    /// <summary>La etiqueta corta que usa el menú: «Clientes».</summary>
    public string Label { get; set; }

    /// <summary>
    /// Nullable so that "not stated" stays apart from an explicit false.
    /// </summary>
    public bool? EsNodo { get; set; }

    /// <summary>Con qué formulario se abre.</summary>
    public string Formul { get; set; }

    /// <summary>Qué le llega al abrirse.</summary>
    public string Parame { get; set; }

    /// <summary>
    /// Branch of the menu where the item hangs, used together with Nodo.
    /// </summary>
    public string Rama { get; set; }

    public string Nodo { get; set; }

    /// <summary>
    /// Code of an existing item to copy from; null when the item is built from scratch.
    /// </summary>
    public string CopiarDe { get; set; }

    /// <summary>
    /// Nullable like EsNodo: null means not stated, not false.
    /// </summary>
    public bool? Oculta { get; set; }

    public bool? Bloque { get; set; }
}

/// <summary>
/// Una propuesta de configuración: el agente pide una consulta, un formulario, un caso
/// de uso o un menú.
/// </summary>
public sealed class ParametroPedidoDTO
{
    /// <summary>Código de la consulta, del formulario, del caso de uso o del ítem de menú.</summary>
    public string Codigo { get; set; } = "";

    /// <summary>Leyenda: qué es y de qué sirve, en una línea para el dueño.</summary>
    public string Descri { get; set; }

    /// <summary>
    /// Defaults to "editar"; a proposal that leaves it out is read as an edit.
    /// </summary>
    public string Accion { get; set; } = "editar";

    /// <summary>Las claves de la parametrización.</summary>
    public ParametroGeneralDTO Valores { get; set; }

    /// <summary>Motivo con el que el dueño lo aprueba: quién lo pidió y para qué.</summary>
    public string ParaQue { get; set; }
}

/// <summary>
/// Spending summary for the panel across every space in the period from Desde to Hasta.
/// </summary>
public class ConsumoClientesResumenDTO : ResponseModelDTO
{
    /// <summary>Desde cuándo cuenta el período.</summary>
    public DateTime Desde { get; set; }

    /// <summary>
    /// End of the period, paired with Desde.
    /// </summary>
    public DateTime Hasta { get; set; }

    /// <summary>Cuándo se leyó.</summary>
    public DateTime LeidoEn { get; set; }

    /// <summary>El mes todavía no se completó.</summary>
    public bool EnCurso { get; set; }

    /// <summary>Lo que va acumulado hasta hoy.</summary>
    public decimal Costo { get; set; }

    /// <summary>
    /// Cost of the previous period, for comparison with Costo.
    /// </summary>
    public decimal CostoAnterior { get; set; }

    /// <summary>Lo que va del mes.</summary>
    public decimal CostoMes { get; set; }

    /// <summary>Estimación del mes entero, en dólares. Null cuando no se puede estimar.</summary>
    public decimal? Proyeccion { get; set; }

    /// <summary>Hasta qué día completo ya hay detalle. Null cuando no hay nada todavía.</summary>
    public DateTime? CostoHasta { get; set; }

    /// <summary>La cola sin detalle, en dólares. Null sin cola, igual que CostoHasta.</summary>
    public decimal? CostoSinCerrar { get; set; }

    /// <summary>
    /// Carried beside CupoPorDefectoUsd so the client shows the default cap together with this
    /// flag.
    /// </summary>
    public bool LimitesOficiales { get; set; }

    /// <summary>
    /// Default cap in whole dollars, an int, while per-space caps are decimal.
    /// </summary>
    public int CupoPorDefectoUsd { get; set; }

    /// <summary>
    /// One row per space; Series holds the chart values for the same spaces, matched by EspacioId.
    /// </summary>
    public List<ConsumoEspacioDTO> Espacios { get; set; } = new();

    /// <summary>Para armar el gráfico sin adivinar fechas.</summary>
    public List<DateTime> Dias { get; set; } = new();

    /// <summary>
    /// Each series' Valores lines up by position with Dias, one value per day.
    /// </summary>
    public List<ConsumoSerieDTO> Series { get; set; } = new();

    /// <summary>Los mensajes ya redactados.</summary>
    public List<ConsumoAvisoDTO> Avisos { get; set; } = new();

    public List<ConsumoEmpresaOpcionDTO> Empresas { get; set; } = new();
}

/// <summary>
/// Spending of one space; money fields are in dollars.
/// </summary>
public class ConsumoEspacioDTO
{
    public string Id { get; set; } = string.Empty;

    public string Nombre { get; set; } = string.Empty;

    public string Color { get; set; }

    /// <summary>El alias con el que viene la clave, si vino.</summary>
    public string Alias { get; set; }

    /// <summary>true cuando ese alias corresponde a la empresa en la que está el panel.</summary>
    public bool AliasEnEsteServidor { get; set; }

    public string Servidor { get; set; }

    public bool PorDefecto { get; set; }

    public bool Archivado { get; set; }

    /// <summary>Lo que cuesta hasta hoy, en dólares.</summary>
    public decimal Costo { get; set; }

    public decimal CostoAnterior { get; set; }

    /// <summary>Lo que va del mes calendario.</summary>
    public decimal CostoMes { get; set; }

    /// <summary>Estimación del mes entero, en dólares. Null cuando no se puede estimar.</summary>
    public decimal? Proyeccion { get; set; }

    /// <summary>
    /// Billing mode as a free string; TopeUsd only has a meaning for modes that carry a cap.
    /// </summary>
    public string Modalidad { get; set; }

    /// <summary>
    /// Null means no cap.
    /// </summary>
    public decimal? TopeUsd { get; set; }

    /// <summary>
    /// Spent so far against TopeUsd.
    /// </summary>
    public decimal Consumido { get; set; }

    /// <summary>
    /// Cost not yet broken down into detail; null when there is none, as on the summary.
    /// </summary>
    public decimal? CostoSinCerrar { get; set; }

    /// <summary>
    /// One value per entry of the matching Dias list, in the same order.
    /// </summary>
    public List<decimal> PorDia { get; set; } = new();

    public DateTime? UltimoUso { get; set; }

    public int ClavesActivas { get; set; }

    /// <summary>
    /// Set when a key differs from the expected one; null otherwise.
    /// </summary>
    public string ClaveDistinta { get; set; }

    /// <summary>
    /// Tone for display; starts at "ok".
    /// </summary>
    public string Tono { get; set; } = "ok";

    public string Estado { get; set; } = string.Empty;
}

public class ConsumoSerieDTO
{
    public string EspacioId { get; set; } = string.Empty;

    public string Nombre { get; set; } = string.Empty;

    public string Color { get; set; }

    public List<decimal> Valores { get; set; } = new();
}

public class ConsumoAvisoDTO
{
    /// <summary>Null for account-wide notices.</summary>
    public string EspacioId { get; set; }

    /// <summary>
    /// Tone for display; starts at "neu", with Icono starting at "info".
    /// </summary>
    public string Tono { get; set; } = "neu";

    public string Icono { get; set; } = "info";

    public string Titulo { get; set; } = string.Empty;

    public string Texto { get; set; } = string.Empty;

    /// <summary>Optional date; null if not available.</summary>
    public DateTime? Cuando { get; set; }
}

/// <summary>
/// Detail of a single space, with its keys, over the same period shape as the summary.
/// </summary>
public class ConsumoEspacioDetalleDTO : ResponseModelDTO
{
    public DateTime Desde { get; set; }

    public DateTime Hasta { get; set; }

    public DateTime LeidoEn { get; set; }

    /// <summary>null cuando no hay detalle todavía.</summary>
    public DateTime? CostoHasta { get; set; }

    public bool LimitesOficiales { get; set; }

    public int CupoPorDefectoUsd { get; set; }

    public ConsumoEspacioDTO Espacio { get; set; } = new();

    public List<DateTime> Dias { get; set; } = new();

    public List<ConsumoClaveDTO> Claves { get; set; } = new();

    public List<ConsumoEmpresaOpcionDTO> Empresas { get; set; } = new();
}

public class ConsumoEmpresaOpcionDTO
{
    public string Alias { get; set; } = string.Empty;

    public string Nombre { get; set; } = string.Empty;
}

/// <summary>
/// Edit request for a space; null fields leave the current value unchanged.
/// </summary>
public class ConsumoEspacioCambioDTO
{
    public string Nombre { get; set; }

    public string Color { get; set; }

    public string Alias { get; set; }

    /// <summary>Null lo deja como está.</summary>
    public string Modalidad { get; set; }

    public decimal? TopeUsd { get; set; }
}

/// <summary>
/// Top-up amount in dollars.
/// </summary>
public class ConsumoRecargaDTO
{
    public decimal Usd { get; set; }
}

public class ConsumoClaveCambioDTO
{
    /// <summary>Null lo deja como está.</summary>
    public string Nombre { get; set; }

    /// <summary>"Activa" o "Inactiva".</summary>
    public string Estado { get; set; }
}

/// <summary>
/// The whole shared billing capacity under a key, with every user included.
/// </summary>
public class ConsumoServidorDTO : ResponseModelDTO
{
    public DateTime Desde { get; set; }

    public DateTime Hasta { get; set; }

    public DateTime LeidoEn { get; set; }

    /// <summary>The invoice month has not closed yet.</summary>
    public bool EnCurso { get; set; }

    public bool LimitesOficiales { get; set; }

    public int CupoPorDefectoUsd { get; set; }

    /// <summary>
    /// False when no key is configured; then Clave may be null and Problema explains why.
    /// </summary>
    public bool Configurada { get; set; }

    /// <summary>Who the key belongs to. Useful in cross-tenant diagnostics.</summary>
    public string Pista { get; set; }

    /// <summary>The key that governs this client.</summary>
    public ConsumoClaveDTO Clave { get; set; }

    public string Problema { get; set; }

    public ConsumoEspacioDTO Espacio { get; set; }

    public List<DateTime> Dias { get; set; } = new();

    public List<ConsumoServidorEmpresaDTO> Empresas { get; set; } = new();

    /// <summary>Every function/model that consumed tokens in this range.</summary>
    public List<ConsumoFuncionDTO> PorFuncion { get; set; } = new();

    /// <summary>Number of other active keys.</summary>
    public int OtrasClaves { get; set; }

    /// <summary>Sum of the per-key figures.</summary>
    public decimal Registrado { get; set; }

    /// <summary>Authoritative total minus Registrado. Null when either side was not reported.</summary>
    public decimal? SinRegistrar { get; set; }
}

/// <summary>One function/model row.</summary>
public class ConsumoFuncionDTO
{
    /// <summary>The function's name.</summary>
    public string Clave { get; set; } = string.Empty;

    /// <summary>
    /// Cost in dollars for this function in the range.
    /// </summary>
    public decimal Costo { get; set; }

    /// <summary>
    /// Number of calls; an int.
    /// </summary>
    public int Consultas { get; set; }
}
