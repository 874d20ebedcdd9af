namespace QuataTia.DTOs.Balanza;

public class BalanzaObrasResponse
{
    public bool TieneObras { get; set; }
    public string Vigentes { get; set; } = string.Empty;
}
