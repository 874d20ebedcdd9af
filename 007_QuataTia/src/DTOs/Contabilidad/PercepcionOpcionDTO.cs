namespace QuataTia.DTOs.Contabilidad;

/// <summary>Una opción de combo de las consultas de percepciones y retenciones: valor y texto a mostrar.</summary>
public class PercepcionOpcionDTO
{
    public string Valor { get; set; } = string.Empty;
    public string Texto { get; set; } = string.Empty;
}
