/*
 * A retention type as a code and description pair, both empty by default.
 */
namespace QuataTia.DTOs.CobrosPagos;

public class RetencionTipoDTO
{
    public string Codigo { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
}
