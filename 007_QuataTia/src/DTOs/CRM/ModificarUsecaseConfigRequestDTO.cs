/*
 * Pairs a Codigo with a Config string; both default to empty.
 */
namespace QuataTia.DTOs.CRM;

public class ModificarUsecaseConfigRequestDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string Config { get; set; } = string.Empty;
}
