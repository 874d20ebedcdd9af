/*
 * Declares web catalog operations: list, upload, edit and delete catalog files, and per-alias
 * cover lookup and public PDF path.
 */
using QuataTia.DTOs.CatalogosWeb;

namespace SabioAPI.Interfaces
{
    public interface ICatalogosWebService
    {
        Task<CatalogosWebListadoResponseDTO> ListarAsync();
        /// <summary>
        /// The brand number is nullable, so an upload need not name a brand.
        /// </summary>
        Task<CatalogoWebResponseDTO> SubirAsync(Microsoft.AspNetCore.Http.IFormFile archivo, int? numeroMarca);
        /// <summary>
        /// The replacement file is nullable, so an edit may leave the stored file in place.
        /// </summary>
        Task<CatalogoWebResponseDTO> EditarAsync(EditarCatalogoWebRequestDTO request, Microsoft.AspNetCore.Http.IFormFile? nuevoArchivo);
        Task<CatalogoWebResponseDTO> EliminarAsync(string archivo);
        Task<string> ObtenerPortadaAsync(string alias, string archivo);
        string ObtenerRutaPdfPublico(string alias, string archivo);
    }
}
