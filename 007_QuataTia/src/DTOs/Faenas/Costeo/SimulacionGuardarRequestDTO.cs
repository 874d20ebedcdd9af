/*
 * Saves simulation Parametros with a Nombre and a Numero; Parametros is null until assigned.
 */
namespace QuataTia.DTOs.Faenas.Costeo;

public class SimulacionGuardarRequestDTO
{
    public string Nombre { get; set; } = string.Empty;
    public int Numero { get; set; }
    public SimulacionParametrosDTO Parametros { get; set; }
}
