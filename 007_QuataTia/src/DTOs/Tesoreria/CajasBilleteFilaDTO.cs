namespace QuataTia.DTOs.Tesoreria;

/// <summary>
/// Una fila de la conciliación de billetes: tipo (TIPO de BILLETES), su nombre y valor, y la cantidad contada.
/// </summary>
public class CajasBilleteFilaDTO
{
    public short Numero { get; set; }
    public string NomTip { get; set; } = string.Empty;
    public decimal Valor { get; set; }
    public short Cantid { get; set; }
}
