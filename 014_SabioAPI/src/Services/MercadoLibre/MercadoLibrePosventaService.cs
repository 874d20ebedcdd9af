using Microsoft.AspNetCore.Http;
using SabioAPI.Extensions;
using SabioAPI.Services.Domain;
using SabioDbContext;

namespace SabioAPI.Services.MercadoLibre
{
    public sealed partial class MercadoLibrePosventaService : ServiceErrorBase, IMercadoLibrePosventaService
    {
        private IHttpContextAccessor httpContextAccessor;
        private ISabioDbContextFactory dbFactory;
        private MercadoLibreConexiones conexiones;
        private MercadoLibreMapa mapas;
        private MercadoLibreVentasMapa ventas;
        private MercadoLibreCalculo calculo;
        private IStockService stockService;
        private MercadoLibreActividad actividad;
        private MercadoLibreVentasFlujo flujo;

        /// <summary>
        /// Answers are trimmed before this limit is checked, so surrounding whitespace never counts
        /// towards the 2000 characters.
        /// </summary>
        private const int LargoRespuesta = 2000;
        private const int LargoMensaje = 350;
        private const int TopeLista = 500;
        private const long AgenteMensajes = 3037674934L;
        /// <summary>
        /// Public so callers outside this service can enforce the same 25 MiB cap (26214400 = 25 ×
        /// 1024 × 1024) on downloaded attachments.
        /// </summary>
        public const int TopeAdjunto = 26214400;
        private const int TopeEvidencia = 5242880;

        /// <summary>
        /// All collaborators come from dependency injection; the company alias is never held here
        /// but read from the current request on each call.
        /// </summary>
        public MercadoLibrePosventaService(IHttpContextAccessor httpContextAccessor, ISabioDbContextFactory dbFactory, MercadoLibreConexiones conexiones, MercadoLibreMapa mapa, MercadoLibreVentasMapa ventas, MercadoLibreCalculo calculo, IStockService stock, MercadoLibreActividad actividad, MercadoLibreVentasFlujo flujo)
        {
            this.httpContextAccessor = httpContextAccessor;
            this.dbFactory = dbFactory;
            this.conexiones = conexiones;
            mapas = mapa;
            this.ventas = ventas;
            this.calculo = calculo;
            stockService = stock;
            this.actividad = actividad;
            this.flujo = flujo;
        }

        /// <summary>
        /// The alias is trimmed and lower-cased so the same company always maps to the same
        /// connection, rules and database whatever casing the user claim carries. Null means there
        /// is no request or no alias claim, and every public method turns that into an unauthorized
        /// error.
        /// </summary>
        private string? Alias()
        {
            HttpContext? contexto = httpContextAccessor.HttpContext;
            if (contexto is null) return null;
            return contexto.User.GetAlias()?.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Used only as the actor name in activity entries; callers fall back to "Un usuario" when
        /// it is null.
        /// </summary>
        private string? Usuario()
        {
            HttpContext? contexto = httpContextAccessor.HttpContext;
            if (contexto is null) return null;
            return contexto.User.GetUser();
        }
    }
}
