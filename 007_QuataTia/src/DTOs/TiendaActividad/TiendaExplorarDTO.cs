using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.TiendaActividad;

/// <summary>Un artículo como lo usa la tienda: cuántas veces lo miraron, cuántos agregaron y cuántas unidades pidieron. La conversión relaciona lo de atrás: agregó y después pidió.</summary>
public class TiendaArticuloFilaDTO
{
    public string Codart { get; set; } = "";
    public string? Descripcion { get; set; }
    public int Fichas { get; set; }
    public int Agregados { get; set; }
    /// <summary>
    /// Decimal because quantities can be fractional; Agregados counts actions, while this sums
    /// units.
    /// </summary>
    public decimal UnidadesAgregadas { get; set; }
    public int Quitados { get; set; }
    public int Pedidos { get; set; }
    public decimal UnidadesPedidas { get; set; }
    public decimal ImportePedido { get; set; }
    public int Cuentas { get; set; }
    /// <summary>
    /// Added and then ordered, relative to added; not relative to views (Fichas).
    /// </summary>
    public decimal Conversion { get; set; }
}

/// <summary>Lo que nadie encontró: búsquedas que no entraron al catálogo.</summary>
public class TiendaDemandaPerdidaDTO
{
    public string Texto { get; set; } = "";
    public string Motivo { get; set; } = "";
    public int Veces { get; set; }
    public int Cuentas { get; set; }
    /// <summary>
    /// Null when the search didn't point to any item.
    /// </summary>
    public string? Codart { get; set; }
}

public class TiendaArticulosDTO : ResponseModelDTO
{
    public List<TiendaArticuloFilaDTO> Articulos { get; set; } = [];
    /// <summary>Busquedas que no entraron al catálogo</summary>
    public List<TiendaDemandaPerdidaDTO> DemandaPerdida { get; set; } = [];
}

/// <summary>Un término que alguien buscó: cuántas veces, de cuántas cuentas distintas, cuántas veces no entró, cuántas terminaron en agregado y cuándo fue la última vez.</summary>
public class TiendaBusquedaFilaDTO
{
    public string Texto { get; set; } = "";
    public int Veces { get; set; }
    public int Cuentas { get; set; }
    public int SinResultado { get; set; }
    /// <summary>
    /// An average over searches, so it can be fractional: 3 searches with 0, 2 and 4 results give
    /// 2.
    /// </summary>
    public decimal ResultadosPromedio { get; set; }
    public int ConAgregado { get; set; }
    public DateTime Ultima { get; set; }
}

public class TiendaBusquedasDTO : ResponseModelDTO
{
    public int Total { get; set; }
    public int Terminos { get; set; }
    public int SinResultado { get; set; }
    /// <summary>En cuántas dejaron algo agregado en la misma visita</summary>
    public int ConAgregado { get; set; }
    public List<TiendaBusquedaFilaDTO> Lista { get; set; } = [];
    public List<TiendaDiaDTO> Dias { get; set; } = [];
}
