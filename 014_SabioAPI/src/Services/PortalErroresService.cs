using Comunes;
using Microsoft.AspNetCore.Http;
using SabioAPI.Services.Diagnostics;
using QuataTia.DTOs.DTOModels;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Claims;

namespace SabioAPI.Services
{
    /// <summary>
    /// Levanta los errores que el <i>Portal</i> le deja registrados al consumidor y los asienta
    /// en los logs del servidor y en la sesión del caso de uso, como evento
    /// <c>ERRPORTAL</c>, para que quien esté soportando a un cliente pueda ver
    /// qué se le cayó al usuario.
    /// <para>
    /// Acota los logs a 30 errores por usuario y empresa en diez minutos, y registra
    /// también la pila del navegador.
    /// </para>
    /// </summary>
    public sealed class PortalErroresService : ServiceErrorBase, IPortalErroresService
    {
        private readonly IHttpContextAccessor httpContextAccessor;
        private readonly EventosEnLogs eventos;

        private const int MaxPorVentana = 30;

        public PortalErroresService(IHttpContextAccessor httpContextAccessor, EventosEnLogs eventos)
        {
            this.httpContextAccessor = httpContextAccessor;
            this.eventos = eventos;
        }

        /// <summary>
        /// Tolera 30 errores por usuario y empresa en una ventana de diez minutos, para que
        /// los logs no se conviertan en una inundación de mensajes idénticos.
        /// </summary>
        private static readonly TimeSpan Ventana = TimeSpan.FromMinutes(10);

        private sealed class Cuenta
        {
            public DateTime Inicio;
            public int Cantidad;
        }

        /// <summary>
        /// Static, so the counts outlive each request and are shared by every instance; entries are
        /// never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Cuenta> Cuentas = new();

        public void Registrar(PortalErrorClienteDTO error)
        {
            if (error == null)
            {
                return;
            }
            var http = httpContextAccessor.HttpContext;
            var alias = ApiUseCaseAuthorization.GetAliasFromClaims(http) ?? "?";
            var usuario = http?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value ?? "?";
            var casoDeUso = UseCaseHeaderReader.GetUseCaseContextCode(http) ?? "-";

            // The key joins company and user; missing claims become "?", so all unidentified
            // callers of one company share a single quota.
            var enVentana = Contar(alias + "|" + usuario);
            // Once the count passes 30 the report is dropped; only the 31st call logs a warning,
            // so the warning appears once per window per key. Example: calls 31 to 50 inside ten
            // minutes give one warning and no errors.
            if (enVentana > MaxPorVentana)
            {
                if (enVentana == MaxPorVentana + 1)
                {
                    MyLogger.logger.Warning("Portal · el usuario {Usuario} (empresa {Alias}) pasó " +
                        "{Max} errores en {Minutos} min: se descartan los siguientes",
                        usuario, alias, MaxPorVentana, (int)Ventana.TotalMinutes);
                }
                return;
            }

            MyLogger.logger.Error("Portal · error en {Pantalla} ({Origen}): {Tipo}: {Mensaje}. " +
                "Contexto: {Contexto} (empresa {Alias}, usuario {Usuario}, caso de uso {UseCase})" +
                "\n{Pila}",
                Recortar(error.Pantalla, 300), Recortar(error.Origen, 120), Recortar(error.Tipo, 120),
                Recortar(error.Mensaje, 1000), Recortar(error.Contexto, 500), alias, usuario, casoDeUso,
                Recortar(error.Pila, 4000));

            // Lo deja en la sesión del caso de uso, para que el soporte lo vea junto con el resto.
            eventos.AnotarDeLaSesion("ERRPORTAL",
                $"Se cayó la pantalla {Recortar(error.Pantalla, 200)} ({Recortar(error.Origen, 80)}): " +
                $"{Recortar(error.Tipo, 80)}: {Recortar(error.Mensaje, 800)}",
                casoDeUso == "-" ? null : casoDeUso);
        }

        private static int Contar(string clave)
        {
            var ahora = DateTime.UtcNow;
            var cuenta = Cuentas.GetOrAdd(clave, _ => new Cuenta { Inicio = ahora });
            // Locking the entry keeps the reset and the increment together, so two concurrent
            // requests for the same key never both see a count of 30.
            lock (cuenta)
            {
                // The window is fixed, not sliding: it restarts at the first report seen after ten
                // minutes have passed, and the count goes back to zero.
                if (ahora - cuenta.Inicio > Ventana)
                {
                    cuenta.Inicio = ahora;
                    cuenta.Cantidad = 0;
                }
                return ++cuenta.Cantidad;
            }
        }

        /// <summary>
        /// Null or empty becomes an empty string; longer text is cut to the given length.
        /// </summary>
        private static string Recortar(string texto, int largo)
            => string.IsNullOrEmpty(texto) ? string.Empty : texto.Length > largo ? texto.Substring(0, largo) : texto;
    }
}
