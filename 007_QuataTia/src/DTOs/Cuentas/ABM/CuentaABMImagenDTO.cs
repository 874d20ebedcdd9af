/*
 * Carries an account image as Base64 text with its file name and the account NumInt.
 */
namespace QuataTia.DTOs.Cuentas.ABM;

public class CuentaABMImagenDTO
{
    public string ImagenBase64 { get; set; } = string.Empty;
    public string NombreArchivo { get; set; } = string.Empty;
    public int NumInt { get; set; }
}
