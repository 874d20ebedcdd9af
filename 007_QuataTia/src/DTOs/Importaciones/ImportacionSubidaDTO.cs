/*
 * Describes an upload by its Id, its Partes count and its TamanoParte size.
 */
namespace QuataTia.DTOs.Importaciones;

public class ImportacionSubidaDTO
{
    public string Id { get; set; } = string.Empty;
    public int Partes { get; set; }
    public int TamanoParte { get; set; }
}
