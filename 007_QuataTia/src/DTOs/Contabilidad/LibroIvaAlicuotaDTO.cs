namespace QuataTia.DTOs.Contabilidad;

public class LibroIvaAlicuotaDTO
{
    public decimal Alicuota { get; set; }
}
