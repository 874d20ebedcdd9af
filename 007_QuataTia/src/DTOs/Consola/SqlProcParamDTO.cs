/*
 * One procedure parameter, with its Position as a short and an Output flag.
 */
namespace QuataTia.DTOs.Consola;

public class SqlProcParamDTO
{
    public string Name { get; set; } = string.Empty;
    public bool Output { get; set; }
    public short Position { get; set; }
    public string Type { get; set; } = string.Empty;
}
