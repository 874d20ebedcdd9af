/*
 * One imputed line with Codart, Descripcion, Cantidad, a Neto at an Alicuota, a MueveStock flag,
 * and its Estado and Motivo.
 */
namespace QuataTia.DTOs.RalbeTia;

public class CargaFacturaImputacionDTO
{
    public decimal Alicuota { get; set; }
    public decimal Cantidad { get; set; }
    public string Codart { get; set; } = string.Empty;
    /// <summary>
    /// ComproOrigen, NrocomOrigen, NumintOrigen and Origen are stored as given; nothing here checks
    /// them against each other.
    /// </summary>
    public string ComproOrigen { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public string Motivo { get; set; } = string.Empty;
    public bool MueveStock { get; set; }
    public decimal Neto { get; set; }
    public string NrocomOrigen { get; set; } = string.Empty;
    public int NumintOrigen { get; set; }
    public string Origen { get; set; } = string.Empty;
}
