using System.Text.Json.Serialization;

namespace QuataTia.DTOs.ComprobantesNoCon;



/// <summary>
/// A cart line: the priced article together with the quantity and origin data chosen for this
/// document.
/// </summary>
public class LineaCarritoConArticuloDTO

{

    public required LineaArticuloDTO Articulo { get; set; }

    public decimal Cantidad { get; set; }

    /// <summary>
    /// Not serialized, so it only lives in memory and a JSON round trip drops it.
    /// </summary>
    [JsonIgnore]

    public decimal? CantidadMovStock { get; set; }

    public decimal Presen { get; set; }

    public bool NoImprime { get; set; }

    public decimal UnidadesPorBulto { get; set; }

    public decimal Subtotal { get; set; }

    public DateTime Fecha { get; set; }

    public int NumintOrigen { get; set; }

    public int NumintRenglon { get; set; }

    public bool FijaDescuento { get; set; }

    public int CtrAsiOrigen { get; set; }

    public short CtrRegOrigen { get; set; }

    /// <summary>Cuenta contable del renglón al importar un origen contable.</summary>
    public int Cuenta { get; set; }

    /// <summary>Centro de costo del renglón.</summary>
    public short Cencos { get; set; }

    /// <summary>
    /// Código de la alícuota de IVA elegida en el combo de la línea (AlicuotaIvaDTO.Codigo).
    /// </summary>
    public string? AlicuotaIvaCodigo { get; set; }

    /// <summary>
    /// Presentación del artículo para mostrar: "CAJA X 12" o la unidad.
    /// </summary>
    public string? PresentacionArticulo { get; set; }



    /// <summary>
    /// Empty rather than null if Articulo is missing, so callers need no null check.
    /// </summary>
    public string CodArt => Articulo?.CodigoArticulo ?? string.Empty;

    public string Descripcion => Articulo?.Descripcion ?? string.Empty;

    /// <summary>
    /// Unit cost from the line subtotal, e.g. 150 over 3 units gives 50; with zero quantity it uses
    /// the article's final price so nothing is divided by zero.
    /// </summary>
    public decimal Costo => Cantidad == 0 ? Articulo?.PrecioFinal ?? 0 : Subtotal / Cantidad;

}
