namespace QuataTia.DTOs.Configuration;

/// <summary>
/// Resultado del alta, modificación o baja de una caja: Ok con el número y un aviso, o Falla con el mensaje.
/// </summary>
public class CajaOpResultDTO
{
    public bool Exito { get; set; }
    public short Numero { get; set; }
    public string? Aviso { get; set; }
    public string? Mensaje { get; set; }

    public static CajaOpResultDTO Ok(short numero, string? aviso) => new() { Exito = true, Numero = numero, Aviso = aviso };

    public static CajaOpResultDTO Falla(string mensaje) => new() { Exito = false, Mensaje = mensaje };
}
