using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Importaciones;

public class ImportacionColumnasArchivoDTO : ResponseModelDTO
{
    public List<string> Columnas { get; set; } = new();
}
