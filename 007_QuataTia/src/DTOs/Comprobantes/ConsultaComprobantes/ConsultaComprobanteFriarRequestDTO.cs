namespace QuataTia.DTOs.Comprobantes.ConsultaComprobantes;

public class ConsultaComprobanteFriarRequestDTO
{
    public string Asient { get; set; } = string.Empty;
    public long NroSucursal { get; set; }
    public string Tabla { get; set; } = string.Empty;
}
