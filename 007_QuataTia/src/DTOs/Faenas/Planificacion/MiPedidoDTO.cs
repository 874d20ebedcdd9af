using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Faenas.Comunes;

namespace QuataTia.DTOs.Faenas.Planificacion;

/// <summary>
/// Filtros del Mi Pedido: semana y depósito.
/// </summary>
public class MiPedidoFiltrosDTO
{
    public int Semana { get; set; }
    public short Deposito { get; set; }
}

/// <summary>
/// Una fila del Mi Pedido: desglose por corte de una faena, con los días de
/// entrega disponibles.
/// </summary>
public class MiPedidoFaenaDTO
{
    /// <summary>
    /// PlanFaena and Pedido are separate ids that travel together on every row.
    /// </summary>
    public int PlanFaena { get; set; }
    public int Pedido { get; set; }
    public short DiaFaena { get; set; }
    public string NombreDiaFaena { get; set; } = string.Empty;
    public DateTime? FechaFaena { get; set; }
    public int MediasEnteras { get; set; }
    public int Cuarteado { get; set; }
    public int Costillar { get; set; }
    public int Pulpas { get; set; }
    public int CareConHueso { get; set; }
    public int CareSinHueso { get; set; }
    public int SubtotalMedias { get; set; }
    public bool EsVirtual { get; set; }
    /// <summary>
    /// Starts empty, so a faena with no delivery options carries an empty list.
    /// </summary>
    public List<MiPedidoDiaPresentacionDTO> DiasEntrega { get; set; } = [];
}

/// <summary>
/// Combinación día de entrega × presentación disponible para una faena.
/// </summary>
public class MiPedidoDiaPresentacionDTO
{
    public short DiaEntrega { get; set; }
    /// <summary>
    /// Has the same meaning as in the consolidated matrix: the day falls in the week after the
    /// planned one.
    /// </summary>
    public bool SemanaSiguiente { get; set; }
    public string Presentacion { get; set; } = string.Empty;
    public string Etiqueta { get; set; } = string.Empty;
}

/// <summary>
/// Un artículo del depósito con la cantidad pedida y su saldo disponible.
/// </summary>
public class MiPedidoStockItemDTO
{
    public int Numero { get; set; }
    public string Articulo { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 1, which Dia labels "Lunes", when the payload leaves it out.
    /// </summary>
    public short DiaEntrega { get; set; } = 1;
    public int Cantidad { get; set; }
    public int SaldoDisponible { get; set; }
}

/// <summary>
/// Resumen del Mi Pedido por día de entrega y familia.
/// </summary>
public class MiPedidoEntregaResumenDTO
{
    public short DiaEntrega { get; set; }
    public bool SemanaSiguiente { get; set; }
    public string Etiqueta { get; set; } = string.Empty;
    public string Familia { get; set; } = string.Empty;
    public int Total { get; set; }
    /// <summary>
    /// Detalle is a list of plain strings with no structure of its own.
    /// </summary>
    public List<string> Detalle { get; set; } = [];
}
