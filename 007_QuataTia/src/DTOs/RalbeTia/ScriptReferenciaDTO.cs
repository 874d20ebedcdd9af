/*
 * One reference with its Texto, a Detalle, and an Existe flag that defaults to false.
 */
namespace QuataTia.DTOs.RalbeTia;

public class ScriptReferenciaDTO
{
    public string Detalle { get; set; } = string.Empty;
    public bool Existe { get; set; }
    public string Texto { get; set; } = string.Empty;
}
