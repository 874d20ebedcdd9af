using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tiendanube
{
    /// <summary>
    /// Qué empuja hacia la tienda una ubicación: de qué depósitos toma el stock y cuánto
    /// guarda de resguardo. <see cref="Nombre"/> solo se devuelve, no hace falta mandarlo.
    /// </summary>
    public class TiendanubeUbicacionReglaDTO
    {
        /// <summary>
        /// Id is the store's location id as text; an empty Depositos list gives the location no
        /// stock.
        /// </summary>
        public string? Id { get; set; }
        /// <summary>
        /// Resguardo is the quantity held back from what is published.
        /// </summary>
        public int Resguardo { get; set; }
        /// <summary>
        /// Warehouse numbers are short, matching Sabio's warehouse codes.
        /// </summary>
        public List<short> Depositos { get; set; } = new();
        public string Nombre { get; set; } = string.Empty;
    }

    /// <summary>
    /// Cómo empuja y resuelve lo que entra por la tienda.
    /// <see cref="Mayoristas"/> se devuelve, no hace falta mandarlo.
    /// </summary>
    public class TiendanubeReglasDTO
    {
        /// <summary>
        /// Ubicaciones defaults to empty, so no location pushes stock until it is set up.
        /// </summary>
        public List<TiendanubeUbicacionReglaDTO> Ubicaciones { get; set; } = new();
        /// <summary>
        /// Ofertas defaults to true.
        /// </summary>
        public bool Ofertas { get; set; } = true;
        public List<int> AtributosVariante { get; set; } = new();
        /// <summary>
        /// TiendaId is null until a store is linked.
        /// </summary>
        public long? TiendaId { get; set; }
        /// <summary>
        /// PedidosDesde limits which orders come in; null sets no start date.
        /// </summary>
        public DateTime? PedidosDesde { get; set; }
        public short? TarjetaCobro { get; set; }
        public short? TipoPagoCobro { get; set; }
        public short? FormaPagoFactura { get; set; }
        public bool MandarFacturaPorMail { get; set; } = true;
        /// <summary>
        /// CronogramaMinutos, default 15, is the interval used when Cronograma is on.
        /// </summary>
        public bool Cronograma { get; set; }
        public int CronogramaMinutos { get; set; } = 15;
        /// <summary>
        /// Lista picks the price list; Redondeo is the rounding amount, and 0 is the default.
        /// </summary>
        public short? Lista { get; set; }
        public decimal Redondeo { get; set; }
        public string? Etiqueta { get; set; }
        public int? AtributoProducto { get; set; }
        public string? ComprobantePedido { get; set; }
        public int? CuentaConsumidorFinal { get; set; }
        public string? ArticuloFlete { get; set; }
        /// <summary>
        /// FacturarAlPagar and PedidosSoloPagados both default to false.
        /// </summary>
        public bool FacturarAlPagar { get; set; }
        public bool PedidosSoloPagados { get; set; }
        public string? ComprobanteFactura { get; set; }
        public string? ComprobanteNotaCredito { get; set; }
        /// <summary>
        /// NotaCreditoAlCancelar defaults to true, so cancelled orders get a credit note unless
        /// turned off.
        /// </summary>
        public bool NotaCreditoAlCancelar { get; set; } = true;
        /// <summary>
        /// The cobro fields are null when collection is not set up.
        /// </summary>
        public short? CuentaBancariaCobro { get; set; }
        public string? ComprobanteCobro { get; set; }
        public short? CajaCobro { get; set; }
        /// <summary>
        /// Paso defaults to 2.
        /// </summary>
        public int Paso { get; set; } = 2;
        /// <summary>
        /// Activa defaults to false, so the link stays off until turned on.
        /// </summary>
        public bool Activa { get; set; }
        /// <summary>
        /// Mayoristas is ignored on save; the server fills it in.
        /// </summary>
        public List<TiendanubeMayoristaReglaDTO> Mayoristas { get; set; } = new();
    }

    /// <summary>
    /// Lista de precios publicada como tabla de mayorista, con cuándo se actualizó por última vez.
    /// Nadie lo manda: solo se devuelve.
    /// </summary>
    public class TiendanubeMayoristaReglaDTO
    {
        /// <summary>
        /// Lista links to a price list; TablaId is the store's table id as text.
        /// </summary>
        public short Lista { get; set; }
        public DateTime? Actualizada { get; set; }
        public string TablaId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Pedido para agregar una etiqueta nueva como opción del atributo de variante.
    /// </summary>
    public class TiendanubeEtiquetaNuevaDTO
    {
        /// <summary>
        /// Nombre null or empty gives no label to create.
        /// </summary>
        public string? Nombre { get; set; }
    }

    /// <summary>
    /// Resultado de agregar una etiqueta: si se creó, el nombre resuelto, el atributo
    /// y la lista completa de etiquetas.
    /// </summary>
    public class TiendanubeEtiquetaCreadaDTO : ResponseModelDTO
    {
        /// <summary>
        /// Creada false with Etiqueta filled can mean the label already existed.
        /// </summary>
        public bool Creada { get; set; }
        public string Etiqueta { get; set; } = string.Empty;
        public string Atributo { get; set; } = string.Empty;
        /// <summary>
        /// Etiquetas returns the full updated list so the dropdown can reload.
        /// </summary>
        public List<TiendanubeOpcionDTO> Etiquetas { get; set; } = new();
    }

    /// <summary>
    /// Todo lo que necesita el modal de ajustes de Tiendanube: la configuración ya guardada y
    /// las opciones de cada desplegable.
    /// </summary>
    public class TiendanubeAjustesDTO : ResponseModelDTO
    {
        /// <summary>Configuración guardada.</summary>
        public TiendanubeReglasDTO Reglas { get; set; } = new();
        /// <summary>
        /// Every option list starts empty, so a missing source gives an empty dropdown, not null.
        /// </summary>
        public List<TiendanubeOpcionDTO> UbicacionesTienda { get; set; } = new();
        public List<TiendanubeOpcionDTO> Depositos { get; set; } = new();
        public List<TiendanubeOpcionDTO> Listas { get; set; } = new();
        public List<TiendanubeOpcionDTO> ComprobantesPedido { get; set; } = new();
        public List<TiendanubeOpcionDTO> Tarjetas { get; set; } = new();
        public List<TiendanubeOpcionDTO> PlanesTarjeta { get; set; } = new();
        public List<TiendanubeOpcionDTO> Etiquetas { get; set; } = new();
        public List<TiendanubeOpcionDTO> CuentasConsumidorFinal { get; set; } = new();
        public List<TiendanubeOpcionDTO> ArticulosFlete { get; set; } = new();
        public List<TiendanubeOpcionDTO> ComprobantesVenta { get; set; } = new();
        public List<TiendanubeOpcionDTO> CuentasBancarias { get; set; } = new();
        public List<TiendanubeOpcionDTO> ComprobantesCobro { get; set; } = new();
        public List<TiendanubeOpcionDTO> Cajas { get; set; } = new();
        /// <summary>
        /// Comprobantes habilitados para usarse con la tienda.
        /// </summary>
        public List<string> ReglasComprobantes { get; set; } = new();
        /// <summary>
        /// Tomado is a list of strings returned with the settings.
        /// </summary>
        public List<string> Tomado { get; set; } = new();
        /// <summary>
        /// La cantidad de ubicaciones que se pueden usar; null si no hay tope.
        /// </summary>
        public int? UbicacionesPermitidas { get; set; }
        /// <summary>
        /// Cantidad de artículos aptos para el sitio web. Se muestra antes de activar.
        /// </summary>
        public int AptosWeb { get; set; }
    }
}
