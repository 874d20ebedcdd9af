namespace QuataTia.DTOs.Tesoreria;

/// <summary>Caja y turno sobre los que se cobra, y si el cobro es real o presupuestario.</summary>
public class CajasFiltrosDTO
{
    public int Turno { get; set; }
    public short Caja { get; set; }
    public int Presup { get; set; }
}
