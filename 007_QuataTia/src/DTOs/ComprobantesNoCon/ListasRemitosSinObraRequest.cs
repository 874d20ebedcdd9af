/*
 * Carries a list of RenglonesOrigen integers, empty by default.
 */
namespace QuataTia.DTOs.ComprobantesNoCon;

public class ListasRemitosSinObraRequest
{
    public List<int> RenglonesOrigen { get; set; } = new();
}
