namespace QuataTia.DTOs.RalbeTia;

public class CargaFacturaGrabarRequest
{
    public string AvisosConfirmados { get; set; } = string.Empty;
    public string Clave { get; set; } = string.Empty;
    public IReadOnlyDictionary<string, string> ClavesAutorizacion { get; set; }
}
