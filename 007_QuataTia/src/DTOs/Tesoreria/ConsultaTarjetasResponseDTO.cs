using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tesoreria;

/// <summary>Filtros del grid Consulta de Cupones/Tarjetas.</summary>
public class ConsultaTarjetasFiltrosDTO
{
    /// <summary>
    /// Zero in Estado, Tarjeta, TipoTar, Caja and the other numeric filters reads as no filter, in
    /// line with the other filters here.
    /// </summary>
    public short Estado { get; set; }

    public short Tarjeta { get; set; }

    public short TipoTar { get; set; }

    public short Caja { get; set; }

    /// <summary>Número de turno (solo se usa cuando filtra por caja).</summary>
    public int TurnoCaja { get; set; }

    public int Cuenta { get; set; }

    public int Proveedor { get; set; }

    public short Sucursal { get; set; }

    public string? Titular { get; set; }

    public string? NroTarjeta { get; set; }

    /// <summary>Rango fecha: alterna entre compra y vto al boton Ord/Cpra del WD.</summary>
    public DateTime? FechaDesde { get; set; }

    public DateTime? FechaHasta { get; set; }

    /// <summary>
    /// Paging starts at page 1 with 50 rows by default; TotalCount in the response lets the caller
    /// work out the page count.
    /// </summary>
    public int Pagina { get; set; } = 1;

    public int PageSize { get; set; } = 50;
}

/// <summary>Item del listado de Consulta de Cupones/Tarjetas (READD00/READ000I).</summary>
public class ConsultaTarjetasItemDTO
{
    public int Numint { get; set; }

    public string Compro { get; set; } = string.Empty;

    public short Tarjet { get; set; }

    public string? Descri { get; set; }

    public string? Numtar { get; set; }

    public string? IdWeb { get; set; }

    public string? Autori { get; set; }

    /// <summary>
    /// Nullable, so a coupon without an amount comes back as null instead of zero.
    /// </summary>
    public decimal? Monto { get; set; }

    public string? Tippag { get; set; }

    public string? Titula { get; set; }

    public string? Telefo { get; set; }

    public short? Tiptar { get; set; }

    public int Asient { get; set; }

    public short Reglon { get; set; }

    public short Numest { get; set; }

    public string? Nomest { get; set; }

    public DateTime Fecha { get; set; }

    public string? Nrocom { get; set; }

    public int? Movcaj { get; set; }

    public int Presup { get; set; }

    public int Ctacte { get; set; }

    public short Numsuc { get; set; }

    public string? Nomcaj { get; set; }

    public short Nrocaj { get; set; }
}

/// <summary>Request del popup "Modificar cupón" (READ005). PUT sin actualizar Estado (no entra al pipeline CRUD doble).</summary>
public class CuponModificarRequestDTO
{
    public int Numint { get; set; }

    public short Tarjet { get; set; }

    /// <summary>
    /// Card number is required here, while the other editable fields may be null; Estado is never
    /// changed by this request.
    /// </summary>
    public string Numtar { get; set; } = string.Empty;

    public string? Autori { get; set; }

    public string? Titula { get; set; }

    public string? Telefo { get; set; }
}

public class ConsultaTarjetasResponseDTO : ResponseModelDTO
{
    public int TotalCount { get; set; }

    /// <summary>
    /// TotalCount covers the whole query, while Items holds only the requested page.
    /// </summary>
    public List<ConsultaTarjetasItemDTO> Items { get; set; } = [];
}
