using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.TiendaActividad;

/// <summary>Un cliente como lo ve la lista: para buscarlo y elegirlo en el panel.</summary>
public class TiendaClienteFilaDTO
{
    public int Cuenta { get; set; }
    public string Nombre { get; set; } = "";
    /// <summary>
    /// Codigo is a separate number from Cuenta, which is the key used in every other DTO.
    /// </summary>
    public int Codigo { get; set; }
    public string? Mail { get; set; }
    public string? Telefono { get; set; }
    /// <summary>Nombre del vendedor de la cuenta, si tiene</summary>
    public string? Vendedor { get; set; }
    public int Visitas { get; set; }
    /// <summary>De esas visitas, las que hizo su vendedor.</summary>
    public int VisitasVendedor { get; set; }
    public DateTime? UltimaVisita { get; set; }
    public DateTime? PrimeraVisita { get; set; }
    public int Pedidos { get; set; }
    public decimal Importe { get; set; }
    /// <summary>Pedidos del período anterior del mismo largo.</summary>
    public int PedidosAnterior { get; set; }
    public int Busquedas { get; set; }
    public int Vistos { get; set; }
    public int Agregados { get; set; }
    public int CarritoRenglones { get; set; }
    public bool EnLaTienda { get; set; }
    /// <summary>En qué estado está, sin recalcular nada en el front.</summary>
    public string Segmento { get; set; } = "";
}

public class TiendaClientesDTO : ResponseModelDTO
{
    public List<TiendaClienteFilaDTO> Clientes { get; set; } = [];
    /// <summary>
    /// Number of clients per segment, keyed by the same text as Segmento.
    /// </summary>
    public Dictionary<string, int> Segmentos { get; set; } = [];
}
