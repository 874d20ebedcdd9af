/*
 * One sheet field with Clave, Rotulo, Tipo and Valor, a display Texto, the Editable and
 * Obligatorio flags, a Buscar string and its Opciones.
 */
namespace QuataTia.DTOs.RalbeTia;

public class CargaFacturaHojaCampoDTO
{
    public string Buscar { get; set; } = string.Empty;
    public string Clave { get; set; } = string.Empty;
    public bool Editable { get; set; }
    public bool Obligatorio { get; set; }
    public List<CargaFacturaHojaOpcionDTO> Opciones { get; set; } = new();
    /// <summary>
    /// PorQueNo is text that defaults to empty; it is held apart from the Editable flag and not
    /// derived from it.
    /// </summary>
    public string PorQueNo { get; set; } = string.Empty;
    public string Rotulo { get; set; } = string.Empty;
    public string Texto { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string Valor { get; set; } = string.Empty;
}
