namespace QuataTia.DTOs.Tesoreria;

/// <summary>
/// Un turno a marcar (o desmarcar) como arqueado.
/// </summary>
public class CajasArqueoItemDTO
{
    public int NroTurno { get; set; }
    public bool Arqueo { get; set; }
}
