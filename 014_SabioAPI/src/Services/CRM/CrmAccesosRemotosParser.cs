using System.Text.Json;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM
{
    /// <summary>
    /// Lee el documento "Accesos remotos.json" de una cuenta (un <see cref="AccesosRemotosArchivoDTO"/>):
    /// sin documento, vacío o ilegible, la lista queda vacía.
    /// </summary>
    public static class CrmAccesosRemotosParser
    {
        private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

        public static List<AccesoRemotoDTO> Parsear(byte[]? data)
        {
            if (data == null || data.Length == 0) return new List<AccesoRemotoDTO>();
            try
            {
                return JsonSerializer.Deserialize<AccesosRemotosArchivoDTO>(data, Json)?.Remotos ?? new List<AccesoRemotoDTO>();
            }
            catch (JsonException)
            {
                return new List<AccesoRemotoDTO>();
            }
        }
    }
}
