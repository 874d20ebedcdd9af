namespace QuataTia.DTOs.Tesoreria;

public class ModificarChequeRequestDTO
{
    public string Banco { get; set; } = string.Empty;
    public string Docume { get; set; } = string.Empty;
    public string E_Cheq { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public DateTime Fecven { get; set; }
    public string Noalao { get; set; } = string.Empty;
    public int Numero { get; set; }
    public string Numint { get; set; } = string.Empty;
    public string Tercer { get; set; } = string.Empty;
    public string Titula { get; set; } = string.Empty;
}
