namespace QuataTia.DTOs.Cubos;

// Corregir un aviso corregible del SQL de un cubo: el SQL y el código del aviso (CuboRevisionDTO.Codigo).
public class CuboCorregirRequestDTO
{
    public string Sql { get; set; } = string.Empty;
    public string Codigo { get; set; } = string.Empty;
}
