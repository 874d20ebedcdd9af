/*
 * Lists operators with their permission levels and carries the request that saves them.
 * PermisosEquiposBuhoDTO wraps the list, and GrabarPermisosBuhoRequest repeats Limitado and
 * Niveles without identity fields.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.BuhoV2
{
    public class PermisosEquiposBuhoDTO : ResponseModelDTO
    {
        public List<PermisosOperarioBuhoDTO> Operarios { get; set; } = new();
    }

    public class PermisosOperarioBuhoDTO
    {
        public short Usuario { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string Login { get; set; } = string.Empty;
        public bool EsRoot { get; set; }
        public bool Limitado { get; set; }
        public NivelesBuhoDTO Niveles { get; set; } = new();
        public DateTime? UltimoUso { get; set; }
    }

    public class NivelesBuhoDTO
    {
        /// <summary>
        /// Default levels are "completo" for four areas and "ver" for Consultas, so a new object,
        /// or a payload that omits a level, reads with these values.
        /// </summary>
        public string Pedidos { get; set; } = "completo";
        public string Reposiciones { get; set; } = "completo";
        public string Pickeo { get; set; } = "completo";
        public string Consultas { get; set; } = "ver";
        public string Articulos { get; set; } = "completo";
    }

    public class GrabarPermisosBuhoRequest
    {
        public bool Limitado { get; set; }
        public NivelesBuhoDTO Niveles { get; set; } = new();
    }
}
