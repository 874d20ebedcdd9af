/*
 * Plain data classes with no methods, used to carry MercadoLibre management data as request and
 * response shapes. The response classes derive from ResponseModelDTO and add lists and counters;
 * request classes carry only inputs. The types nest into one another: a ficha holds a publicacion,
 * which holds variantes, while ajustes holds reglas, and several classes reuse
 * MercadoLibreOpcionDTO as a generic key and text entry. List properties start as empty lists and
 * some object properties start as new instances, so enumerating them needs no null check unless a
 * caller assigns null.
 */
using System;
using System.Collections.Generic;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.MercadoLibre
{
    /// <summary>
    /// One activity entry; the same shape is used for the items of MercadoLibreActividadListaDTO,
    /// the Actividad of MercadoLibreEnVivoDTO and the Historial of MercadoLibreFichaDTO. Id, Que
    /// and Detalle default to empty strings, while QueHacer, Evento and Recurso have no initializer
    /// and start null.
    /// </summary>
    public class MercadoLibreActividadDTO
    {
        public string Id { get; set; } = string.Empty;
        /// <summary>
        /// Non-nullable, so an entry that never gets a date carries default(DateTime), which is
        /// DateTime.MinValue.
        /// </summary>
        public DateTime Fecha { get; set; }
        public MercadoLibreSentido Sentido { get; set; }
        public MercadoLibreResultado Resultado { get; set; }
        public string Que { get; set; } = string.Empty;
        public string Detalle { get; set; } = string.Empty;
        public string QueHacer { get; set; }
        public string Evento { get; set; }
        public string Recurso { get; set; }
        /// <summary>
        /// Nullable int, so an absent value stays null and is not reported as zero.
        /// </summary>
        public int? Ms { get; set; }
        public List<MercadoLibreOpcionDTO> Opciones { get; set; } = [];
    }

    /// <summary>
    /// Total and Errores are separate counters; nothing in this class ties them to Items.Count, so
    /// they can describe a larger set than the items returned.
    /// </summary>
    public class MercadoLibreActividadListaDTO : ResponseModelDTO
    {
        public List<MercadoLibreActividadDTO> Items { get; set; } = [];
        public int Total { get; set; }
        public int Errores { get; set; }
    }

    /// <summary>
    /// Progress snapshot of a job. Hechos and Total are independent ints with no check that Hechos
    /// stays at or below Total, and Terminado and ConFallas are separate flags, so a job can be
    /// finished and still report failures.
    /// </summary>
    public class MercadoLibreTrabajoDTO
    {
        public string Que { get; set; } = string.Empty;
        public int Total { get; set; }
        public int Hechos { get; set; }
        public bool Terminado { get; set; }
        public string Mensaje { get; set; }
        public bool ConFallas { get; set; }
    }

    /// <summary>
    /// Envelope with a Tipo string and two payloads that both start null; the class does not
    /// enforce which payload goes with which Tipo, so readers should null-check both.
    /// </summary>
    public class MercadoLibreEnVivoDTO
    {
        public string Tipo { get; set; } = string.Empty;
        public MercadoLibreActividadDTO Actividad { get; set; }
        public MercadoLibreTrabajoDTO Trabajo { get; set; }
    }

    public class MercadoLibreUsuarioPruebaDTO
    {
        public long Id { get; set; }
        public string Nickname { get; set; } = string.Empty;
        public string Clave { get; set; } = string.Empty;
        public string Mail { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Rol { get; set; } = string.Empty;
        /// <summary>
        /// Non-nullable DateTime, so an unset value reads as DateTime.MinValue.
        /// </summary>
        public DateTime CreadoEl { get; set; }
    }

    /// <summary>
    /// Items starts empty; Quedan is a separate int and is not derived from the list.
    /// </summary>
    public class MercadoLibreUsuariosPruebaDTO : ResponseModelDTO
    {
        public List<MercadoLibreUsuarioPruebaDTO> Items { get; set; } = [];
        public int Quedan { get; set; }
    }

    public class MercadoLibreCrearUsuarioPruebaRequestDTO
    {
        public string Rol { get; set; } = string.Empty;
    }

    /// <summary>
    /// Recurso and Clave default to empty strings, while Detalle, Id and Fecha may be left null;
    /// Fecha is a nullable DateTime for that reason.
    /// </summary>
    public class MercadoLibreDecidirRequestDTO
    {
        public string Recurso { get; set; } = string.Empty;
        public string Clave { get; set; } = string.Empty;
        public string Detalle { get; set; }
        public string Id { get; set; }
        public DateTime? Fecha { get; set; }
    }

    /// <summary>
    /// Date fields and both percentages are nullable, so a promotion without them keeps null.
    /// Candidatas, Sumadas and Convienen are plain ints that default to 0.
    /// </summary>
    public class MercadoLibrePromocionDTO
    {
        public string Id { get; set; } = string.Empty;
        public string Tipo { get; set; } = string.Empty;
        public string TipoTexto { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Estado { get; set; } = string.Empty;
        public DateTime? Desde { get; set; }
        public DateTime? Hasta { get; set; }
        public DateTime? Limite { get; set; }
        public decimal? PorcentajeMl { get; set; }
        public decimal? PorcentajeVendedor { get; set; }
        public string Beneficio { get; set; }
        public bool DefinePrecio { get; set; }
        public int Candidatas { get; set; }
        public int Sumadas { get; set; }
        public int Convienen { get; set; }
    }

    /// <summary>
    /// Every amount here is a nullable decimal, so a figure that was not computed stays null rather
    /// than 0. Conviene is a bool? and so has three states, with null distinct from false. The same
    /// item shape serves promotion detail, the discount list and action requests.
    /// </summary>
    public class MercadoLibrePromocionItemDTO
    {
        public string Id { get; set; } = string.Empty;
        public string Titulo { get; set; } = string.Empty;
        public string Estado { get; set; } = string.Empty;
        public decimal? Precio { get; set; }
        public decimal? PrecioHoy { get; set; }
        public decimal? Minimo { get; set; }
        public decimal? Maximo { get; set; }
        public decimal? Sugerido { get; set; }
        public decimal? PorcentajeMl { get; set; }
        public decimal? Cobras { get; set; }
        public decimal? Cargo { get; set; }
        public decimal? TeQueda { get; set; }
        public decimal? Costo { get; set; }
        public decimal? Margen { get; set; }
        public bool? Conviene { get; set; }
        public string Codart { get; set; }
        public string Foto { get; set; }
        public string OfertaId { get; set; }
    }

    /// <summary>
    /// Descuentos uses the same item type as promotion detail items, not the promotion type held in
    /// Promociones.
    /// </summary>
    public class MercadoLibrePromocionesDTO : ResponseModelDTO
    {
        public List<MercadoLibrePromocionDTO> Promociones { get; set; } = [];
        public List<MercadoLibrePromocionItemDTO> Descuentos { get; set; } = [];
        public decimal MargenMinimo { get; set; }
    }

    public class MercadoLibrePromocionDetalleDTO : ResponseModelDTO
    {
        /// <summary>
        /// Initialized with new(), so Promocion is never null on a fresh instance; its strings
        /// start empty and its counters start at 0.
        /// </summary>
        public MercadoLibrePromocionDTO Promocion { get; set; } = new();
        public List<MercadoLibrePromocionItemDTO> Items { get; set; } = [];
        public decimal MargenMinimo { get; set; }
    }

    /// <summary>
    /// Items reuses MercadoLibrePromocionItemDTO, so a request can echo back items received from a
    /// detail or list response.
    /// </summary>
    public class MercadoLibrePromocionAccionRequestDTO
    {
        public string Accion { get; set; } = string.Empty;
        public string PromocionId { get; set; }
        public string Tipo { get; set; }
        public DateTime? Desde { get; set; }
        public DateTime? Hasta { get; set; }
        public List<MercadoLibrePromocionItemDTO> Items { get; set; } = [];
    }

    /// <summary>
    /// Settings object whose initializers set the starting values of a new instance, such as the
    /// one MercadoLibreAjustesDTO creates. DescontarComprometido, EntrarVentas, SubirFactura and
    /// both NotaCredito flags start true. StockSinControl starts at 10, PorcentajeStock at 100,
    /// Redondeo at 10, TopeCambio at 30 and MargenMinimo at 15. Facturar starts as "manual" and
    /// FormatoEtiqueta as "pdf". Properties without an initializer start at 0, false or null.
    /// </summary>
    public class MercadoLibreReglasDTO
    {
        public MercadoLibreManda Manda { get; set; }
        public int Resguardo { get; set; }
        public int StockMaximo { get; set; }
        public int MinimoParaPublicar { get; set; }
        /// <summary>
        /// Holds plain short numbers, while the Depositos property of MercadoLibreAjustesDTO is a
        /// list of MercadoLibreOpcionDTO entries.
        /// </summary>
        public List<short> Depositos { get; set; } = [];
        public bool DescontarComprometido { get; set; } = true;
        public int StockSinControl { get; set; } = 10;
        public decimal PorcentajeStock { get; set; } = 100;
        public MercadoLibreOrigenPrecio Origen { get; set; }
        /// <summary>
        /// Nullable, unlike Recargo, Margen and TerminaEn, so it can stay unset while those read as
        /// 0.
        /// </summary>
        public short? Lista { get; set; }
        public decimal Recargo { get; set; }
        public decimal Margen { get; set; }
        public decimal TerminaEn { get; set; }
        public decimal Redondeo { get; set; } = 10;
        public decimal TopeCambio { get; set; } = 30;
        public decimal MargenMinimo { get; set; } = 15;
        /// <summary>
        /// Each exception has nullable Recargo, Resguardo and StockMaximo fields that share their
        /// names with the non-nullable fields of this class.
        /// </summary>
        public List<MercadoLibreExcepcionDTO> Excepciones { get; set; } = [];
        public List<MercadoLibreOpcionDTO> RespuestasRapidas { get; set; } = [];
        public bool EntrarVentas { get; set; } = true;
        public string ComprobantePedido { get; set; }
        /// <summary>
        /// A free string; nothing in this type restricts it to a fixed set of values.
        /// </summary>
        public string Facturar { get; set; } = "manual";
        public short? Vendedor { get; set; }
        public bool SubirFactura { get; set; } = true;
        public short? DepositoVentas { get; set; }
        public bool NotaCreditoAlCancelar { get; set; } = true;
        public bool NotaCreditoAlDevolver { get; set; } = true;
        /// <summary>
        /// These identifiers are nullable shorts or ints, so each can be left unset independently
        /// of the others.
        /// </summary>
        public int? CuentaConsumidorFinal { get; set; }
        public short? FormaPago { get; set; }
        public short? CuentaBancariaCobro { get; set; }
        public string ComprobanteCobro { get; set; }
        public short? CajaCobro { get; set; }
        public string ComprobanteFactura { get; set; }
        public string ComprobanteNotaCredito { get; set; }
        public string GarantiaTipo { get; set; }
        public string GarantiaTiempo { get; set; }
        public string FormatoEtiqueta { get; set; } = "pdf";
    }

    /// <summary>
    /// Tipo defaults to "rubro". The nullable overrides stay null when they are not given, and
    /// SinStock defaults to false.
    /// </summary>
    public class MercadoLibreExcepcionDTO
    {
        public string Tipo { get; set; } = "rubro";
        public int Numero { get; set; }
        public string Nombre { get; set; }
        public decimal? Recargo { get; set; }
        public int? Resguardo { get; set; }
        public int? StockMaximo { get; set; }
        public bool SinStock { get; set; }
    }

    /// <summary>
    /// Generic key, text and optional detail triple, reused across the file for options, failures,
    /// quick answers, moderation entries and attribute values.
    /// </summary>
    public class MercadoLibreOpcionDTO
    {
        public string Clave { get; set; } = string.Empty;
        public string Texto { get; set; } = string.Empty;
        public string Detalle { get; set; }
    }

    /// <summary>
    /// Response that holds one MercadoLibreReglasDTO, already created by new(), plus many option
    /// lists that start empty.
    /// </summary>
    public class MercadoLibreAjustesDTO : ResponseModelDTO
    {
        public MercadoLibreReglasDTO Reglas { get; set; } = new();
        public List<MercadoLibreOpcionDTO> Depositos { get; set; } = [];
        public List<MercadoLibreOpcionDTO> Listas { get; set; } = [];
        public List<MercadoLibreOpcionDTO> ComprobantesPedido { get; set; } = [];
        public List<MercadoLibreOpcionDTO> ComprobantesFactura { get; set; } = [];
        public List<MercadoLibreOpcionDTO> Vendedores { get; set; } = [];
        public List<MercadoLibreOpcionDTO> ComprobantesNotaCredito { get; set; } = [];
        public List<MercadoLibreOpcionDTO> FormasPago { get; set; } = [];
        public List<MercadoLibreOpcionDTO> CuentasBancarias { get; set; } = [];
        public List<MercadoLibreOpcionDTO> ComprobantesCobro { get; set; } = [];
        public List<MercadoLibreOpcionDTO> Cajas { get; set; } = [];
        /// <summary>
        /// The only list in this class made of plain strings instead of MercadoLibreOpcionDTO
        /// entries.
        /// </summary>
        public List<string> ReglasComprobantes { get; set; } = [];
        public List<MercadoLibreOpcionDTO> CuentasConsumidorFinal { get; set; } = [];
        public List<MercadoLibreOpcionDTO> Rubros { get; set; } = [];
        public List<MercadoLibreOpcionDTO> Subrubros { get; set; } = [];
        public List<MercadoLibreOpcionDTO> Marcas { get; set; } = [];
        public string PedidoPorDefecto { get; set; }
        public bool Propuestas { get; set; }
        public string Mensaje { get; set; }
    }

    /// <summary>
    /// Stock is a plain int, while StockErp and Precio are nullable, so a missing ERP figure is
    /// null rather than 0.
    /// </summary>
    public class MercadoLibreVarianteDTO
    {
        public long Id { get; set; }
        public string Sku { get; set; }
        public string Combinacion { get; set; } = string.Empty;
        public string Codart { get; set; }
        public string Articulo { get; set; }
        public int Stock { get; set; }
        public int? StockErp { get; set; }
        public decimal? Precio { get; set; }
        public int Vendidas { get; set; }
    }

    /// <summary>
    /// Most of the numeric and date fields are nullable, while Stock and Vendidas are plain ints.
    /// SubEstados, Variantes and Problemas start as empty lists, so each publication can be
    /// enumerated without null checks.
    /// </summary>
    public class MercadoLibrePublicacionDTO
    {
        public string Id { get; set; } = string.Empty;
        public string Titulo { get; set; } = string.Empty;
        public string Estado { get; set; } = string.Empty;
        public decimal? Precio { get; set; }
        public int Stock { get; set; }
        public int Vendidas { get; set; }
        public string Tipo { get; set; }
        public string Logistica { get; set; }
        public bool EnvioGratis { get; set; }
        public bool Catalogo { get; set; }
        public bool UserProduct { get; set; }
        public string Familia { get; set; }
        public string Foto { get; set; }
        public string Link { get; set; }
        public string Categoria { get; set; }
        public string Sku { get; set; }
        public string Codart { get; set; }
        public string Articulo { get; set; }
        public MercadoLibreVinculo Vinculo { get; set; }
        public decimal? PrecioErp { get; set; }
        public decimal? Neto { get; set; }
        public string Competencia { get; set; }
        public decimal? PrecioParaGanar { get; set; }
        public string Rubro { get; set; }
        public string Marca { get; set; }
        public int? StockErp { get; set; }
        public DateTime? Actualizada { get; set; }
        public DateTime? UltimoEnvio { get; set; }
        public decimal? Cargo { get; set; }
        public List<string> SubEstados { get; set; } = [];
        public List<MercadoLibreVarianteDTO> Variantes { get; set; } = [];
        public List<string> Problemas { get; set; } = [];
    }

    /// <summary>
    /// Manda is a non-nullable enum here, so it always has a value, falling back to the enum
    /// default.
    /// </summary>
    public class MercadoLibrePublicacionesDTO : ResponseModelDTO
    {
        public List<MercadoLibrePublicacionDTO> Items { get; set; } = [];
        public DateTime? LeidaEl { get; set; }
        public MercadoLibreManda Manda { get; set; }
        public int Finalizadas { get; set; }
    }

    /// <summary>
    /// Pairs values from both sides: PrecioMeli and PrecioErp are nullable decimals, but StockMeli
    /// is a plain int while StockErp is an int?. ItemId, Titulo and Como default to empty strings.
    /// </summary>
    public class MercadoLibrePropuestaDTO
    {
        public long? VarianteId { get; set; }
        public string ItemId { get; set; } = string.Empty;
        public string Titulo { get; set; } = string.Empty;
        public string Foto { get; set; }
        public string Sku { get; set; }
        public string Codart { get; set; }
        public string Articulo { get; set; }
        public bool Segura { get; set; }
        public bool Vinculada { get; set; }
        public decimal? PrecioMeli { get; set; }
        public decimal? PrecioErp { get; set; }
        public int StockMeli { get; set; }
        public int? StockErp { get; set; }
        public string Como { get; set; } = string.Empty;
    }

    /// <summary>
    /// Stock is nullable and Fotos is a plain int that defaults to 0.
    /// </summary>
    public class MercadoLibreSinPublicarDTO
    {
        public string Codart { get; set; } = string.Empty;
        public string Descripcion { get; set; } = string.Empty;
        public decimal? Precio { get; set; }
        public int? Stock { get; set; }
        public int Fotos { get; set; }
        public string CodigoBarras { get; set; }
    }

    /// <summary>
    /// Propuestas and SinPublicar start empty; CambianPrecio is a count kept separately from those
    /// lists.
    /// </summary>
    public class MercadoLibreVincularDTO : ResponseModelDTO
    {
        public List<MercadoLibrePropuestaDTO> Propuestas { get; set; } = [];
        public List<MercadoLibreSinPublicarDTO> SinPublicar { get; set; } = [];
        public DateTime? LeidaEl { get; set; }
        public int CambianPrecio { get; set; }
        public string MayorDiferencia { get; set; }
    }

    /// <summary>
    /// ItemId defaults to an empty string, while VarianteId and Codart may be left null.
    /// </summary>
    public class MercadoLibreVinculoDTO
    {
        public string ItemId { get; set; } = string.Empty;
        public long? VarianteId { get; set; }
        public string Codart { get; set; }
    }

    /// <summary>
    /// Manda is nullable here, unlike in MercadoLibreReglasDTO and MercadoLibrePublicacionesDTO, so
    /// a request can omit it.
    /// </summary>
    public class MercadoLibreVincularRequestDTO
    {
        public List<MercadoLibreVinculoDTO> Vinculos { get; set; } = [];
        public MercadoLibreManda? Manda { get; set; }
    }

    public class MercadoLibreAccionRequestDTO
    {
        public string Accion { get; set; } = string.Empty;
        public List<string> Ids { get; set; } = [];
    }

    /// <summary>
    /// Fallas reuses the key and text option shape. Hechos counts separately from the failure list,
    /// and EnSegundoPlano is a separate flag.
    /// </summary>
    public class MercadoLibreResultadoDTO : ResponseModelDTO
    {
        public string Mensaje { get; set; }
        public int Hechos { get; set; }
        public List<MercadoLibreOpcionDTO> Fallas { get; set; } = [];
        public bool EnSegundoPlano { get; set; }
    }

    /// <summary>
    /// Valor may be null, while Valores and Unidades start as empty lists. The three boolean flags
    /// default to false.
    /// </summary>
    public class MercadoLibreAtributoDTO
    {
        public string Id { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Valor { get; set; }
        public bool Obligatorio { get; set; }
        public bool Recomendado { get; set; }
        public bool DeVariante { get; set; }
        public string Tipo { get; set; }
        public List<MercadoLibreOpcionDTO> Valores { get; set; } = [];
        public List<string> Unidades { get; set; } = [];
    }

    /// <summary>
    /// Mixes nullable amounts (Base, Precio, AntesDelRecargo, Costo, Stock) with non-nullable ones
    /// (Iva, Recargo, Extras, Fisico, Comprometido, Descuento, Resguardo) that read as 0 when
    /// unset. SinControlDeStock is a separate flag beside the nullable Stock.
    /// </summary>
    public class MercadoLibreDesgloseDTO
    {
        public string Origen { get; set; } = string.Empty;
        public string Excepcion { get; set; }
        public decimal? Base { get; set; }
        public decimal Iva { get; set; }
        public decimal Recargo { get; set; }
        public decimal Extras { get; set; }
        public decimal? Precio { get; set; }
        public decimal Fisico { get; set; }
        public decimal Comprometido { get; set; }
        public int Resguardo { get; set; }
        public int? Stock { get; set; }
        public bool SinControlDeStock { get; set; }
        public decimal Descuento { get; set; }
        public decimal? AntesDelRecargo { get; set; }
        public decimal? Costo { get; set; }
    }

    /// <summary>
    /// An id and price pair, reused by MercadoLibreMasivoRequestDTO.Precios and
    /// MercadoLibreSimularPreciosRequestDTO.Items.
    /// </summary>
    public class MercadoLibrePrecioMasivoDTO
    {
        public string Id { get; set; } = string.Empty;
        public decimal Precio { get; set; }
    }

    /// <summary>
    /// One request shape holds Ids, Precios and Stocks, which all start empty, plus the Que
    /// selector and the Mantener flag; nothing in the type links Que to which list is filled.
    /// </summary>
    public class MercadoLibreMasivoRequestDTO
    {
        public List<string> Ids { get; set; } = [];
        public List<MercadoLibrePrecioMasivoDTO> Precios { get; set; } = [];
        public string Que { get; set; } = string.Empty;
        public List<MercadoLibreStockMasivoDTO> Stocks { get; set; } = [];
        public bool Mantener { get; set; }
    }

    public class MercadoLibreStockMasivoDTO
    {
        public string Id { get; set; } = string.Empty;
        public int Cantidad { get; set; }
    }

    /// <summary>
    /// Margen is nullable, while Redondeo and TerminaEn are plain decimals that default to 0. That
    /// differs from MercadoLibreReglasDTO, where Redondeo starts at 10.
    /// </summary>
    public class MercadoLibreSimularPreciosRequestDTO
    {
        public List<MercadoLibrePrecioMasivoDTO> Items { get; set; } = [];
        public decimal? Margen { get; set; }
        public decimal Redondeo { get; set; }
        public decimal TerminaEn { get; set; }
    }

    /// <summary>
    /// Every figure apart from Id is nullable, so an item whose values could not be computed keeps
    /// nulls.
    /// </summary>
    public class MercadoLibrePrecioSimuladoDTO
    {
        public string Id { get; set; } = string.Empty;
        public decimal? Precio { get; set; }
        public decimal? Cargo { get; set; }
        public decimal? TeQueda { get; set; }
        public decimal? Costo { get; set; }
        public decimal? Margen { get; set; }
    }

    public class MercadoLibrePreciosSimuladosDTO : ResponseModelDTO
    {
        public List<MercadoLibrePrecioSimuladoDTO> Items { get; set; } = [];
        public decimal MargenMinimo { get; set; }
    }

    /// <summary>
    /// Cargo, CostoFijo and Recibis are plain decimals, while the percentages and the suggested
    /// values are nullable.
    /// </summary>
    public class MercadoLibreSimuladoDTO
    {
        public string Tipo { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public decimal Cargo { get; set; }
        public decimal? Porcentaje { get; set; }
        public decimal? PorcentajeMl { get; set; }
        public decimal? PorcentajeCuotas { get; set; }
        public decimal CostoFijo { get; set; }
        public decimal Recibis { get; set; }
        public decimal? PrecioSugerido { get; set; }
        public decimal? RecibisSugerido { get; set; }
        public decimal? CargoSugerido { get; set; }
    }

    /// <summary>
    /// Precio and Envio always hold values, Recibir is nullable, and Tipos starts as an empty list.
    /// </summary>
    public class MercadoLibreSimulacionDTO : ResponseModelDTO
    {
        public decimal Precio { get; set; }
        public decimal Envio { get; set; }
        public decimal? Recibir { get; set; }
        public List<MercadoLibreSimuladoDTO> Tipos { get; set; } = [];
    }

    /// <summary>
    /// Publicacion and Envio are created with new(), so they are non-null on a fresh instance.
    /// Calidad, Competencia and Desglose start null. The lists start empty, so Historial and
    /// Atributos can be enumerated directly.
    /// </summary>
    public class MercadoLibreFichaDTO : ResponseModelDTO
    {
        public MercadoLibrePublicacionDTO Publicacion { get; set; } = new();
        public string Descripcion { get; set; }
        public string RutaCategoria { get; set; }
        public string Condicion { get; set; }
        public string Garantia { get; set; }
        public string GarantiaTipo { get; set; }
        public string GarantiaTiempo { get; set; }
        public bool CondicionEditable { get; set; }
        public List<MercadoLibreOpcionDTO> TiposDisponibles { get; set; } = [];
        public MercadoLibreEnvioFichaDTO Envio { get; set; } = new();
        public MercadoLibreCalidadDTO Calidad { get; set; }
        public List<MercadoLibreOpcionDTO> Moderacion { get; set; } = [];
        public MercadoLibreCompetenciaDTO Competencia { get; set; }
        public string Aviso { get; set; }
        public List<string> Fotos { get; set; } = [];
        public List<MercadoLibreAtributoDTO> Atributos { get; set; } = [];
        public List<MercadoLibreActividadDTO> Historial { get; set; } = [];
        public MercadoLibreDesgloseDTO Desglose { get; set; }
        public bool TituloEditable { get; set; }
        public decimal? RecargoPropio { get; set; }
        /// <summary>
        /// A list of nullable decimals, so it can hold null entries.
        /// </summary>
        public List<decimal?> Recargos { get; set; } = [];
        public bool SinSincronizar { get; set; }
    }

    /// <summary>
    /// Every property except Atributos is nullable or a reference type with no initializer, so each
    /// field can be absent from a request; Atributos starts as an empty list.
    /// </summary>
    public class MercadoLibreGuardarFichaRequestDTO
    {
        public string Titulo { get; set; }
        public string Descripcion { get; set; }
        public decimal? RecargoPropio { get; set; }
        public bool? SinSincronizar { get; set; }
        public bool? RetiroEnPersona { get; set; }
        public string ModoEnvio { get; set; }
        public bool? EnvioGratis { get; set; }
        public MercadoLibrePaqueteDTO Paquete { get; set; }
        public int? DiasDespacho { get; set; }
        public string Condicion { get; set; }
        public string Tipo { get; set; }
        public string GarantiaTipo { get; set; }
        public string GarantiaTiempo { get; set; }
        public List<MercadoLibreOpcionDTO> Atributos { get; set; } = [];
    }
}
