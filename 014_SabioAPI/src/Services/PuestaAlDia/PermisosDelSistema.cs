using Comunes;
using SabioAPI.Interfaces;
using System.Collections.Generic;
using SabioAPI.GlobalUsings;

namespace SabioAPI.Services.PuestaAlDia
{
    /// <summary>
    /// Los permisos (<c>API_PERMISO_USECASE</c>) que el sistema necesita y que no nacen de un
    /// contrato. Esta lista los crea en cada base. Para sumar uno: agregar la fila. Es
    /// idempotente (el servicio mira antes de crear).
    /// </summary>
    public static class PermisosDelSistema
    {
        // (código, nombre)
        public static readonly IReadOnlyList<(string Modulo, string Leyenda)> Todos =
        [
            ("REVVERSION", "Versiones: revertir lo que hizo otro"),
        ];

        /// <summary>Crea lo que falte; devuelve cuántos permisos aseguró. No baja permisos
        /// que hubieran quedado de más.</summary>
        public static async Task<int> AsegurarAsync(ISistemaConfigService config, string alias)
        {
            // Each row is checked and created if missing, so running this again on every start
            // does not duplicate rows.
            foreach (var (modulo, leyenda) in Todos)
                await config.EnsureApiPermisoUsecaseExistsAsync(alias, modulo, leyenda);
            // The count is the size of the list, not how many rows were actually created.
            return Todos.Count;
        }
    }
}
