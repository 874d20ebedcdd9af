/*
 * Save request given by Clave. ClavesAutorizacion has no initializer and starts null, and
 * AvisosConfirmados is nullable.
 */
namespace QuataTia.DTOs.RalbeTia;

public class CargaFacturaGrabarRequest
{
    public List<string>? AvisosConfirmados { get; set; }
    public string Clave { get; set; } = string.Empty;
    public IReadOnlyDictionary<string, string> ClavesAutorizacion { get; set; }
}
