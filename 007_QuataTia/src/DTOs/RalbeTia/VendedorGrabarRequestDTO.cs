/*
 * Fields sent to save a salesperson record: number, name, mail, zone, category, products, task,
 * internal user, start date and test flag.
 */
namespace QuataTia.DTOs.RalbeTia;

public class VendedorGrabarRequestDTO
{
    public string Categoria { get; set; } = string.Empty;
    /// <summary>
    /// This is nullable, so leaving it out can be told apart from an explicit false.
    /// </summary>
    public bool? Deshabilitar { get; set; }
    public bool EsDePrueba { get; set; }
    /// <summary>
    /// This stays null when no start date is given.
    /// </summary>
    public DateTime? Ingreso { get; set; }
    public string Mail { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public short Numero { get; set; }
    public string Productos { get; set; } = string.Empty;
    public string Tarea { get; set; } = string.Empty;
    public string UsuarioInterno { get; set; } = string.Empty;
    public string Zona { get; set; } = string.Empty;
}
