/*
 * Request wrapping one cube configuration to save; Cubo has no initializer and starts null.
 */
namespace QuataTia.DTOs.Cubos;

public class CuboGuardarRequestDTO
{
    public CuboConfigDTO Cubo { get; set; }
}
