/*
 * Plain data carriers with no logic, used to move store publications, ERP price and stock
 * comparisons, orders and shipments, coupons, wholesale tables and offers between server and front
 * end. The nesting is fixed by the types: a publication holds variants, a variant may hold a
 * Desglose, and a Desglose holds a list of stock pieces. An order holds an Erp block, and an order
 * ficha wraps the order plus its dispatches, each with its events. Many response types derive from
 * ResponseModelDTO and add their own fields. Lists and several strings have initializers, so a
 * freshly created object has empty lists and fixed default texts instead of null.
 */
using System;
using System.Collections.Generic;

namespace QuataTia.DTOs.Tiendanube {
    // ── Variante (un talle + color) ───────────────────────────────────────
    public class TiendanubeVarianteDTO {
        /// <summary>
        /// Id is a long, the same type used by the Ids lists in the request types further down,
        /// while Sku is free text.
        /// </summary>
        public long Id { get; set; }
        public string Sku { get; set; }
        public bool EnErp { get; set; }
        public bool CodigoRepetido { get; set; }
        public string ArticuloErp { get; set; }
        // Precio y promocional de la tienda
        public decimal? PrecioTienda { get; set; }
        /// <summary>
        /// Store and ERP values come in separate nullable pairs, so a side with no value reads as
        /// null rather than 0 and can be told apart from a real zero price.
        /// </summary>
        public decimal? PromocionalTienda { get; set; }
        // Precio y promocional calculados por el ERP
        public decimal? PrecioErp { get; set; }
        public decimal? PromocionalErp { get; set; }
        /// <summary>
        /// Both stock sides are int?, while the breakdown pieces in Desglose.Stock use decimal, so
        /// a total built from those pieces needs converting before it fits here.
        /// </summary>
        public int? StockTienda { get; set; }
        public int? StockErp { get; set; }
        /// <summary>
        /// Visible defaults to true, so a variant built without setting it counts as visible.
        /// </summary>
        public string Nombre { get; set; } = string.Empty;
        public bool Visible { get; set; } = true;
        // Desglose de cómo el ERP llegó a estos valores.
        public TiendanubeDesgloseDTO? Desglose { get; set; }
    }

    /// <summary>
    /// Cómo el ERP llegó al precio de una variante: neto, moneda, IVA, redondeo y descuentos.
    /// Solo transporta datos; el front arma las líneas para mostrarlos.
    /// </summary>
    public class TiendanubeDesgloseDTO {
        /// <summary>
        /// Neto, ConIva, Precio and Promocional are nullable, but Iva and Redondeo are plain
        /// decimals that start at 0, so for those two an unset value and a real 0 look the same.
        /// </summary>
        public decimal? Neto { get; set; }
        public string? Moneda { get; set; }
        public decimal Iva { get; set; }
        public decimal? ConIva { get; set; }
        public decimal Redondeo { get; set; }
        public decimal? Precio { get; set; }
        // Porcentaje y de dónde salió.
        public decimal? Descuento { get; set; }
        /// <summary>
        /// Origen starts as an empty string rather than null, while the Descuento it accompanies is
        /// nullable.
        /// </summary>
        public string Origen { get; set; } = string.Empty;
        public decimal? Promocional { get; set; }
        public DateTime? OfertaVence { get; set; }

        /// <summary>
        /// SinControlDeStock defaults to false and Stock to an empty list.
        /// </summary>
        public bool SinControlDeStock { get; set; }
        public List<TiendanubeDesgloseStockDTO> Stock { get; set; } = new();
    }

    /// <summary>
    /// Un pedazo del stock de una variante: cuánto hay físicamente y cuánto ya está comprometido,
    /// en qué ubicación y en qué depósito.
    /// </summary>
    public class TiendanubeDesgloseStockDTO {
        /// <summary>
        /// Fisico, Comprometido and ReservadoTienda are decimals, but Resguardo is an int that
        /// starts at 0 and Publica is nullable, so only Publica can say it has no value.
        /// </summary>
        public decimal Fisico { get; set; }
        public decimal Comprometido { get; set; }
        public int Resguardo { get; set; }

        // Unidades reservadas por una venta de la tienda.
        public decimal ReservadoTienda { get; set; }
        public int? Publica { get; set; }
        /// <summary>
        /// Ubicacion and Depositos are single strings that start empty; Depositos is not a list.
        /// </summary>
        public string Ubicacion { get; set; } = string.Empty;
        public string Depositos { get; set; } = string.Empty;
    }

    // ── Publicación (un producto en la tienda) ────────────────────────────
    public class TiendanubePublicacionDTO {
        public long Id { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string? Foto { get; set; }
        /// <summary>
        /// Codigos here is one string, unlike the List&lt;string&gt; Codigos in the request and
        /// response types below.
        /// </summary>
        public string Codigos { get; set; } = string.Empty;
        /// <summary>
        /// The default "visible" is the same literal used by TiendanubePublicarRequestDTO and
        /// TiendanubeGuardarFichaRequestDTO, so these defaults have to stay in step.
        /// </summary>
        public string Visibilidad { get; set; } = "visible";
        public string? Url { get; set; }
        public TiendanubeVinculo? Vinculo { get; set; }
        /// <summary>
        /// The collection expression [] gives each new publication its own empty list.
        /// </summary>
        public List<TiendanubeVarianteDTO> Variantes { get; set; } = [];
        public List<string> Problemas { get; set; } = [];
        // Novedades de la tienda para esta publicación
        public int Fotos { get; set; }
        public DateTime? Actualizado { get; set; }
    }

    public class TiendanubePublicacionesDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO {
        public List<TiendanubePublicacionDTO> Publicaciones { get; set; } = [];
        // Códigos del ERP que todavía no están en la tienda
        public List<TiendanubeArticuloSinPublicarDTO> SinPublicar { get; set; } = [];
        /// <summary>
        /// PorPublicar is a separate number; nothing in this class keeps it equal to
        /// SinPublicar.Count.
        /// </summary>
        public int PorPublicar { get; set; }
        public DateTime? LeidaEl { get; set; }
    }

    // ── Para crear una publicación: filtro del catálogo y opciones ────────
    public class TiendanubeFiltroArticulosDTO {
        /// <summary>
        /// Every filter field is nullable, so a default-constructed filter carries no value at all;
        /// the bool? fields can hold true, false or unset.
        /// </summary>
        public string? Buscar { get; set; }
        /// <summary>
        /// Rubro and Subrubro are short while Marca is int, so values from the matching option
        /// lists must fit those widths.
        /// </summary>
        public short? Rubro { get; set; }
        public short? Subrubro { get; set; }
        public int? Marca { get; set; }
        public bool? Marcados { get; set; }
        public bool? Agrupados { get; set; }
        public bool? GruposParciales { get; set; }
        public bool? Publicar { get; set; }
    }
    public class TiendanubeCodigosErpDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO {
        public List<string> Codigos { get; set; } = [];
    }

    // Artículos del ERP que cumplen un filtro, con las opciones para filtrar
    public class TiendanubeArticulosErpDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO {
        /// <summary>
        /// Total and SinHabilitar are set on their own, so neither is tied to Items.Count.
        /// </summary>
        public int Total { get; set; }
        public int SinHabilitar { get; set; }
        public List<TiendanubeArticuloSinPublicarDTO> Items { get; set; } = [];
        public List<TiendanubeOpcionDTO> Rubros { get; set; } = [];
        public List<TiendanubeOpcionDTO> Subrubros { get; set; } = [];
        public List<TiendanubeOpcionDTO> Marcas { get; set; } = [];
    }

    // Un artículo combinado con sus valores de atributo se vuelve una variante
    public class TiendanubeVarianteGrupoDTO {
        public string Codigo { get; set; } = string.Empty;
        public List<string> Valores { get; set; } = [];
        public string? Descripcion { get; set; }
        /// <summary>
        /// Precio and Stock are nullable, while Fotos is a count and EnTienda a flag that both
        /// start at their zero values.
        /// </summary>
        public decimal? Precio { get; set; }
        public int? Stock { get; set; }
        public int Fotos { get; set; }
        public bool EnTienda { get; set; }
    }
    public class TiendanubeGrupoDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO {
        /// <summary>
        /// Cabeza and Producto may be null; Nombre starts empty.
        /// </summary>
        public string? Cabeza { get; set; }
        public string? Producto { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public List<string> Atributos { get; set; } = [];
        public List<TiendanubeVarianteGrupoDTO> Variantes { get; set; } = [];
    }
    public class TiendanubeSugerirGrupoRequestDTO {
        /// <summary>
        /// With an empty list as its default, a body that leaves out Codigos yields an empty list,
        /// not null.
        /// </summary>
        public List<string> Codigos { get; set; } = [];
    }
    public class TiendanubeHabilitarRequestDTO {
        public List<string> Codigos { get; set; } = [];
        /// <summary>
        /// Habilitar defaults to true, so a request that leaves it out asks to enable.
        /// </summary>
        public bool Habilitar { get; set; } = true;
    }
    public class TiendanubePublicarRequestDTO {
        public List<string> Codigos { get; set; } = [];
        public string Visibilidad { get; set; } = "visible";
    }
    public class TiendanubePublicacionesAccionRequestDTO {
        /// <summary>
        /// Ids are longs, matching TiendanubePublicacionDTO.Id; Visibilidad and Que are both
        /// nullable, so a request may carry either, both or neither.
        /// </summary>
        public List<long> Ids { get; set; } = [];
        public string? Visibilidad { get; set; }
        public string? Que { get; set; }
    }
    public class TiendanubeResultadoDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO {
        public string? Mensaje { get; set; }
        /// <summary>
        /// Hechos is a count and Fallidos a list of strings; they are filled separately.
        /// </summary>
        public int Hechos { get; set; }
        public List<string> Fallidos { get; set; } = [];
    }

    // ── Ficha de una publicación: datos propios de Nube + foco del ERP ────
    public class TiendanubeFichaDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO {
        /// <summary>
        /// Publicacion starts as a new object, so it is not null unless something sets it to null,
        /// and its Visibilidad starts as "visible".
        /// </summary>
        public TiendanubePublicacionDTO Publicacion { get; set; } = new();
        public string? Descripcion { get; set; }
        public string? Marca { get; set; }
        public string? Etiquetas { get; set; }
        public string? SeoTitulo { get; set; }
        public string? SeoDescripcion { get; set; }
        public bool EnvioGratis { get; set; }
        public string? Video { get; set; }
        public List<string> Fotos { get; set; } = [];
        public List<TiendanubeOpcionDTO> Categorias { get; set; } = [];
        /// <summary>
        /// Erp is a single nullable option, unlike the Categorias list.
        /// </summary>
        public TiendanubeOpcionDTO? Erp { get; set; }
        public List<TiendanubeActividadDTO> Historial { get; set; } = [];
    }
    public class TiendanubeGuardarFichaRequestDTO {
        /// <summary>
        /// The save request repeats the ficha's editable texts but puts Nombre and Visibilidad at
        /// top level, where the ficha keeps them inside Publicacion; it has no Fotos, Categorias,
        /// Erp or Historial.
        /// </summary>
        public string Nombre { get; set; } = string.Empty;
        public string Visibilidad { get; set; } = "visible";
        public string? Descripcion { get; set; }
        public string? Marca { get; set; }
        public string? Etiquetas { get; set; }
        public string? SeoTitulo { get; set; }
        public string? SeoDescripcion { get; set; }
        public bool EnvioGratis { get; set; }
        public string? Video { get; set; }
    }

    // ── Pedidos ───────────────────────────────────────────────────────────
    public class TiendanubePedidoErpDTO {
        public bool Anterior { get; set; }
        public string? FacturaMail { get; set; }
        public TiendanubePedidoEnErp Estado { get; set; }
        /// <summary>
        /// Numint and FacturaAsiento are plain ints, so 0 is what an unset one holds.
        /// </summary>
        public int Numint { get; set; }
        public string? Comprobante { get; set; }
        public string? Nrocom { get; set; }
        public string? Cuenta { get; set; }
        public string? Factura { get; set; }
        public int FacturaAsiento { get; set; }
        public bool FacturaContado { get; set; }
        public string? Recibo { get; set; }
        public string? NotaCredito { get; set; }
        public string? Problema { get; set; }
        public string? QueHacer { get; set; }
        public List<string> Ajustes { get; set; } = [];
        /// <summary>
        /// Grabado is nullable; Ajustes starts as an empty list.
        /// </summary>
        public DateTime? Grabado { get; set; }
    }
    public class TiendanubePedidoDTO {
        /// <summary>
        /// An order has a long Id and an int Numero; the Ids in TiendanubeFacturarRequestDTO and
        /// TiendanubeEnvioVariosRequestDTO are long, so they carry Id, not Numero.
        /// </summary>
        public long Id { get; set; }
        public int Numero { get; set; }
        public DateTime Fecha { get; set; }
        public string Cliente { get; set; } = string.Empty;
        public string? Mail { get; set; }
        public string? Telefono { get; set; }
        public string? Documento { get; set; }
        public decimal Total { get; set; }
        /// <summary>
        /// Moneda has no initializer, so unlike Cliente it is null on a new object.
        /// </summary>
        public string Moneda { get; set; }
        public decimal Unidades { get; set; }
        public string? Envio { get; set; }
        public string? FormaDeEnvio { get; set; }
        public string? FormaDePago { get; set; }
        /// <summary>
        /// Estado starts as "open" and Pago as "pending".
        /// </summary>
        public string Estado { get; set; } = "open";
        public string Pago { get; set; } = "pending";
        /// <summary>
        /// Erp starts as a new block, so an order always has one unless it is set to null.
        /// </summary>
        public TiendanubePedidoErpDTO Erp { get; set; } = new();
    }
    public class TiendanubePedidosFiltroDTO {
        public string Vista { get; set; } = "todos";
        public DateTime? Desde { get; set; }
        public DateTime? Hasta { get; set; }
        public int Pagina { get; set; } = 1;
    }
    public class TiendanubePedidosDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO {
        public List<TiendanubePedidoDTO> Pedidos { get; set; } = [];
        /// <summary>
        /// Paging is signalled by HayMas alone; no total count is sent with the page.
        /// </summary>
        public bool HayMas { get; set; }
        // Totales por pestaña
        public int PorPagar { get; set; }
        public int PorPreparar { get; set; }
        public int PorDespachar { get; set; }
        public int ConProblema { get; set; }
    }
    public class TiendanubeFacturarRequestDTO {
        public List<long> Ids { get; set; } = [];
    }
    public class TiendanubePedidoFichaDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO {
        public TiendanubePedidoDTO Pedido { get; set; } = new();
        /// <summary>
        /// Subtotal, Descuento and CostoEnvio are plain decimals that start at 0.
        /// </summary>
        public decimal Subtotal { get; set; }
        public decimal Descuento { get; set; }
        public decimal CostoEnvio { get; set; }
        public string? Direccion { get; set; }
        public string? Recibe { get; set; }
        public string? Seguimiento { get; set; }
        public string? DetallePago { get; set; }
        public DateTime? PagadoEl { get; set; }
        public string? NotaComprador { get; set; }
        public string? NotaInterna { get; set; }
        public string? UrlAdmin { get; set; }
        public List<TiendanubePedidoRenglonDTO> Renglones { get; set; } = [];
        public List<TiendanubeActividadDTO> Historial { get; set; } = [];
        public List<TiendanubeDespachoDTO> Despachos { get; set; } = [];
    }
    public class TiendanubeDespachoDTO {
        /// <summary>
        /// A dispatch Id is a string, unlike the long ids of orders and publications; Estado starts
        /// as "UNPACKED" and Tipo as "ship".
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string Estado { get; set; } = "UNPACKED";
        public string Tipo { get; set; } = "ship";
        public bool ViajaAlRetiro { get; set; }
        public string? Opcion { get; set; }
        public string? Deposito { get; set; }
        public string? Destino { get; set; }
        public string? Recibe { get; set; }
        public string? Telefono { get; set; }
        public string? Seguimiento { get; set; }
        public string? UrlSeguimiento { get; set; }
        /// <summary>
        /// Unidades is a decimal, like TiendanubePedidoDTO.Unidades; Salio and Entregado stay null
        /// until set.
        /// </summary>
        public decimal Unidades { get; set; }
        public DateTime? Salio { get; set; }
        public DateTime? Entregado { get; set; }
        public List<TiendanubeEventoEnvioDTO> Eventos { get; set; } = [];
    }
    public class TiendanubeEventoEnvioDTO {
        public string Estado { get; set; } = string.Empty;
        public string? Descripcion { get; set; }
        public string? Lugar { get; set; }
        /// <summary>
        /// Cuando is nullable, so an event may have no time.
        /// </summary>
        public DateTime? Cuando { get; set; }
    }
    public class TiendanubeEnvioRequestDTO {
        /// <summary>
        /// Accion starts as "empaquetar" and Avisar as true; DespachoId is a string, matching
        /// TiendanubeDespachoDTO.Id.
        /// </summary>
        public string Accion { get; set; } = "empaquetar";
        public string? DespachoId { get; set; }
        public string? Seguimiento { get; set; }
        public string? UrlSeguimiento { get; set; }
        public string? Motivo { get; set; }
        public bool Avisar { get; set; } = true;
    }
    public class TiendanubeEnvioVariosRequestDTO {
        public List<long> Ids { get; set; } = [];
        /// <summary>
        /// Accion starts as "empaquetar", the same default as the single-order request.
        /// </summary>
        public string Accion { get; set; } = "empaquetar";
    }

    // ── Resumen de hoy ────────────────────────────────────────────────────
    public class TiendanubeResumenDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO {
        public int PedidosHoy { get; set; }
        /// <summary>
        /// VendidoHoy is a decimal amount, while the other counters here are ints.
        /// </summary>
        public decimal VendidoHoy { get; set; }
        public int PorPreparar { get; set; }
        public int PorDespachar { get; set; }
        public int ConProblema { get; set; }
        public int SinNotaCredito { get; set; }
        /// <summary>
        /// SinNotaCreditoNumeros is a List&lt;int&gt;, matching TiendanubePedidoDTO.Numero;
        /// SinNotaCredito is a separate count.
        /// </summary>
        public List<int> SinNotaCreditoNumeros { get; set; } = [];
        public int CarritosHoy { get; set; }
        public decimal CarritosHoyTotal { get; set; }
        public int CodigosRepetidos { get; set; }
        /// <summary>
        /// RitmoLibre and RitmoTope are nullable, so either can be unset.
        /// </summary>
        public int? RitmoLibre { get; set; }
        public int? RitmoTope { get; set; }
        // Cambios del ERP que todavía no se mandaron a la tienda
        public int CambiosPorEnviar { get; set; }
    }

    // ── Cupones de descuento ──────────────────────────────────────────────
    public class TiendanubeCuponesDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO {
        public List<TiendanubeCuponDTO> Cupones { get; set; } = [];
        /// <summary>
        /// PedidosConCuponMes is a count set apart from the Cupones list.
        /// </summary>
        public int PedidosConCuponMes { get; set; }
        public List<TiendanubeOpcionDTO> Productos { get; set; } = [];
    }
    public class TiendanubeCuponGrabadoDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO {
        /// <summary>
        /// Cupon starts as a new object rather than null.
        /// </summary>
        public TiendanubeCuponDTO Cupon { get; set; } = new();
    }

    // ── Listas mayoristas ─────────────────────────────────────────────────
    public class TiendanubeMayoristaDTO {
        public string? Id { get; set; }
        /// <summary>
        /// A new table starts named "Mayoristas" and active.
        /// </summary>
        public string Nombre { get; set; } = "Mayoristas";
        public bool Activa { get; set; } = true;
        /// <summary>
        /// Lista, MinimoPesos and MinimoUnidades are nullable, so each can be left unset.
        /// </summary>
        public short? Lista { get; set; }
        public decimal? MinimoPesos { get; set; }
        public int? MinimoUnidades { get; set; }
        /// <summary>
        /// Clientes and Variantes are counts here, whereas TiendanubeMayoristaFichaDTO.Clientes is
        /// a list.
        /// </summary>
        public int Clientes { get; set; }
        public int Variantes { get; set; }
        public DateTime? Actualizada { get; set; }
    }
    public class TiendanubeMayoristaPrecioDTO {
        /// <summary>
        /// Sku has no initializer and is null on a new object, while Nombre starts empty.
        /// </summary>
        public string Sku { get; set; }
        public string Nombre { get; set; } = string.Empty;
        /// <summary>
        /// Both prices are nullable, so a row may have a store price without a wholesale one, or
        /// the reverse.
        /// </summary>
        public decimal? Tienda { get; set; }
        public decimal? Mayorista { get; set; }
    }
    public class TiendanubeMayoristaClienteDTO {
        public string Cuenta { get; set; } = string.Empty;
        public string? Documento { get; set; }
        public string? Mail { get; set; }
        /// <summary>
        /// Estado is declared nullable but starts as "sin-cuenta".
        /// </summary>
        public string? Estado { get; set; } = "sin-cuenta";
    }
    public class TiendanubeMayoristasDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO {
        /// <summary>
        /// SinPlan and Aviso sit next to Tablas and Listas.
        /// </summary>
        public bool SinPlan { get; set; }
        public string? Aviso { get; set; }
        public List<TiendanubeMayoristaDTO> Tablas { get; set; } = [];
        public List<TiendanubeOpcionDTO> Listas { get; set; } = [];
    }
    public class TiendanubeMayoristaFichaDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO {
        public TiendanubeMayoristaDTO Tabla { get; set; } = new();
        public List<TiendanubeMayoristaPrecioDTO> Precios { get; set; } = [];
        public List<TiendanubeMayoristaClienteDTO> Clientes { get; set; } = [];
        /// <summary>
        /// ConPrecio and SinPrecio are counts set apart from the Precios list.
        /// </summary>
        public int ConPrecio { get; set; }
        public int SinPrecio { get; set; }
    }

    // ── Ofertas ───────────────────────────────────────────────────────────
    public class TiendanubeOfertaErpDTO {
        /// <summary>
        /// Sku has no initializer, so it is null until set.
        /// </summary>
        public string Sku { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public decimal? Precio { get; set; }
        public decimal? Promocional { get; set; }
        /// <summary>
        /// Vence is nullable, so an offer may have no end date.
        /// </summary>
        public DateTime? Vence { get; set; }
    }
    public class TiendanubeOfertasErpDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO {
        public List<TiendanubeOfertaErpDTO> Ofertas { get; set; } = [];
        /// <summary>
        /// Prendidas is one flag for the whole response, not per offer.
        /// </summary>
        public bool Prendidas { get; set; }
    }
    public class TiendanubeVinculoArticuloDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO {
        /// <summary>
        /// Conectada and Publicado start false, so a new instance reads as not connected and not
        /// published.
        /// </summary>
        public bool Conectada { get; set; }
        public bool Publicado { get; set; }

        public long ProductoId { get; set; }
        /// <summary>
        /// Nombre and Url have no initializer and are null on a new instance.
        /// </summary>
        public string Nombre { get; set; }
        public bool Visible { get; set; }
        public decimal? Precio { get; set; }
        public decimal? Promocional { get; set; }
        public int? Stock { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// Repetido starts false.
        /// </summary>
        public bool Repetido { get; set; }
    }
    public class TiendanubeVinculoPedidoDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO {
        /// <summary>
        /// Encontrado starts false; Papel has no initializer and is null until set.
        /// </summary>
        public bool Encontrado { get; set; }
        public long Id { get; set; }
        public int Numero { get; set; }
        public string Papel { get; set; }
    }

    public class TiendanubeVinculoCuentaDTO : QuataTia.DTOs.DTOModels.ResponseModelDTO {
        public bool Conectada { get; set; }
        /// <summary>
        /// Each entry in Pedidos is itself a ResponseModelDTO-derived object.
        /// </summary>
        public List<TiendanubeVinculoPedidoDTO> Pedidos { get; set; } = [];
    }
}
