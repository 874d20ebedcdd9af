/*
 * Request pairing a pivot query with Fila and Columna string lists, both starting empty; Consulta
 * starts null.
 */
namespace QuataTia.DTOs.Cubos;

public class CuboDetalleRequestDTO
{
    public List<string> Columna { get; set; } = new();
    public PivotConsultaRequestDTO Consulta { get; set; }
    public List<string> Fila { get; set; } = new();
}
