namespace QuataTia.DTOs.Tesoreria;

/// <summary>
/// Resultado de grabar el movimiento de caja de un cobro: Caj00 en -1 indica error (mensaje en
/// Dat00); Nro_aco es el asiento grabado.
/// </summary>
public class CajasInicialDTO
{
    public int Caj00 { get; set; }
    public string? Dat00 { get; set; }
    public int Nro_aco { get; set; }
}
