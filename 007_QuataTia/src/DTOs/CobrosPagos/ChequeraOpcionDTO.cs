/*
 * Chequera option with the Desde and Hasta bounds, a ProximoNumero and a Rango text; Rango is
 * stored separately, so nothing here keeps it in step with Desde and Hasta.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class ChequeraOpcionDTO
{
    public string Banco { get; set; } = string.Empty;
    public string CuentaBancaria { get; set; } = string.Empty;
    public short CuentaBanco { get; set; }
    public int Desde { get; set; }
    public int Hasta { get; set; }
    public int Numero { get; set; }
    public int ProximoNumero { get; set; }
    public string Rango { get; set; } = string.Empty;
}
