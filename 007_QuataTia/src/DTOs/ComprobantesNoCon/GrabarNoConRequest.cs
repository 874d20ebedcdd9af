/*
 * Carries a request to save a non-accounting voucher: the voucher code, a required header, the
 * lines to write and optional images. It can also carry an optional IdempotencyKey, a
 * string-to-string map of authorization keys and a list of confirmed notices. The header and line
 * types mirror the fields of CabeceraComprobanteNoContableDTO, and each line can carry composition
 * children and serials.
 */
using QuataTia.DTOs.CobrosPagos;
using QuataTia.DTOs.Comprobantes;

namespace QuataTia.DTOs.ComprobantesNoCon;



public class GrabarNoConRequest

{

    public required string CodigoComprobante { get; set; }
    public string? IdempotencyKey { get; set; }

    public Dictionary<string, string>? ClavesAutorizacion { get; set; }

    public List<string>? AvisosConfirmados { get; set; }

    /// <summary>
    /// Required, so an object initializer cannot omit the header. Lineas, by contrast, simply
    /// starts as an empty list.
    /// </summary>
    public required GrabarNoConCabeceraDTO Cabecera { get; set; }

    public List<GrabarNoConLineaDTO> Lineas { get; set; } = new List<GrabarNoConLineaDTO>();
    public List<ImagenAdjuntaDTO>? Imagenes { get; set; }
}



public class GrabarNoConCabeceraDTO

{

    public int Numint { get; set; }

    public int Ctacte { get; set; }

    public DateTime Fecha { get; set; }

    public DateTime? Fecven { get; set; }

    /// <summary>
    /// Moneda, Tasa, Lispre and Cencos default to 1 when the client omits them. Deposi has no such
    /// default and stays 0.
    /// </summary>
    public short Moneda { get; set; } = 1;

    public decimal Tasa { get; set; } = decimal.One;

    public short Lispre { get; set; } = 1;

    /// <summary>
    /// Nullable, so an absent factor stays null rather than becoming 0.
    /// </summary>
    public decimal? Factor { get; set; }

    public short Vended { get; set; }

    public short Estado { get; set; }

    public short Deposi { get; set; }

    public short Forpag { get; set; }

    public string? Observ { get; set; }

    public string? Titula { get; set; }

    public string? Atenci { get; set; }

    public decimal Neto1 { get; set; }

    public decimal Neto2 { get; set; }

    public decimal Nograb { get; set; }

    public decimal Iva1 { get; set; }

    public decimal Iva2 { get; set; }

    public decimal Alicu1 { get; set; }

    public decimal Alicu2 { get; set; }

    public decimal Descue { get; set; }

    public decimal Impint { get; set; }

    public decimal Pordes { get; set; }

    public string? Strdes { get; set; }

    public string? Texto1 { get; set; }

    public string? Texto2 { get; set; }

    public decimal Canti1 { get; set; }

    public decimal Canti2 { get; set; }

    public int? DomicilioCuenta { get; set; }

    public short Cencos { get; set; } = 1;

    public decimal Total { get; set; }

    public int? Transporte { get; set; }

    public short? Chofer { get; set; }

    public short? Vehiculo { get; set; }

    public string? NroDespacho { get; set; }

    /// <summary>
    /// Talonario is a plain short and defaults to 0. NrocomManual stays null unless sent.
    /// </summary>
    public short Talonario { get; set; }

    public string? NrocomManual { get; set; }

    public int? Obra { get; set; }

}



/// <summary>
/// One line to save. Codart is required, and Lispre, Cencos, Ubicar and Presen default to 1.
/// Quantity, price, tax and cost start at 0.
/// </summary>
public class GrabarNoConLineaDTO

{

    public int Numint { get; set; }

    public short Orden { get; set; }

    public required string Codart { get; set; }

    public string? Descri { get; set; }

    public decimal Cantid { get; set; }

    public decimal Preuni { get; set; }

    public decimal Iva { get; set; }

    public decimal Descue { get; set; }

    public string? Strdes { get; set; }

    public decimal Cosrep { get; set; }

    public decimal Impint { get; set; }

    public string? Nrodes { get; set; }

    public DateTime? Fecent { get; set; }

    public short Lispre { get; set; } = 1;

    public short Cencos { get; set; } = 1;

    public int Ubicar { get; set; } = 1;

    public decimal Presen { get; set; } = decimal.One;

    public decimal Unipre { get; set; }

    public bool NoImprime { get; set; }

    public decimal Peso { get; set; }

    public decimal Tara { get; set; }

    /// <summary>
    /// Hijos and Seriales start null rather than as empty lists, so code that reads them must
    /// handle null.
    /// </summary>
    public List<GrabarHijoComposicionDTO>? Hijos { get; set; }

    public decimal BonificacionMaxima { get; set; }

    public int Ctrcom { get; set; }

    public int OrigenAsient { get; set; }

    public short OrigenReglon { get; set; }
    public List<SerialLineaDTO>? Seriales { get; set; }
}
