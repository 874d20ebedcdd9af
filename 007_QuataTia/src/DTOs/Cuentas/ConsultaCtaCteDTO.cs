namespace QuataTia.DTOs.Cuentas;

public class ConsultaCtaCteDTO
{
    public bool EnMonedaOpcional { get; set; }
    public bool SoloSaldo { get; set; }
}
