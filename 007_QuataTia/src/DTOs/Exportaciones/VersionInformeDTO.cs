/*
 * Describes one stored report version with its Numero, Titulo, Origen, Usuario number and name, a
 * TieneFoto flag and ModeloJson held as a string.
 */
namespace QuataTia.DTOs.Exportaciones;

public class VersionInformeDTO
{
    /// <summary>
    /// Fecha and Hora are plain strings, so the type enforces no date or time format.
    /// </summary>
    public string Fecha { get; set; } = string.Empty;
    public string Hora { get; set; } = string.Empty;
    public string ModeloJson { get; set; } = string.Empty;
    public int Numero { get; set; }
    public string Origen { get; set; } = string.Empty;
    public bool TieneFoto { get; set; }
    public string Titulo { get; set; } = string.Empty;
    public int Usuario { get; set; }
    public string UsuarioNombre { get; set; } = string.Empty;
}
