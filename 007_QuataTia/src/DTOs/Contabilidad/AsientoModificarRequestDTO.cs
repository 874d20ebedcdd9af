namespace QuataTia.DTOs.Contabilidad;

public class AsientoModificarRequestDTO
{
    public string Concepto { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public int Numero { get; set; }
    public string Oculta { get; set; } = string.Empty;
    public string Presupuesto { get; set; } = string.Empty;
    public int Tipo { get; set; }
    public short UniNeg { get; set; }
}
