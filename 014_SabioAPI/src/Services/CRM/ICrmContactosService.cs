/*
 * CRM contacts: listing by text, creating, saving by contact number, and removing a company from a
 * contact. Every call returns CrmContactoDTO values.
 */
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM
{
    public interface ICrmContactosService
    {
        Task<List<CrmContactoDTO>> ListarAsync(string alias, string texto, CancellationToken ct = default);

        Task<CrmContactoDTO> CrearAsync(string alias, CrmContactoGuardarDTO pedido, CancellationToken ct = default);

        Task<CrmContactoDTO> GuardarAsync(string alias, int contacto, CrmContactoGuardarDTO pedido, CancellationToken ct = default);

        /// <summary>
        /// Needs both the contact number and the company number.
        /// </summary>
        Task<CrmContactoDTO> QuitarEmpresaAsync(string alias, int contacto, int empresa, CancellationToken ct = default);
    }
}
