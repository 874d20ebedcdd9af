/*
 * Describes one perceptions report row. It has the Asiento, comprobante type and number, and
 * Fecha, plus the counterparty's Titular, Domicilio, CodigoPostal, Cuit and IngresosBrutos, most
 * of them nullable. It also carries the Neto, Iva and Total, separate Iva, Iibb and Ganancias
 * perception amounts, and Dedali, Dednet, Signo, CtaCte and EsLibroBanco.
 */
namespace QuataTia.DTOs.Contabilidad;

public class PercepcionFilaDTO
{
    public int Asiento { get; set; }
    public string? ClienteProveedor { get; set; }
    public string? CodigoPostal { get; set; }
    public string? Compro { get; set; }
    public string CtaCte { get; set; } = string.Empty;
    public string? Cuit { get; set; }
    public decimal Dedali { get; set; }
    public decimal Dednet { get; set; }
    public string? Domicilio { get; set; }
    public bool EsLibroBanco { get; set; }
    public DateTime Fecha { get; set; }
    public short Identificacion { get; set; }
    public string? IngresosBrutos { get; set; }
    public decimal Iva { get; set; }
    public decimal Neto { get; set; }
    public string? Nrocom { get; set; }
    public decimal PercepcionGanancias { get; set; }
    public decimal PercepcionIibb { get; set; }
    public decimal PercepcionIva { get; set; }
    public string? Signo { get; set; }
    public int TipoComprobante { get; set; }
    public string? Titular { get; set; }
    public decimal Total { get; set; }
}
