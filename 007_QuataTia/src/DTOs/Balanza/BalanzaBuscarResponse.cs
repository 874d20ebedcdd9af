namespace QuataTia.DTOs.Balanza;

public class BalanzaBuscarResponse
{
    public string Items { get; set; } = string.Empty;
}
