/*
 * Describes a saved stock movement as a header with its detail rows. MovStockGrabadoDTO carries
 * success and error fields beside the header data, and its Lineas list holds one
 * MovStockLineaGrabadaDTO per row. Nullable members keep a missing value apart from zero.
 */
namespace QuataTia.DTOs.Stock.MovimientosStock;

/// <summary>
/// Cabecera + detalle de un movimiento ya grabado.
/// </summary>
public class MovStockGrabadoDTO
{
    /// <summary>
    /// Success defaults to false here, unlike MovStockConsultaResponseDTO, so a result counts as
    /// successful only when Success is set to true.
    /// </summary>
    public bool Success { get; set; }
    public string? Error { get; set; }
    public int Nroint { get; set; }
    public string? Nrocom { get; set; }
    public string Compro { get; set; } = string.Empty;
    public DateTime? Fecha { get; set; }
    public short Deposi { get; set; }
    public string? NomDep { get; set; }
    public string? Observ { get; set; }
    public short Respon { get; set; }
    public string? NomRespon { get; set; }
    /// <summary>
    /// Starts as an empty list, so a header read without detail rows still gives a non-null Lineas.
    /// </summary>
    public List<MovStockLineaGrabadaDTO> Lineas { get; set; } = new();
    public string? Hora { get; set; }
    public string? Letra { get; set; }
    public int? Numero { get; set; }
    public string? Compax { get; set; }
    public string? Alfa { get; set; }
    public int Nrodep { get; set; }
    public string? NrodepNombre { get; set; }
    public short Entsal { get; set; }
    public short Empred { get; set; }
    public int Proyec { get; set; }
    public int Localidad { get; set; }
    public int Nrovale { get; set; }
    public short Confirma { get; set; }
    public string? Anulad { get; set; }
    public DateTime? UltModif { get; set; }
    public string? Txtgall { get; set; }
    /// <summary>Configuración del comprobante del movimiento.</summary>
    public QuataTia.DTOs.Configuration.ComprobanteConfigDTO? Config { get; set; }
}

/// <summary>
/// Nullable members such as Stkfis, Costo, Cantidad2, Tranid and Nrodep stay null when unset, while
/// plain int and decimal members such as Cantidad, Ubicar and Deposi read as zero.
/// </summary>
public class MovStockLineaGrabadaDTO
{
    public int Numero { get; set; }
    public string Codart { get; set; } = string.Empty;
    public string? Descri { get; set; }
    public decimal Cantidad { get; set; }
    public decimal? Stkfis { get; set; }
    public int Ubicar { get; set; }
    public string? NomUbi { get; set; }
    public string? Serial { get; set; }
    public int Nroser { get; set; }
    /// <summary>
    /// Line order inside the movement (NNUMLINEA); Numero is then the detail row's own number.
    /// </summary>
    public int Nnumlinea { get; set; }
    /// <summary>Article of the movement header.</summary>
    public string? Articu { get; set; }
    public int Ctrcom { get; set; }
    public int? Tranid { get; set; }
    public int? Nrodep { get; set; }
    public string? DepositoDescrip { get; set; }
    public string? Obser { get; set; }
    public decimal? Costo { get; set; }
    public decimal? Cantidad2 { get; set; }
    public string? Detalle { get; set; }
    public int Deposi { get; set; }
    public string? Hora { get; set; }
    public DateTime? Timestamp_a { get; set; }
    public DateTime? FechaGarantia { get; set; }
}
