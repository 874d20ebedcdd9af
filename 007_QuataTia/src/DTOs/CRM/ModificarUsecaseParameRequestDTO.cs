/*
 * Pairs a Codigo with a Parame string; both default to empty.
 */
namespace QuataTia.DTOs.CRM;

public class ModificarUsecaseParameRequestDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string Parame { get; set; } = string.Empty;
}
