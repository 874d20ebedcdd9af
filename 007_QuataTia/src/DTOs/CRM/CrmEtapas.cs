using System;
using System.Collections.Generic;
using System.Linq;

namespace QuataTia.DTOs.CRM
{
    /// <summary>
    /// Las etapas del embudo comercial. Cada estado comercial es una etapa; su nombre puede llevar
    /// el prefijo de su tipo de relación ("PREFIJO.Etapa") y la configuración del Planner le da
    /// tipo, momento (0 arranque, 1 en curso, 2 cierre) y color.
    /// </summary>
    public static class CrmEtapas
    {
        /// <summary>El momento de una etapa: la de arranque de un plan y la que lo cierra (las demás, 1).</summary>
        public const int MomentoArranque = 0, MomentoCierre = 2;

        /// <summary>Lo que va antes del primer punto, si es una sola palabra; si no, null.</summary>
        public static string? Prefijo(string? nombre)
        {
            var n = (nombre ?? string.Empty).Trim();
            int punto = n.IndexOf('.');
            if (punto <= 0) return null;
            var prefijo = n[..punto].Trim();
            return prefijo.Length == 0 || prefijo.Any(char.IsWhiteSpace) ? null : prefijo;
        }

        /// <summary>El nombre sin el prefijo del tipo.</summary>
        public static string SinPrefijo(string? nombre)
        {
            var n = (nombre ?? string.Empty).Trim();
            return Prefijo(n) is { } prefijo ? n[(n.IndexOf('.') + 1)..].Trim() : n;
        }

        /// <summary>El momento que sugiere el nombre de la etapa: 2 si suena a cierre, 0 a arranque, 1 el resto.</summary>
        public static int MomentoDe(string? nombre)
        {
            var n = SinPrefijo(nombre).ToLowerInvariant();
            if (new[] { "cierre", "cerrad", "finaliz", "termin", "ganad", "perdid", "complet", "hech", "realizad" }.Any(n.Contains))
                return 2;
            if (new[] { "nuev", "inicio", "arranque", "pendiente", "por hacer" }.Any(n.Contains))
                return 0;
            return 1;
        }

        /// <summary>
        /// Arma las etapas de los estados: el tipo sale de la configuración, si no del estado, si no
        /// del tipo con el mismo prefijo (0 si ninguno: la etapa vale para todos los tipos). El orden
        /// es el de la configuración; las que no figuran van después, por número.
        /// </summary>
        public static List<CrmEtapaDTO> Resolver(IEnumerable<CrmComercialTipoDTO> tipos, IEnumerable<CrmOpcionDTO> estados,
            List<CrmPlannerEtapaDTO>? configuradas, Dictionary<int, int>? porEstado)
        {
            var listaTipos = (tipos ?? Enumerable.Empty<CrmComercialTipoDTO>()).ToList();
            var config = configuradas ?? new List<CrmPlannerEtapaDTO>();
            return (estados ?? Enumerable.Empty<CrmOpcionDTO>())
                .Select(e =>
                {
                    var cfg = config.FirstOrDefault(c => c.Numero == e.Numero);
                    var prefijo = Prefijo(e.Nombre);
                    int tipo = cfg?.Tipo ?? e.Tiporelacion
                        ?? (prefijo == null ? null : listaTipos.FirstOrDefault(t =>
                            string.Equals(Prefijo(t.Nombre), prefijo, StringComparison.OrdinalIgnoreCase))?.Numero)
                        ?? 0;
                    return new CrmEtapaDTO
                    {
                        Numero = e.Numero,
                        Nombre = e.Nombre ?? string.Empty,
                        Etiqueta = SinPrefijo(e.Nombre),
                        Tipo = tipo,
                        Momento = cfg?.Momento ?? MomentoDe(e.Nombre),
                        Color = cfg?.Color,
                        Tareas = porEstado != null && porEstado.TryGetValue(e.Numero, out var n) ? n : 0,
                    };
                })
                .OrderBy(e => config.FindIndex(c => c.Numero == e.Numero) is var i && i >= 0 ? i : int.MaxValue)
                .ThenBy(e => e.Numero)
                .ToList();
        }

        /// <summary>Las etapas de un tipo (y las que valen para todos), en orden.</summary>
        public static List<CrmEtapaDTO> DelTipo(CrmComercialCatalogosDTO catalogos, int tipo)
            => (catalogos?.Etapas ?? new List<CrmEtapaDTO>()).Where(e => e.Tipo == tipo || e.Tipo == 0).ToList();

        /// <summary>
        /// La etapa donde arranca una tarea del tipo: la primera que fija su orden; si no, la primera
        /// de arranque; si no, la primera del tipo; 0 si el tipo no tiene etapas.
        /// </summary>
        public static int Primera(CrmComercialCatalogosDTO catalogos, int tipo)
        {
            var etapas = DelTipo(catalogos, tipo);
            var orden = catalogos?.Ordenes?.FirstOrDefault(o => o.Tipo == tipo);
            if (orden?.Etapas.FirstOrDefault(n => etapas.Any(e => e.Numero == n)) is int fijada && fijada != 0)
                return fijada;
            return (etapas.FirstOrDefault(e => e.Momento == 0) ?? etapas.FirstOrDefault())?.Numero ?? 0;
        }

        /// <summary>Los órdenes configurados, sólo con las etapas que siguen existiendo.</summary>
        public static List<CrmPlannerOrdenTipoDTO> Ordenes(List<CrmPlannerOrdenTipoDTO>? configurados, List<CrmEtapaDTO> etapas)
        {
            var existen = (etapas ?? new List<CrmEtapaDTO>()).Select(e => e.Numero).ToHashSet();
            return (configurados ?? new List<CrmPlannerOrdenTipoDTO>())
                .Select(o => new CrmPlannerOrdenTipoDTO { Tipo = o.Tipo, Etapas = o.Etapas.Where(existen.Contains).ToList() })
                .Where(o => o.Etapas.Count > 0)
                .ToList();
        }
    }
}
