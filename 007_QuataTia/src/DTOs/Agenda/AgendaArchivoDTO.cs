/*
 * Describes a file by name and size. Bytes is a long, so it holds sizes past int's 2,147,483,647.
 */
namespace QuataTia.DTOs.Agenda;

public class AgendaArchivoDTO
{
    public long Bytes { get; set; }
    public string Nombre { get; set; } = string.Empty;
}
