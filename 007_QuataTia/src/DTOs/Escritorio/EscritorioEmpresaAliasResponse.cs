/*
 * Returns a company's alias, name and API version text alongside the shared success and error
 * fields.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Escritorio
{
    public class EscritorioEmpresaAliasResponse : ResponseModelDTO
    {
        public string Alias { get; set; } = "";
        public string Nombre { get; set; } = "";
        public string ApiVersion { get; set; } = "";
    }
}
