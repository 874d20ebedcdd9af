using System.Collections.Concurrent;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;

namespace SabioAPI.Services.Vitrina;

public static class VitrinaSesion
{
    public const string Claim = "Vitrina";
    public const string ClaimSesion = "VitrinaSesion";
    public const string Header = "X-Sabio-Vitrina";
    public const string SoloLectura = "solo-lectura";
    public const string Demasiados = "demasiados-pedidos";
    public const string LoginUsuario = "vitrina";
    public const string MsgSoloLectura = "En la vitrina se mira y se recorre; no se graba.";
    public const string MsgSinIngreso = "Esta base es la vitrina de tienda-demo.example: se abre desde la página, no tiene ingreso con usuario.";

    // Frenos del canal: seis por sesión respetan el tope del navegador por origen;
    // ciento cincuenta en total.
    public const int CanalesPorSesion = 6;
    public const int CanalesEnTotal = 150;
    private static readonly HashSet<string> Lectura = new(
        ["sistemaconfig", "funciones", "userinfo",
         "comprobantes", "comprobantes-con", "comprobantes-nocon",
         "articulos", "stock", "stockxposicion", "ubicacionesart", "imagenes",
         "cuentas", "cobrospagos", "tesoreria", "tarjetas", "provisorios", "contabilidad",
         "retenciones", "percepciones",
         "marcas", "rubros", "subrubros", "familias", "tipoproductos", "tipos-descuento",
         "atributos", "estados", "vendedores", "transportes",
         "maestros", "maestroproductos", "filtros-articulos", "filtros-catalogo",
         "obj", "plan-fac", "tienda"],
        StringComparer.OrdinalIgnoreCase);
    private static readonly string[] LecturaExtra =
        ["/cuenta/abm", "/buho/equipos", "/perfil/interno/portal"];
    private static readonly string[] LecturaTienda =
        ["/carrito/resumen", "/carrito/stream", "/cliente/get", "/empresa/marca", "/estadisticas/pedidos/cliente"];
    private static readonly string[] ConsultasTienda =
        ["/elementos/get", "/catalogo/search", "/carrito/comprobante-no-contable", "/movctasctes/get", "/comprobantes/get"];
    private static readonly string[] SeDescartan =
        ["/tienda/eventos"];
    private static readonly string[] Negadas =
        ["/sistemaconfig/cache", "/tesoreria/conciliacion", "/contabilidad/cierre", "/cuenta/abm/inscripcion-afip"];
    // Lo que el visitante se lleva impreso o bajado. Decide el último tramo de la ruta, y no es letra fija:
    // 'exportar-contabilidad' se reconoce por 'exportar'.
    private static readonly string[] ArmanArchivo = ["imprimir", "exportar", "pdf", "excel", "descargar"];
    private static readonly HashSet<string> Consultas = new(
        ["consultar", "consulta", "search"],
        StringComparer.OrdinalIgnoreCase);

    // Cuántos canales SSE llevan abiertos cada una, y en total. Se toma la cuenta cuando el
    // canal se abre y se devuelve cuando se cierra; el totalizador evita recorrer el diccionario.
    private static readonly Dictionary<string, int> Canales = new(StringComparer.Ordinal);

    // Lo que lleva cada una: cuándo fue el último pedido, y la hora de los últimos que mandó.
    private static readonly ConcurrentDictionary<string, Actividad> Sesiones =
        new(StringComparer.Ordinal);
    private static readonly TimeSpan Inactiva = TimeSpan.FromMinutes(10);
    private static int _canalesAbiertos;

    private sealed class Actividad
    {
        public Queue<DateTime> Pedidos { get; } = new();
        public DateTime Ultimo { get; set; } = DateTime.UtcNow;
    }

    // Lo que ya se anotó como negado: cada ruta, con su método, se anota una sola vez.
    // El tope evita crecer sin medida.
    private static readonly ConcurrentDictionary<string, byte> Anotadas =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>El rubro de la vitrina que llama, o null si el pedido no viene de ella.</summary>
    public static string? Rubro(ClaimsPrincipal? user) => user?.FindFirst(Claim)?.Value is { Length: > 0 } v ? v : null;

    public static bool Es(ClaimsPrincipal? user) => Rubro(user) is not null;

    /// <summary>
    /// OPTIONS always passes, before any route check. Otherwise the order matters: a file-producing
    /// last segment is refused even on store routes, and the store lists are checked before the
    /// blocked list, so they bypass it.
    /// </summary>
    public static bool Permite(string metodo, PathString ruta)
    {
        if (HttpMethods.IsOptions(metodo)) return true;
        // Trailing slashes are stripped, so "/articulos/" and "/articulos" match alike. An empty
        // path leaves a single empty segment, which no list allows.
        var lower = (ruta.Value ?? string.Empty).TrimEnd('/');
        var partes = lower.TrimStart('/').Split('/');
        // The last segment decides file output; for "/contabilidad/exportar-contabilidad" it is
        // "exportar-contabilidad", which is refused.
        var term = partes[^1];
        // Lo que arma un archivo no se deja.
        if (ArmaArchivo(term)) return false;
        if (HttpMethods.IsGet(metodo) || HttpMethods.IsHead(metodo))
            if (LecturaTienda.Any(e => Empieza(lower, e))) return true;
        if (HttpMethods.IsPost(metodo) && ConsultasTienda.Any(e => Empieza(lower, e))) return true;
        // The first segment is compared against the read list; "/articulos/123" is allowed by
        // "articulos".
        var permitida = LecturaExtra.Any(e => Empieza(lower, e)) || Lectura.Contains(partes[0]);
        if (!permitida || Negadas.Any(n => Empieza(lower, n))) return false;
        if (HttpMethods.IsGet(metodo) || HttpMethods.IsHead(metodo)) return true;
        // POST passes only when the last segment is a query verb and there is more than one
        // segment: "/articulos/search" passes, while "/search" alone does not.
        return HttpMethods.IsPost(metodo) && partes.Length > 1 && Consultas.Contains(partes[^1]);
    }

    /// <summary>Si el pedido es de los que se descartan.</summary>
    public static bool SeDescarta(string metodo, PathString ruta)
    {
        if (!HttpMethods.IsPost(metodo)) return false;
        var lower = (ruta.Value ?? string.Empty).TrimEnd('/');
        return SeDescartan.Any(e => Empieza(lower, e));
    }

    /// <summary>
    /// Matches the whole prefix or the prefix followed by "/", so "/tienda/eventos" does not catch
    /// "/tienda/eventosx".
    /// </summary>
    private static bool Empieza(string ruta, string prefijo)
        => ruta.Equals(prefijo, StringComparison.OrdinalIgnoreCase)
        || ruta.StartsWith(prefijo + "/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A whole word or a word followed by "-": "pdf" and "pdf-factura" count, "pdfx" does not.
    /// </summary>
    private static bool ArmaArchivo(string tramo)
        => ArmanArchivo.Any(a => tramo.Equals(a, StringComparison.OrdinalIgnoreCase)
                              || tramo.StartsWith(a + "-", StringComparison.OrdinalIgnoreCase));

    /// <summary>Si la ruta es de abrir un canal y quedarse leyendo: tiene un tramo «stream».</summary>
    public static bool EsCanal(PathString ruta)
        => (ruta.Value ?? string.Empty).TrimEnd('/').Split('/').Any(t => t.Equals("stream", StringComparison.OrdinalIgnoreCase));

    /// <summary>Anota un canal que se abre. Devuelve false si la vitrina está llena por esa sesión
    /// o por el conjunto.</summary>
    public static bool AbrirCanal(string sesion)
    {
        // Both the per-session count and the running total change under one lock, so the two caps
        // are checked and taken together.
        lock (Canales)
        {
            var n = Canales.GetValueOrDefault(sesion);
            // A request over either cap does not touch the counts, so it needs no CerrarCanal.
            if (n >= CanalesPorSesion || _canalesAbiertos >= CanalesEnTotal) return false;
            Canales[sesion] = n + 1;
            _canalesAbiertos++;
            return true;
        }
    }

    public static void CerrarCanal(string sesion)
    {
        lock (Canales)
        {
            // Closing a session that holds no channel does nothing, so a second close cannot drive
            // the total below zero.
            if (!Canales.TryGetValue(sesion, out var n)) return;
            // The entry is removed when it reaches zero, so the dictionary holds only sessions
            // with open channels.
            if (n <= 1) Canales.Remove(sesion); else Canales[sesion] = n - 1;
            _canalesAbiertos--;
        }
    }

    /// <summary>Anota un pedido de la sesión. False si rebasó el tope por minuto.</summary>
    public static bool Tomar(string sesion, int topePorMinuto)
    {
        // The lock is on that session's record only; different sessions never wait on each other.
        var actividad = Sesiones.GetOrAdd(sesion, _ => new());
        lock (actividad)
        {
            var ahora = actividad.Ultimo = DateTime.UtcNow;
            // Sliding one-minute window: timestamps older than 60 s are dropped before counting.
            while (actividad.Pedidos.Count > 0 && actividad.Pedidos.Peek() < ahora.AddMinutes(-1))
                actividad.Pedidos.Dequeue();
            // A limit of zero or less counts as 1, so a session always gets at least one request
            // per minute.
            if (actividad.Pedidos.Count >= Math.Max(1, topePorMinuto)) return false;
            // A refused request is not queued, so repeating it does not push the block further
            // out.
            actividad.Pedidos.Enqueue(ahora);
            return true;
        }
    }

    /// <summary>Anota la sesión aunque no mande nada.</summary>
    public static void Abrir(string sesion) => Sesiones.GetOrAdd(sesion, _ => new());

    /// <summary>Las sesiones que pidieron algo en los últimos diez minutos. Se tira de paso
    /// a las que se fueron, para que el rastro no crezca sin fin.</summary>
    public static int Vivas()
    {
        // Sessions idle for more than ten minutes are removed here; without calls to Vivas,
        // Sesiones only grows.
        var corte = DateTime.UtcNow - Inactiva;
        foreach (var (sesion, actividad) in Sesiones)
            if (actividad.Ultimo < corte) Sesiones.TryRemove(sesion, out _);
        return Sesiones.Count;
    }

    /// <summary>La primera vez que esta ruta se niega; las siguientes, no.</summary>
    public static bool PrimeraNegada(string metodo, string ruta)
        => Anotadas.Count < 500 && Anotadas.TryAdd(metodo + ' ' + ruta, 0);
}
