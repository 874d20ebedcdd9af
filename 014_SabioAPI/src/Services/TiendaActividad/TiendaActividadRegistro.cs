/*
 * Turns store activity into `TiendaPendiente` entries on the injected `TiendaActividadCola`:
 * single events, logins, failed logins, system notices and batches from the portal. The
 * request-based paths take the identity from the request's claims through `Identidad` or from the
 * arguments, and resolve the reference, where a client (type 1) is always its own. They then pass
 * through `Poner`, which adds the IP, a browser/system label and a device class taken from the
 * request. `RegistrarAviso` has no request and enqueues directly without those fields. An event
 * without a usable identity or alias is dropped without error.
 */
using SabioAPI.Extensions;
using QuataTia.DTOs.TiendaActividad;
using Microsoft.AspNetCore.Http;
using System.Net;
using System.Text.RegularExpressions;

namespace SabioAPI.Services.TiendaActividad
{
    /// <summary>Recoge la actividad de la tienda de cada petición autenticada y la deja en la cola.</summary>
    public sealed class TiendaActividadRegistro : ITiendaActividadRegistro
    {
        // NAVEGADOR y SISTEMA se casan en este orden: el primero que casa gana.
        // Así, Edge se reconoce antes que Chrome y Android antes que Linux, que comparten pedazos de texto.
        private static readonly (string Patron, string Nombre)[] Navegadores =
        {
            (@"Edg(?:A|iOS)?/(\d+)", "Edge"),
            (@"OPR/(\d+)", "Opera"),
            (@"SamsungBrowser/(\d+)", "Samsung"),
            (@"Firefox/(\d+)", "Firefox"),
            (@"CriOS/(\d+)", "Chrome"),
            (@"Chrome/(\d+)", "Chrome"),
            (@"Version/(\d+)[\d.]* .*Safari", "Safari"),
        };

        /// <summary>
        /// Only patterns with a capture group add a version, so Windows, CrOS and Linux give just
        /// the name; the macOS group keeps something like "10_15", which becomes "macOS 10.15".
        /// </summary>
        private static readonly (string Patron, string Nombre)[] Sistemas =
        {
            (@"Android (\d+)", "Android"),
            (@"iPhone OS (\d+)", "iOS"),
            (@"iPad.*OS (\d+)", "iPadOS"),
            (@"Windows NT 10", "Windows"),
            (@"Windows", "Windows"),
            (@"Mac OS X (\d+[_.]\d+)", "macOS"),
            (@"CrOS", "ChromeOS"),
            (@"Linux", "Linux"),
        };

        /// <summary>
        /// The queue is the only state shared by every path; all registration ends in `cola.Poner`.
        /// </summary>
        private TiendaActividadCola cola;

        /// <summary>Tope de eventos que se aceptan de un solo envío del portal.</summary>
        private const int MaxEventosPorEnvio = 50;

        public TiendaActividadRegistro(TiendaActividadCola cola) => this.cola = cola;

        /// <summary>
        /// Sólo se anota lo que pasa con alguien autenticado: cliente o usuario de la tienda.
        /// Lo anónimo es ruido que no le importa a nadie.
        /// </summary>
        public bool Registra(HttpContext http) => http is not null && Identidad(http, out _, out _, out _);

        /// <summary>
        /// For example, a user of type 2 whose event carries `Cuenta` 0 or a negative value ends up
        /// with a null reference.
        /// </summary>
        public void Registrar(HttpContext http, TiendaEventoNuevo evento)
        {
            // Sin el TipoUsuario no se sabe qué campana mover, y se omite en vez de adivinar.
            if (http is null || !Identidad(http, out var alias, out var tipoUsuario, out var usuario))
                return;

            // Un cliente es su propia referencia; los demás usan la que manda el evento, si la manda.
            var cuenta = tipoUsuario == 1
                ? usuario
                : evento.Cuenta is > 0 ? evento.Cuenta : (int?)null;

            // The `with` copy puts the resolved reference into the event too, so the pending entry
            // and its event never disagree about `Cuenta`.
            Poner(http, alias, tipoUsuario, usuario, cuenta, evento with { Cuenta = cuenta }, false, false);
        }

        /// <summary>
        /// El inicio de sesión va aparte del resto de eventos: genera un evento TIPO='INGRESO' que abre
        /// la visita.
        /// </summary>
        public void RegistrarIngreso(HttpContext http, string alias, short tipoUsuario, int usuario)
        {
            // Tipos admitidos: cliente (1) y usuario (2).
            var soportado = tipoUsuario is 1 or 2;
            // Here the identity comes from the arguments and not from the claims, so any type
            // other than 1 or 2, or a blank alias, drops the login.
            if (!soportado || string.IsNullOrWhiteSpace(alias)) return;

            // La referencia sólo cuenta para un cliente, que es el único que trabaja siempre sobre uno fijo.
            var cuenta = tipoUsuario == 1 ? (int?)usuario : null;

            // This is the only path that passes `abreVisita: true`.
            Poner(http, alias.Trim().ToLowerInvariant(), tipoUsuario, usuario, cuenta,
                new TiendaEventoNuevo("INGRESO", cuenta), abreVisita: true, sinVisita: false);
        }

        /// <summary>
        /// Un intento de acceso fallido: se anota tal cual, TIPO='FALLIDO'. El alias va tal cual lo
        /// escribió —puede no existir en ninguna cuenta—, que justo es el caso a vigilar.
        /// </summary>
        public void RegistrarFallido(HttpContext http, string alias, short tipoUsuario, string? usuario, string motivo)
        {
            var tiposValidos = tipoUsuario is 1 or 2;
            // Unlike a login, no user id or reference is stored: the attempted user name goes to
            // `Texto`, and `Datos` holds a JSON object with the keys `motivo` and `ip`.
            if (!tiposValidos || string.IsNullOrWhiteSpace(alias)) return;

            Poner(http, alias.Trim().ToLowerInvariant(), tipoUsuario, null, null,
                new TiendaEventoNuevo("FALLIDO", Texto: usuario?.Trim(),
                    Datos: System.Text.Json.JsonSerializer.Serialize(new { motivo, ip = Ip(http) })),
                abreVisita: false,
                sinVisita: true);
        }

        /// <summary>
        /// Un aviso que el sistema manda a un cliente. La referencia del cliente va como usuario y
        /// como cuenta del aviso.
        /// </summary>
        public void RegistrarAviso(string alias, int cuenta, string texto, string datos)
        {
            // The type is fixed to 1 and the same reference fills both the user and the reference.
            // IP, browser, device and origin stay null because there is no request.
            if (string.IsNullOrWhiteSpace(alias)) return;
            cola.Poner(new TiendaPendiente(alias.Trim().ToLowerInvariant(), (short)1,
                cuenta, cuenta, null, null, null, null, DateTime.Now,
                new TiendaEventoNuevo("AVISO", cuenta, Texto: texto, Datos: datos),
                false,
                true));   // un aviso no debe abrir una visita
        }

        /// <summary>
        /// Lo que mandó el portal. El <c>Cuenta</c> que manda cada evento se respeta salvo para un
        /// cliente, que es su propia referencia.
        /// </summary>
        /// <returns>Cuántos eventos se aceptaron (a lo sumo <see cref="MaxEventosPorEnvio"/>).</returns>
        public int RegistrarDelPortal(HttpContext http, TiendaEventosPortalRequestDTO pedido)
        {
            // A valid identity is required for the whole batch; with none, or with an empty list,
            // nothing is enqueued and 0 is returned.
            if (!Identidad(http, out var alias, out var tipoUsuario, out var usuario)
                || pedido.Eventos.Count == 0)
                return 0;

            // Sólo lo que se reconoce; el dispositivo es opcional (los envíos de antes no lo traían).
            var dispositivo = pedido.Dispositivo?.Trim().ToUpperInvariant() is "PC" or "TEL" or "TAB" or "APP"
                ? pedido.Dispositivo.Trim().ToUpperInvariant()
                : null;

            var aceptados = 0;
            // With 60 events only the first 50 are looked at. Skipped ones still use up slots in
            // that window.
            foreach (var ev in pedido.Eventos.Take(MaxEventosPorEnvio))
            {
                var tipo = ev.Tipo?.Trim().ToUpperInvariant() ?? string.Empty;
                // Types not in `DelPortal`, including a null type turned into an empty string, are
                // skipped and not counted in the return value.
                if (!TiendaEventoTipo.DelPortal.Contains(tipo)) continue;

                var cuenta = tipoUsuario == 1
                    ? usuario
                    : ev.Cuenta is > 0 ? ev.Cuenta : (int?)null;

                Poner(http, alias, tipoUsuario, usuario, cuenta,
                    new TiendaEventoNuevo(tipo, cuenta, ev.Codart, ev.Cantidad, ev.Importe, ev.Numint, ev.Texto, ev.Resultado, ev.Datos),
                    abreVisita: false,
                    sinVisita: false,
                    dispositivo: dispositivo,
                    origen: pedido.Origen);
                // Counts only the events that were enqueued, so the result ranges from 0 to 50.
                aceptados++;
            }
            return aceptados;
        }

        /// <summary>
        /// La identidad sale de las claims que la autenticación ya puso en el usuario de la petición.
        /// </summary>
        private bool Identidad(HttpContext http, out string alias, out short tipo, out int usuario)
        {
            // A missing alias becomes an empty string, which makes the method return false.
            alias = http.User.GetAlias()?.Trim().ToLowerInvariant() ?? string.Empty;

            // 0 = sin reconocer y eso no se registra; mejor así que inventarse un tipo.
            tipo = short.TryParse(http.User.FindFirst("TipoUsuario")?.Value, out var tipoLeido)
                ? tipoLeido : (short)0;
            // A claim that is missing or not numeric leaves 0, which fails the checks below.
            usuario = int.TryParse(http.User.FindFirst("UserId")?.Value, out var usuarioLeido)
                ? usuarioLeido : 0;

            // All three out values are assigned even when this returns false, but callers only use
            // them on true.
            return alias.Length > 0
                && tipo is 1 or 2
                && usuario > 0;
        }

        /// <summary>
        /// `dispositivo`, when given, replaces the guess from the User-Agent; `origen` is trimmed
        /// and cut to 80 characters, and blank becomes null.
        /// </summary>
        private void Poner(HttpContext http, string alias, short tipo, int? usuario, int? cuenta, TiendaEventoNuevo evento, bool abreVisita, bool sinVisita, string? dispositivo = null, string? origen = null)
        {
            // IP y agente se sacan de la propia petición, no se le piden al cliente: la IP no se
            // la puede declarar nadie.
            var agente = http.Request.Headers.UserAgent.ToString();

            // The timestamp is the server's local time, taken when the entry is enqueued.
            cola.Poner(new TiendaPendiente(alias, tipo, usuario, cuenta,
                Ip(http), Navegador(agente), dispositivo ?? Dispositivo(agente), Limpiar(origen, 80), DateTime.Now, evento, abreVisita, sinVisita));
        }

        /// <summary>
        /// Detrás de un proxy local la IP verdadera viene en la cabecera de reenvío (la última entrada,
        /// que es la que añade el proxy); en otro caso queda la del socket. Pasa por
        /// <c>IPAddress.TryParse</c> para no grabar basura en una columna que espera una IP.
        /// </summary>
        private static string? Ip(HttpContext http)
        {
            var conexion = http.Connection.RemoteIpAddress;
            // For a header "a, b" this takes "b"; with no header it is null.
            var reenvio = http.Request.Headers["X-Forwarded-For"].ToString()
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .LastOrDefault();
            // The forwarded value is used only when the socket peer is loopback and the value
            // parses as an IP; otherwise the header is ignored.
            if (conexion is not null && IPAddress.IsLoopback(conexion)
                && reenvio is not null && IPAddress.TryParse(reenvio, out var desdeReenvio))
                return desdeReenvio.ToString();
            // An IPv4-mapped IPv6 peer is written in its IPv4 form; with no remote address the
            // result is null.
            return conexion?.IsIPv4MappedToIPv6 == true ? conexion.MapToIPv4().ToString() : conexion?.ToString();
        }

        private static string? Dispositivo(string agente)
        {
            if (string.IsNullOrWhiteSpace(agente)) return null;

            // Checked before phones: an Android agent without "Mobile" counts as a tablet, while
            // an Android one with "Mobile" falls through to "TEL".
            if (agente.Contains("iPad", StringComparison.OrdinalIgnoreCase)
                || agente.Contains("Tablet", StringComparison.OrdinalIgnoreCase)
                || (agente.Contains("Android", StringComparison.OrdinalIgnoreCase)
                    && !agente.Contains("Mobile", StringComparison.OrdinalIgnoreCase)))
                return "TAB";

            if (agente.Contains("Mobile", StringComparison.OrdinalIgnoreCase)
                || agente.Contains("iPhone", StringComparison.OrdinalIgnoreCase))
                return "TEL";

            // Any non-empty agent that matches nothing is taken as a desktop.
            return "PC";
        }

        private static string? Navegador(string agente)
        {
            if (string.IsNullOrWhiteSpace(agente)) return null;

            string? marca = null;
            foreach (var (patron, nombre) in Navegadores)
            {
                // Matching is case-sensitive, unlike the `Contains` checks in `Dispositivo`.
                var m = Regex.Match(agente, patron);
                if (!m.Success) continue;
                // An agent with "Edg/120" and "Chrome/120" yields "Edge 120", because Edge is
                // tried first.
                marca = $"{nombre} {m.Groups[1].Value}";
                break;
            }

            string? sistema = null;
            foreach (var (patron, nombre) in Sistemas)
            {
                var m = Regex.Match(agente, patron);
                if (!m.Success) continue;
                // A "Windows NT 10" match has no group and yields just "Windows".
                sistema = m.Groups.Count > 1 && m.Groups[1].Success
                    ? $"{nombre} {m.Groups[1].Value.Replace('_', '.')}"
                    : nombre;
                break;
            }

            // Missing parts are dropped, so the label is "Edge 120 / Windows", "Edge 120" or
            // "Windows" alone.
            var partes = new[] { marca, sistema }.Where(s => s is not null);
            var etiqueta = string.Join(" / ", partes);

            // Sin casar nada, mejor el agente tal cual —ahí descubrís qué te llega de verdad— que un texto inventado.
            return Limpiar(etiqueta.Length > 0 ? etiqueta : agente, 60);
        }

        /// <summary>
        /// Shared helper: blank or null text gives null. Otherwise the text is trimmed and then cut
        /// to at most `largo` characters.
        /// </summary>
        internal static string? Limpiar(string? texto, int largo)
        {
            if (string.IsNullOrWhiteSpace(texto)) return null;
            var t = texto.Trim();
            // With `largo` 2, "  abc  " becomes "ab".
            return t.Length > largo ? t[..largo] : t;
        }

    }
}
