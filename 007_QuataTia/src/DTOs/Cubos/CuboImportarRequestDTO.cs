/*
 * Request carrying an import file as Base64 text, an empty string by default.
 */
namespace QuataTia.DTOs.Cubos;

public class CuboImportarRequestDTO
{
    public string ContenidoBase64 { get; set; } = string.Empty;
}
