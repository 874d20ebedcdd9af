namespace QuataTia.DTOs.RalbeTia;

public class CargaFacturaOmitidaDTO
{
    public bool Etiqueta { get; set; }
    public bool Motivo { get; set; }
}
