/*
 * Describes a table by its name, an Existe flag and the string lists Clave, Columnas and
 * Requeridas.
 */
namespace QuataTia.DTOs.Exportaciones;

public class TablaCrudDTO
{
    public List<string> Clave { get; set; } = new();
    public List<string> Columnas { get; set; } = new();
    public bool Existe { get; set; }
    public List<string> Requeridas { get; set; } = new();
    public string Tabla { get; set; } = string.Empty;
}
