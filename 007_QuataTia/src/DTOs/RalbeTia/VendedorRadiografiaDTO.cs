namespace QuataTia.DTOs.RalbeTia;

public class VendedorRadiografiaDTO
{
    public bool Activo { get; set; }
    public string? Mail { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public short NumInt { get; set; }
}
