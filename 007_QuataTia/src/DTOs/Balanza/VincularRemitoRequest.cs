/*
 * Request carrying the Numrem delivery note number to link.
 */
namespace QuataTia.DTOs.Balanza;

public class VincularRemitoRequest
{
    public int Numrem { get; set; }
}
