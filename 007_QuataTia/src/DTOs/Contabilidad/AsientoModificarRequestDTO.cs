namespace QuataTia.DTOs.Contabilidad;

/// <summary>El asiento a modificar: los mismos datos del alta, con su número.</summary>
public class AsientoModificarRequestDTO : AsientoGrabarRequestDTO
{
    public int Numero { get; set; }
}
