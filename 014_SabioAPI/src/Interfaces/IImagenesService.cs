using Microsoft.AspNetCore.Http;
using QuataTia.DTOs.Articulos;

namespace SabioAPI.Interfaces;

/// <summary>
/// Article image handling. Images are addressed by article code plus image number, which may change
/// after ReducirImagenesArticuloAsync renumbers them.
/// </summary>
public interface IImagenesService
{
    /// <summary>
    /// Sube una o más imágenes para un artículo.
    /// </summary>
    /// <returns>Número de imágenes subidas</returns>
    Task<int> SubirImagenesArticuloAsync(string codart, short tipo, List<IFormFile> archivos);

    /// <summary>
    /// Sube una o más imágenes desde bytes ya procesados, a un alias explícito.
    /// Variante de <see cref="SubirImagenesArticuloAsync(string, short, List{IFormFile})"/>
    /// para callers que no tienen <c>IFormFile</c>.
    /// </summary>
    /// <returns>Número de imágenes subidas</returns>
    Task<int> SubirImagenesArticuloDesdeBytesAsync(
        string alias,
        string codart,
        short tipo,
        IReadOnlyList<(byte[] Bytes, string Nombre)> archivos);

    /// <summary>
    /// Elimina una imagen de un artículo.
    /// </summary>
    Task EliminarImagenArticuloAsync(string codart, int nroImagen);

    /// <summary>
    /// Lista las imágenes de un artículo.
    /// </summary>
    Task<ImagenesArticuloAbmDTO> ListarImagenesArticuloAsync(string codart);

    /// <summary>
    /// Modifica el nombre y/o tipo de una imagen.
    /// </summary>
    Task ModificarImagenArticuloAsync(string codart, int nroImagen, string nombre, short tipo);

    /// <summary>
    /// Reduce la numeración de las imágenes del artículo.
    /// </summary>
    Task<ImagenesReducirDTO> ReducirImagenesArticuloAsync(string codart);

    /// <summary>
    /// Previsualiza o aplica la optimización de una imagen.
    /// Si <paramref name="aplicar"/> = false devuelve solo la previsualización;
    /// si es true la optimización se aplica.
    /// </summary>
    Task<ImagenMejoraDTO> MejorarImagenArticuloAsync(string codart, int nroImagen, bool aplicar);

    /// <summary>
    /// Alta masiva de imágenes desde archivos subidos.
    /// </summary>
    Task<ImagenesImportacionDTO> ImportarImagenesMasivoAsync(List<IFormFile> archivos);
}
