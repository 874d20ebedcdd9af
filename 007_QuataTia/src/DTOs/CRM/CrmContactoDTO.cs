/*
 * Carries a contact with the companies it belongs to, and the body used to save one. The save body
 * holds only name, phone and email, so neither Numint nor the company links can be set through it.
 */
using System.Collections.Generic;

namespace QuataTia.DTOs.CRM
{
    public class CrmContactoDTO
    {
        public int Numint { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string? Telefono { get; set; }
        public string? Email { get; set; }
        public List<CrmContactoEmpresaDTO> Empresas { get; set; } = new();
    }

    public class CrmContactoEmpresaDTO
    {
        public int Cuenta { get; set; }
        public string Nombre { get; set; } = string.Empty;
        /// <summary>Cargo o función que ejerce en esa empresa (personas.Cargo).</summary>
        public string? Rol { get; set; }
    }

    public class CrmContactoGuardarDTO
    {
        public string Nombre { get; set; } = string.Empty;
        public string? Telefono { get; set; }
        public string? Email { get; set; }
    }
}
