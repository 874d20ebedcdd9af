/*
 * Holds a private per-query scope for the store activity service, pairing the filter DTO with
 * optional account, article, user-type and device restrictions.
 */
using SabioAPI;
using QuataTia.DTOs.TiendaActividad;

namespace SabioAPI.Services.TiendaActividad
{
    public sealed partial class TiendaActividadService : ServiceErrorBase, ITiendaActividadService
    {
        #region PRIVADOS

        // Contexto común a todas las consultas: filtros + cuentas, articulos, tipo de usuario y dispositivos.
        private sealed class Alcance
        {
            public TiendaFiltrosDTO Filtros { get; init; } = new();
            public HashSet<int>? Cuentas { get; set; }
            public HashSet<string>? Articulos { get; set; }
            public short? Tipusu { get; set; }
            public HashSet<string>? Dispositivos { get; set; }
            /// <summary>
            /// Filtros is not checked here, and a set that is empty but not null still makes the
            /// scope active.
            /// </summary>
            public bool Activo => Cuentas != null || Articulos != null || Tipusu != null || Dispositivos != null;
        }


        #endregion
    }
}
