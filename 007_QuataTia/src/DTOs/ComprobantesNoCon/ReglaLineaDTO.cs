/*
 * Flat record for one rule line, used by AplicarReglasRequest, LimpiarPendientesReglasRequest and
 * ObtenerReglasResponse. It holds quantities, prices, stock, dates, identifiers and text with no
 * logic. Nullable fields start null and can mean "not set"; non-nullable numbers default to zero
 * and the non-nullable strings (Descen, GrpCompro, GrpNrocom, Nombre, Texto1, Texto2) default to
 * empty.
 */
namespace QuataTia.DTOs.ComprobantesNoCon;

public class ReglaLineaDTO
{
    public decimal Aplica { get; set; }
    public int Asient { get; set; }
    /// <summary>
    /// Canti1 and Canti2 are nullable while Cantid is not, so an unset Cantid reads as zero but an
    /// unset Canti1 or Canti2 reads as null.
    /// </summary>
    public decimal? Canti1 { get; set; }
    public decimal? Canti2 { get; set; }
    public decimal Cantid { get; set; }
    public short Cencos { get; set; }
    public string? Codart { get; set; }
    public decimal Comisi { get; set; }
    public string? Compro { get; set; }
    /// <summary>
    /// Conlote, Conser and Eshijo are bool?, so each has three states: true, false and null.
    /// Consumers have to decide how null is treated.
    /// </summary>
    public bool? Conlote { get; set; }
    public bool? Conser { get; set; }
    public decimal Cosrep { get; set; }
    public int Ctacte { get; set; }
    /// <summary>
    /// Deposi is a short here but a string in GrabarVenComLineaDTO, so moving a value between the
    /// two needs a conversion.
    /// </summary>
    public short Deposi { get; set; }
    public string Descen { get; set; } = string.Empty;
    public string? Descri { get; set; }
    public decimal Descue { get; set; }
    public bool? Eshijo { get; set; }
    /// <summary>
    /// Fecent, Fecha and Fecven are nullable, so a missing date is null here, whereas
    /// GrabarVenComLineaDTO.Fecha falls back to DateTime.MinValue.
    /// </summary>
    public DateTime? Fecent { get; set; }
    public DateTime? Fecha { get; set; }
    public DateTime? Fecven { get; set; }
    public string GrpCompro { get; set; } = string.Empty;
    public string GrpNrocom { get; set; } = string.Empty;
    public short? Gtacom { get; set; }
    public short? Gtavta { get; set; }
    public decimal Impint { get; set; }
    public decimal Iva { get; set; }
    public short Lispre { get; set; }
    public short Moneda { get; set; }
    public int? Negoci { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string? Nrocom { get; set; }
    public string? Nrodes { get; set; }
    public int Numero { get; set; }
    public int Numint { get; set; }
    public short? Numrub { get; set; }
    public string? Observ { get; set; }
    /// <summary>
    /// Orden is int? here, while GrabarVenComLineaDTO.Orden is a non-nullable short.
    /// </summary>
    public int? Orden { get; set; }
    public decimal? Orican { get; set; }
    /// <summary>
    /// OrigenMarcado is a plain bool, so it is false on every new line until set.
    /// </summary>
    public bool OrigenMarcado { get; set; }
    public decimal PordesCab { get; set; }
    public decimal Presen { get; set; }
    public decimal Preuni { get; set; }
    public short Reglon { get; set; }
    public decimal Saldo { get; set; }
    public decimal Stkdis { get; set; }
    public decimal Stkfis { get; set; }
    public string? Strdes { get; set; }
    public string? StrdesCab { get; set; }
    /// <summary>
    /// Tara, like Orican and Unipre, is a nullable decimal that stays null unless assigned.
    /// </summary>
    public decimal? Tara { get; set; }
    public string Texto1 { get; set; } = string.Empty;
    public string Texto2 { get; set; } = string.Empty;
    public int Ubicar { get; set; }
    public short? Unidad { get; set; }
    public decimal? Unipre { get; set; }
    public short Vended { get; set; }
}
