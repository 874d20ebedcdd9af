using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.TiendaActividad;

/// <summary>Un carrito con productos.</summary>
public class TiendaCarritoFilaDTO
{
    public int Cuenta { get; set; }
    public string Nombre { get; set; } = "";
    public int Codigo { get; set; }
    public string? Mail { get; set; }
    public string? Telefono { get; set; }
    public string? Vendedor { get; set; }
    public int Renglones { get; set; }
    public decimal Unidades { get; set; }
    /// <summary>Se calcula al pedirlo: puede faltar</summary>
    public decimal? Importe { get; set; }
    public DateTime? UltimoCambio { get; set; }
    public string? Motivo { get; set; }
    /// <summary>
    /// Estado is a free string; the screen compares it to known values.
    /// </summary>
    public string Estado { get; set; } = "";
    public DateTime? Recordado { get; set; }
    /// <summary>
    /// Number of the last visit, not a date; it can be matched against TiendaVisitaFilaDTO.Numero.
    /// </summary>
    public int? UltimaVisita { get; set; }
}

public class TiendaCarritosDTO : ResponseModelDTO
{
    /// <summary>
    /// Tells the screen whether to offer the cart reminder by mail.
    /// </summary>
    public bool PuedeMandarMail { get; set; }
    public List<TiendaCarritoFilaDTO> Carritos { get; set; } = [];
}

/// <summary>Un renglón del carrito como lo dejó la persona. El precio y el importe salen de la base tal como están hoy (pueden haber cambiado desde que miró).</summary>
public class TiendaCarritoRenglonDTO
{
    public string Codart { get; set; } = "";
    public string? Descripcion { get; set; }
    public decimal Cantidad { get; set; }
    /// <summary>
    /// Current price, not the one at the moment it was added; null when it can't be priced.
    /// </summary>
    public decimal? Precio { get; set; }
    public decimal? Importe { get; set; }
    public DateTime? Fecha { get; set; }
}

/// <summary>La ficha de un cliente.</summary>
public class TiendaClienteFichaDTO : ResponseModelDTO
{
    public TiendaClienteFilaDTO Cliente { get; set; } = new();
    public List<TiendaVisitaFilaDTO> Visitas { get; set; } = [];
    public List<TiendaArticuloFilaDTO> Articulos { get; set; } = [];
    public List<TiendaBusquedaFilaDTO> Busquedas { get; set; } = [];
    public List<TiendaCarritoRenglonDTO> Carrito { get; set; } = [];
    public List<TiendaDiaDTO> Dias { get; set; } = [];
}

/// <summary>El mensaje que lleva el recordatorio del carrito.</summary>
public class TiendaRecordatorioRequestDTO
{
    public string? Mensaje { get; set; }
}

/// <summary>El detalle de un carrito: de quién es, cuándo lo tocó y qué había.</summary>
public class TiendaCarritoDetalleDTO : ResponseModelDTO
{
    public TiendaCarritoFilaDTO Carrito { get; set; } = new();
    public List<TiendaCarritoRenglonDTO> Renglones { get; set; } = [];
    public string Mensaje { get; set; } = "";
    /// <summary>Descuento general de la cuenta, en porcentaje; null si no hay.</summary>
    public decimal? DescuentoGeneral { get; set; }
}

/// <summary>Un vendedor como lo muestra la pantalla de la tienda.</summary>
public class TiendaVendedorFilaDTO
{
    public short Vendedor { get; set; }
    public string Nombre { get; set; } = "";
    public int Visitas { get; set; }
    public int Cuentas { get; set; }
    public int Pedidos { get; set; }
    public decimal Importe { get; set; }
    /// <summary>
    /// The orders from this seller's client accounts, kept apart from the ones the seller placed
    /// personally.
    /// </summary>
    public int PedidosClientes { get; set; }
    public decimal ImporteClientes { get; set; }
    public decimal MinutosPromedio { get; set; }
    public DateTime? UltimaVisita { get; set; }
    public bool EnLaTienda { get; set; }
}

public class TiendaVendedoresDTO : ResponseModelDTO
{
    public List<TiendaVendedorFilaDTO> Vendedores { get; set; } = [];
    public List<TiendaDiaDTO> Dias { get; set; } = [];
}

public class TiendaVendedorDetalleDTO : ResponseModelDTO
{
    public TiendaVendedorFilaDTO Vendedor { get; set; } = new();
    public List<TiendaClienteFilaDTO> Cuentas { get; set; } = [];
    public List<TiendaVisitaFilaDTO> Visitas { get; set; } = [];
}
