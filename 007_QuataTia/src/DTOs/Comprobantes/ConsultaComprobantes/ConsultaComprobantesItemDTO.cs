/*
 * One comprobante row of the query listing, also used as the Cabecera of ComprobanteDetalleDTO. It
 * holds identity (Tabla, Asient, Compro, Nrocom, Numero), party and account text, dates, CAE data
 * and amounts, with optional Chofer, Vehicu, Transp and Vended ids.
 */
namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobantesItemDTO
{
    public bool Anulado { get; set; }
    public int? Aplica { get; set; }
    public int Asient { get; set; }
    public decimal BaseDto { get; set; }
    public string CentroCosto { get; set; } = string.Empty;
    public short? Chofer { get; set; }
    public string CodigoTercero { get; set; } = string.Empty;
    public string Compro { get; set; } = string.Empty;
    public int? Contra { get; set; }
    public int Ctacte { get; set; }
    public string Cuenta { get; set; } = string.Empty;
    public string Deposi { get; set; } = string.Empty;
    public int? DepositoNum { get; set; }
    public decimal Descues { get; set; }
    public string Detalle { get; set; } = string.Empty;
    public string DetalleCliente { get; set; } = string.Empty;
    public string DetalleProveedor { get; set; } = string.Empty;
    public string DetalleVendedor { get; set; } = string.Empty;
    /// <summary>
    /// EsContable and EsLiquidacion are independent flags.
    /// </summary>
    public bool EsContable { get; set; }
    public bool EsLiquidacion { get; set; }
    /// <summary>
    /// Estado is a string here, while ConsultaComprobanteModificarRequestDTO carries Estado as a
    /// short.
    /// </summary>
    public string Estado { get; set; } = string.Empty;
    public DateTime? Feccae { get; set; }
    public DateTime Fecha { get; set; }
    public DateTime? Fecven { get; set; }
    public int IdImpresion { get; set; }
    public string ImpuestosInternos { get; set; } = string.Empty;
    public decimal Monto { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Nrocae { get; set; } = string.Empty;
    public string Nrocom { get; set; } = string.Empty;
    public string Nrodes { get; set; } = string.Empty;
    public int Numero { get; set; }
    public short? Numest { get; set; }
    public string Observ { get; set; } = string.Empty;
    public decimal PorDesc { get; set; }
    /// <summary>
    /// Renglones is a string here, not a list of lines.
    /// </summary>
    public string Renglones { get; set; } = string.Empty;
    public decimal? Rentab { get; set; }
    public string Respon { get; set; } = string.Empty;
    public decimal Result { get; set; }
    /// <summary>
    /// Saldo and Total sit beside SaldoConSigno, TotalConSigno and a Signo string, so the unsigned
    /// and signed forms are stored separately.
    /// </summary>
    public decimal Saldo { get; set; }
    public decimal SaldoConSigno { get; set; }
    public string Signo { get; set; } = string.Empty;
    public decimal SubTotalGravado { get; set; }
    public decimal? SubTotalIva { get; set; }
    public string Tabla { get; set; } = string.Empty;
    public decimal? Tasa { get; set; }
    public string Texto1 { get; set; } = string.Empty;
    public short Tipcom { get; set; }
    public decimal Total { get; set; }
    public decimal TotalConSigno { get; set; }
    public decimal? Totcos { get; set; }
    public decimal? Totvta { get; set; }
    public int? Transp { get; set; }
    public short? Vehicu { get; set; }
    public short? Vended { get; set; }
}
