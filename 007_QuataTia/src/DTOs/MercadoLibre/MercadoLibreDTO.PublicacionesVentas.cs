/*
 * Data shapes for a MercadoLibre integration. They cover preparing and publishing articles, sales
 * with their billing documents, questions, post-sale conversations, returns, ratings and proof of
 * shipping. Types returned to a caller extend ResponseModelDTO, while request bodies are plain
 * classes. MercadoLibreOpcionDTO is reused for many unrelated option and stock lists. Collections
 * and nested objects are initialized on construction, so on a new instance they serialize as empty
 * arrays or objects instead of null.
 */
namespace QuataTia.DTOs.MercadoLibre;

using QuataTia.DTOs.DTOModels;

/// <summary>
/// One article ready for publishing. The same shape comes back in MercadoLibrePrepararDTO.Items and
/// goes out again in MercadoLibrePublicarRequestDTO.Items, so edits made between the two calls
/// travel in this object. Precio and Stock are nullable, which keeps a missing value distinct from
/// zero.
/// </summary>
public class MercadoLibrePreparadoDTO
{
    public string Codart { get; set; } = string.Empty;
    public string Titulo { get; set; } = string.Empty;
    public string? Categoria { get; set; }
    public string? RutaCategoria { get; set; }
    public decimal? Precio { get; set; }
    public int? Stock { get; set; }
    public int Fotos { get; set; }
    public string? Descripcion { get; set; }
    public List<MercadoLibreAtributoDTO> Atributos { get; set; } = new();
    /// <summary>
    /// Faltan and Categorias start empty, so a serialized item always carries arrays for them.
    /// </summary>
    public List<string> Faltan { get; set; } = new();
    public List<MercadoLibreOpcionDTO> Categorias { get; set; } = new();
}

public class MercadoLibrePrepararDTO : ResponseModelDTO
{
    public List<MercadoLibrePreparadoDTO> Items { get; set; } = new();
}

/// <summary>
/// A request that sends only Items gets Tipo "gold_special", Condicion "new" and SoloValidar false
/// from these defaults.
/// </summary>
public class MercadoLibrePublicarRequestDTO
{
    public List<MercadoLibrePreparadoDTO> Items { get; set; } = new();
    public string Tipo { get; set; } = "gold_special";
    public string Condicion { get; set; } = "new";
    public bool SoloValidar { get; set; }
}

/// <summary>
/// All four measures are nullable with no default, so an unknown dimension stays null rather than
/// reading 0.
/// </summary>
public class MercadoLibrePaqueteDTO
{
    public decimal? Alto { get; set; }
    public decimal? Ancho { get; set; }
    public decimal? Largo { get; set; }
    public decimal? Peso { get; set; }
}

/// <summary>
/// Stock is an int while Vendidas is a decimal. AlcanzaDias is nullable and stays null unless
/// assigned.
/// </summary>
public class MercadoLibreFullDTO
{
    public string Nombre { get; set; } = string.Empty;
    public int Stock { get; set; }
    public decimal Vendidas { get; set; }
    public int? AlcanzaDias { get; set; }
}

public class MercadoLibreEnvioFichaDTO
{
    /// <summary>
    /// Paquete is created on construction, so it is never null on a new instance even while its
    /// measures are. PesoErp is a separate nullable weight next to Paquete.Peso, and both can be
    /// set at once.
    /// </summary>
    public MercadoLibrePaqueteDTO Paquete { get; set; } = new();
    public string? Modo { get; set; }
    public string? Logistica { get; set; }
    public bool EnvioGratis { get; set; }
    public bool RetiroEnPersona { get; set; }
    public bool Flex { get; set; }
    public decimal? PesoErp { get; set; }
    public int? DiasDespacho { get; set; }
    public string? Deposito { get; set; }
    public List<MercadoLibreFullDTO> Full { get; set; } = new();
}

public class MercadoLibreCalidadDTO
{
    public string Nivel { get; set; } = string.Empty;
    public int Puntaje { get; set; }
    public List<MercadoLibreOpcionDTO> Pendientes { get; set; } = new();
}

public class MercadoLibreCompetenciaDTO
{
    /// <summary>
    /// Both prices are nullable and independent, so either one can be missing while Motivos and
    /// Oportunidades are still filled.
    /// </summary>
    public string Estado { get; set; } = string.Empty;
    public decimal? PrecioParaGanar { get; set; }
    public decimal? PrecioGanador { get; set; }
    public List<string> Motivos { get; set; } = new();
    public List<string> Oportunidades { get; set; } = new();
}

public class MercadoLibreCategoriasDTO : ResponseModelDTO
{
    public List<MercadoLibreOpcionDTO> Items { get; set; } = new();
}
public class MercadoLibreCategoriaDTO : ResponseModelDTO
{
    public string Id { get; set; } = string.Empty;
    public string? Ruta { get; set; }
    public List<MercadoLibreAtributoDTO> Atributos { get; set; } = new();
}

/// <summary>
/// VarianteId and Cargo are nullable. Cantidad is a decimal, not an integer count.
/// </summary>
public class MercadoLibreRenglonDTO
{
    public string ItemId { get; set; } = string.Empty;
    public long? VarianteId { get; set; }
    public string? Combinacion { get; set; }
    public string Titulo { get; set; } = string.Empty;
    public string? Sku { get; set; }
    public string? Codart { get; set; }
    public decimal Cantidad { get; set; }
    public decimal Precio { get; set; }
    public decimal? Cargo { get; set; }
}

public class MercadoLibreFiscalDTO
{
    public string Nombre { get; set; } = string.Empty;
    /// <summary>
    /// Letra defaults to "B" here, unlike the "A" default in LiquiConfiguracionDTO.
    /// </summary>
    public string Letra { get; set; } = "B";
    public string? TipoDocumento { get; set; }
    public string? Documento { get; set; }
    public string? Condicion { get; set; }
    public string? Direccion { get; set; }
    public string? Localidad { get; set; }
    public string? CodigoPostal { get; set; }
}

/// <summary>
/// A single sale. Id is one string, but Ordenes is a list, so one row can carry several order
/// identifiers.
/// </summary>
public class MercadoLibreVentaDTO
{
    public string Id { get; set; } = string.Empty;
    public List<string> Ordenes { get; set; } = new();
    public DateTime Fecha { get; set; }
    public long CompradorId { get; set; }
    public string Comprador { get; set; } = string.Empty;
    public MercadoLibreFiscalDTO? Fiscal { get; set; }
    public string Estado { get; set; } = string.Empty;
    public List<MercadoLibreRenglonDTO> Renglones { get; set; } = new();
    /// <summary>
    /// Total, Envio, Cargos and EnvioVendedor read 0 when unset, while Neto is nullable and stays
    /// null.
    /// </summary>
    public decimal Total { get; set; }
    public decimal Envio { get; set; }
    public decimal Cargos { get; set; }
    public decimal EnvioVendedor { get; set; }
    public decimal? Neto { get; set; }
    public string? EnvioId { get; set; }
    public string? Logistica { get; set; }
    public string? EstadoEnvio { get; set; }
    public string? SubEstadoEnvio { get; set; }
    public DateTime? DespacharAntes { get; set; }
    public string? Entrega { get; set; }
    /// <summary>
    /// Each document comes as a nullable text plus a nullable number (Pedido/PedidoNumint,
    /// Factura/FacturaAsiento, Recibo/ReciboAsiento, and NotaCredito/NotaCreditoAsiento below).
    /// Either part can be absent on its own.
    /// </summary>
    public string? Pedido { get; set; }
    public int? PedidoNumint { get; set; }
    public string? Factura { get; set; }
    public int? FacturaAsiento { get; set; }
    public bool FacturaSubida { get; set; }
    public string? Recibo { get; set; }
    public int? ReciboAsiento { get; set; }
    public bool CobroPendiente { get; set; }
    public bool FacturaAConfirmar { get; set; }
    public string? NotaCredito { get; set; }
    public int? NotaCreditoAsiento { get; set; }
    public string? Problema { get; set; }
    public int MensajesSinLeer { get; set; }
    public bool ConReclamo { get; set; }
    /// <summary>
    /// Devolucion holds at most one return and can be null, while Anteriores starts as an empty
    /// list for earlier ones.
    /// </summary>
    public MercadoLibreDevolucionDTO? Devolucion { get; set; }
    public List<MercadoLibreDevolucionDTO> Anteriores { get; set; } = new();
    public DateTime Actualizada { get; set; }
}

/// <summary>
/// The counters sit beside Items and are not derived from it here. Whoever fills the response must
/// set them.
/// </summary>
public class MercadoLibreVentasDTO : ResponseModelDTO
{
    public List<MercadoLibreVentaDTO> Items { get; set; } = new();
    public int ParaDespachar { get; set; }
    public int SinEntrar { get; set; }
    public int SinFacturar { get; set; }
    public decimal VendidoHoy { get; set; }
    public int VentasHoy { get; set; }
}

public class MercadoLibreVentaDetalleDTO : ResponseModelDTO
{
    /// <summary>
    /// Venta and Camino are created on construction, so a detail response always has a sale object
    /// and a path list. Link may be null.
    /// </summary>
    public MercadoLibreVentaDTO Venta { get; set; } = new();
    public List<MercadoLibreActividadDTO> Camino { get; set; } = new();
    public string? Link { get; set; }
}

/// <summary>
/// Pairs one Accion string with a list of Ids in a single request.
/// </summary>
public class MercadoLibreVentasAccionRequestDTO
{
    public List<string> Ids { get; set; } = new();
    public string Accion { get; set; } = string.Empty;
}

public class MercadoLibrePreguntaDTO
{
    public long Id { get; set; }
    public string ItemId { get; set; } = string.Empty;
    public string? Titulo { get; set; }
    public string? Foto { get; set; }
    public decimal? Precio { get; set; }
    public string Texto { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public long CompradorId { get; set; }
    /// <summary>
    /// Respuesta and RespondidaEl are both nullable and stay null for a question without an answer.
    /// </summary>
    public string? Respuesta { get; set; }
    public DateTime? RespondidaEl { get; set; }
    public string? Codart { get; set; }
    public List<MercadoLibreOpcionDTO> StockErp { get; set; } = new();
    public List<MercadoLibreOpcionDTO> StockDepositos { get; set; } = new();
}

public class MercadoLibrePreguntasDTO : ResponseModelDTO
{
    public List<MercadoLibrePreguntaDTO> Items { get; set; } = new();
    public int SinResponder { get; set; }
    /// <summary>
    /// TiempoRespuesta is nullable, so "no value" stays distinct from zero.
    /// </summary>
    public int? TiempoRespuesta { get; set; }
    public List<MercadoLibreOpcionDTO> Rapidas { get; set; } = new();
}

public class MercadoLibreResponderRequestDTO
{
    public string Texto { get; set; } = string.Empty;
}

public class MercadoLibreMensajeVentaDTO
{
    public string Id { get; set; } = string.Empty;
    public string De { get; set; } = string.Empty;
    public bool Propio { get; set; }
    public string Texto { get; set; } = string.Empty;
    public List<MercadoLibreAdjuntoDTO> Adjuntos { get; set; } = new();
    public DateTime Fecha { get; set; }
    public string? Estado { get; set; }
    public string? Para { get; set; }
}

/// <summary>
/// Adjunto is nullable and carries no default.
/// </summary>
public class MercadoLibreAdjuntoSubidoDTO : ResponseModelDTO
{
    public MercadoLibreAdjuntoDTO? Adjunto { get; set; }
}

public class MercadoLibreAdjuntoDTO
{
    public string Id { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
}

public class MercadoLibreConversacionDTO
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// When these values are not given, Tipo defaults to "mensajes" and Largo to 350.
    /// </summary>
    public string Tipo { get; set; } = "mensajes";
    public string Comprador { get; set; } = string.Empty;
    public string? Resumen { get; set; }
    public string? Ultimo { get; set; }
    public DateTime Fecha { get; set; }
    public int SinLeer { get; set; }
    public string? Estado { get; set; }
    public DateTime? Vence { get; set; }
    public string? VentaId { get; set; }
    public MercadoLibreDevolucionDTO? Devolucion { get; set; }
    public List<MercadoLibreMensajeVentaDTO> Mensajes { get; set; } = new();
    public List<MercadoLibreOpcionDTO> Resoluciones { get; set; } = new();
    public List<MercadoLibreOpcionDTO> Motivos { get; set; } = new();
    public List<MercadoLibreOpcionDTO> MotivosFalla { get; set; } = new();
    public List<MercadoLibreOpcionDTO> Destinos { get; set; } = new();
    public int Largo { get; set; } = 350;
    public string? Cambio { get; set; }
    public string? Bloqueo { get; set; }
}

public class MercadoLibrePosventaDTO : ResponseModelDTO
{
    public List<MercadoLibreConversacionDTO> Items { get; set; } = new();
    public int Reclamos { get; set; }
    public int SinLeer { get; set; }
}

public class MercadoLibreConversacionAbiertaDTO : ResponseModelDTO
{
    /// <summary>
    /// Conversacion is created on construction, so it is never null. Hecho is an optional text.
    /// </summary>
    public MercadoLibreConversacionDTO Conversacion { get; set; } = new();
    public string? Hecho { get; set; }
}

public class MercadoLibreEnviarMensajeRequestDTO
{
    public string Texto { get; set; } = string.Empty;
    public string? Motivo { get; set; }
    public string? Destino { get; set; }
    /// <summary>
    /// Adjuntos holds plain strings, not MercadoLibreAdjuntoDTO objects.
    /// </summary>
    public List<string> Adjuntos { get; set; } = new();
}

/// <summary>
/// Counters read 0 when unset, while the paired dates (PrimerDespacho, PreguntaMasVieja,
/// ReclamoVence, InvitacionVence) are nullable and stay null.
/// </summary>
public class MercadoLibreResumenDTO : ResponseModelDTO
{
    public int ParaDespachar { get; set; }
    public DateTime? PrimerDespacho { get; set; }
    public int Preguntas { get; set; }
    public DateTime? PreguntaMasVieja { get; set; }
    public string? PreguntaTexto { get; set; }
    public int SinEntrar { get; set; }
    public int SinFacturar { get; set; }
    public int Reclamos { get; set; }
    public int Mensajes { get; set; }
    public int PublicacionesConProblemas { get; set; }
    public int FacturasAConfirmar { get; set; }
    public DateTime? ReclamoVence { get; set; }
    public int Invitaciones { get; set; }
    public DateTime? InvitacionVence { get; set; }
    public int VentasHoy { get; set; }
    public decimal VendidoHoy { get; set; }
}

/// <summary>
/// Id is a long while ReclamoId is a string. NotaCredito and NotaCreditoAsiento form another
/// nullable text and number pair.
/// </summary>
public class MercadoLibreDevolucionDTO
{
    public long Id { get; set; }
    public string ReclamoId { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public string? Destino { get; set; }
    public string? Tipo { get; set; }
    public string? Revision { get; set; }
    public string? NotaCredito { get; set; }
    public int? NotaCreditoAsiento { get; set; }
    public bool StockVolvio { get; set; }
    public decimal? Reintegro { get; set; }
    public bool Revisable { get; set; }
    public bool Procesada { get; set; }
    public List<MercadoLibreOpcionDTO> Unidades { get; set; } = new();
}

public class MercadoLibreCalificacionDTO
{
    public long Id { get; set; }
    public bool Concretada { get; set; }
    public string? Calificacion { get; set; }
    public string? Mensaje { get; set; }
    public string? Motivo { get; set; }
    public string? Respuesta { get; set; }
    public DateTime? Fecha { get; set; }
}

public class MercadoLibreCalificacionesDTO : ResponseModelDTO
{
    /// <summary>
    /// Tuya and DelComprador are separate nullable entries, so either one can be present without
    /// the other.
    /// </summary>
    public MercadoLibreCalificacionDTO? Tuya { get; set; }
    public MercadoLibreCalificacionDTO? DelComprador { get; set; }
    public List<MercadoLibreOpcionDTO> Motivos { get; set; } = new();
}

/// <summary>
/// Defaults are Concretada true, Calificacion "positive", an empty Mensaje and Reponer false.
/// </summary>
public class MercadoLibreCalificarRequestDTO
{
    public bool Concretada { get; set; } = true;
    public string Calificacion { get; set; } = "positive";
    public string Mensaje { get; set; } = string.Empty;
    public string? Motivo { get; set; }
    public bool Reponer { get; set; }
}

/// <summary>
/// Metodo defaults to "mail" and every other field is optional. Adjuntos starts as an empty list of
/// strings.
/// </summary>
public class MercadoLibrePruebaEnvioRequestDTO
{
    public string Metodo { get; set; } = "mail";
    public string? Empresa { get; set; }
    public DateTime? Enviado { get; set; }
    public DateTime? Entregado { get; set; }
    public string? Seguimiento { get; set; }
    public string? Agencia { get; set; }
    public string? Recibio { get; set; }
    public string? Documento { get; set; }
    public string? Mail { get; set; }
    public List<string> Adjuntos { get; set; } = new();
}
