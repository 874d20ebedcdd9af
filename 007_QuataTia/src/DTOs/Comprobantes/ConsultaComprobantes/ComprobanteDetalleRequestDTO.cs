/*
 * Parameters for requesting a comprobante's detail: Tabla and Asient identify it, together with
 * Aplica, Ctacte, EjercicioId, a registration cut-off date and an optional Tipcom.
 */
namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ComprobanteDetalleRequestDTO
{
    public int Aplica { get; set; }
    public int Asient { get; set; }
    public int Ctacte { get; set; }
    public int EjercicioId { get; set; }
    public DateTime FecharegistracionHastaEti { get; set; }
    public string Tabla { get; set; } = string.Empty;
    public short? Tipcom { get; set; }
}
