using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tesoreria;

public class CajasCobrarMasivoResponseDTO : ResponseModelDTO
{
    public string Cajas { get; set; } = string.Empty;
    public int Mal { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public int Ok { get; set; }
    public string Renglones { get; set; } = string.Empty;
}
