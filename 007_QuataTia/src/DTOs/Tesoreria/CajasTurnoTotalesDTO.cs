namespace QuataTia.DTOs.Tesoreria;

public class CajasTurnoTotalesDTO
{
    public int ChePro { get; set; }
    public decimal Cheque { get; set; }
    public int CtaCte { get; set; }
    public decimal Mone1 { get; set; }
    public int Mone2 { get; set; }
    public int Otras { get; set; }
    public decimal TarCre { get; set; }
    public decimal Tranfe { get; set; }
}
