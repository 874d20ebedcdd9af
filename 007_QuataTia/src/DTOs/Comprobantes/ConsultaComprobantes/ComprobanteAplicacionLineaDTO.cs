/*
 * One row of a comprobante's application history, as listed in ComprobanteHistorialDTO.Pasos. It
 * carries identity fields (Tabla, Asient, Compro, Nrocom), amounts, state flags and link-type
 * strings. Strings default to empty, and Fecha, Saldo, Total and EsParcial are nullable, so a row
 * may lack any of them.
 */
namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ComprobanteAplicacionLineaDTO
{
    public bool Anulado { get; set; }
    public string Articulo { get; set; } = string.Empty;
    public int Asient { get; set; }
    /// <summary>
    /// Asient and Asiento are separate integers; a mapping must fill each on its own.
    /// </summary>
    public int Asiento { get; set; }
    public string Cancelatorio { get; set; } = string.Empty;
    public string ClaseInterna { get; set; } = string.Empty;
    public string Compro { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public string Destino { get; set; } = string.Empty;
    public bool EsAnterior { get; set; }
    public bool EsConsultado { get; set; }
    /// <summary>
    /// Nullable, so it has three states: true, false, or unset.
    /// </summary>
    public bool? EsParcial { get; set; }
    public string Estado { get; set; } = string.Empty;
    public DateTime? Fecha { get; set; }
    public decimal Importe { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Nro { get; set; } = string.Empty;
    public string Nrocom { get; set; } = string.Empty;
    public string Observ { get; set; } = string.Empty;
    public string Origen { get; set; } = string.Empty;
    public string Paso { get; set; } = string.Empty;
    public bool PermiteExpandir { get; set; }
    public decimal? Saldo { get; set; }
    /// <summary>
    /// Salto is an integer kept on each row, as it is on TrazaNodoDTO.
    /// </summary>
    public int Salto { get; set; }
    public string Tabla { get; set; } = string.Empty;
    public short Tipcom { get; set; }
    public string TipoTransac { get; set; } = string.Empty;
    public string TipoVinculo { get; set; } = string.Empty;
    public string Tipoapl { get; set; } = string.Empty;
    public string Tipodet { get; set; } = string.Empty;
    public string Tipoimp { get; set; } = string.Empty;
    public decimal? Total { get; set; }
}
