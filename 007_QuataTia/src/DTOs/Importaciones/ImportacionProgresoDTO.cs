/*
 * Holds a Fase, the Filas and FilasConError counters, a Mensaje and a nullable Resultado that
 * stays null until set.
 */
namespace QuataTia.DTOs.Importaciones;

public class ImportacionProgresoDTO
{
    public string Fase { get; set; } = string.Empty;
    public int Filas { get; set; }
    public int FilasConError { get; set; }
    public string Mensaje { get; set; } = string.Empty;
    public ImportacionEjecutarResponseDTO? Resultado { get; set; }
}
