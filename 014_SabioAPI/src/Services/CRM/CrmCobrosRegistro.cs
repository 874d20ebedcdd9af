using System.Collections.Concurrent;
using System.Text.Json;
using QuataTia.DTOs.CRM;

namespace SabioAPI.Services.CRM;

//? El histórico de cobros de cada instalación CRM.
//? Se guarda en la carpeta pública de la API, UN archivo por alias.
//? No hay tabla de CRM: si se migra la instalación, el archivo viaja con el resto de los datos.
public sealed class CrmCobrosRegistro
{
    const int DiasGuardados = 400;
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly ConcurrentDictionary<string, List<CrmCobroDTO>> _porAlias = new(StringComparer.OrdinalIgnoreCase);
    readonly object _lock = new();

    public void Agregar(string alias, CrmCobroDTO cobro) => Cambiar(alias, lista =>
    {
        var limite = DateTime.Now.AddDays(-DiasGuardados);
        // Se van los viejos y los pendientes de la misma referencia que el nuevo reemplaza.
        lista.RemoveAll(c => c.Creado < limite || (c.PagoId == null && c.Referencia == cobro.Referencia));
        lista.Add(cobro);
    });

    //? El Webhook cae tantas veces como reintente MP y en más de una carrera: si el cobro aún no está
    //? (o ya está, otra entrega ganó) me lo encargo, pero al lado de quien confirma no a tientas.
    public void Pagado(string alias, string referencia, string pago, decimal importe, DateTime fecha, Func<CrmCobroDTO> nuevo) => Cambiar(alias, lista =>
    {
        // If several pendings share the reference, the newest by Creado is confirmed. The factory
        // runs only when none is pending, and a repeated delivery finds the charge already
        // confirmed with the same payment and reuses it.
        var cobro = lista.FirstOrDefault(c => c.PagoId == pago)
            ?? lista.Where(c => c.Referencia == referencia && c.PagoId == null).MaxBy(c => c.Creado);
        if (cobro == null)
        {
            cobro = nuevo();
            lista.Add(cobro);
        }

        cobro.PagoId = pago;
        cobro.Pagado = importe;
        cobro.PagadoEl = fecha;
        // Los demás pendientes de la misma venta (o de la misma referencia) quedan sobrando.
        var venta = cobro.Venta;
        var deLoMismo = venta != null
            ? (Func<CrmCobroDTO, bool>)(c => c.Venta == venta)
            : c => c.Referencia == referencia; // Sin venta de referencia
        // The comparison is by reference, so only the confirmed object survives; already paid
        // charges are never removed here.
        lista.RemoveAll(c => c != cobro && c.PagoId == null && deLoMismo(c));
    });

    //? En el historial no se borra: se marca rechazado o cancelado, que es lo que se quiere saber
    //? ("no me deja pagar" pero figura rechazado -> del otro lado).
    public void DelPago(string alias, string pago, Action<CrmCobroDTO> cambio) => Cambiar(alias, lista =>
    {
        var cobro = lista.FirstOrDefault(c => c.PagoId == pago);
        if (cobro != null) cambio(cobro);
    });

    //? Aplica el cambio al último cobro ya pagado de la venta.
    public void DeLaVenta(string alias, int venta, Action<CrmCobroDTO> cambio) => Cambiar(alias, lista =>
    {
        // Among paid charges of the sale, the one with the latest PagadoEl is chosen.
        var cobro = lista.Where(c => c.Venta == venta && c.PagoId != null).MaxBy(c => c.PagadoEl);
        if (cobro != null) cambio(cobro);
    });

    //? A qué venta pertenece un cobro que ya no está (el detalle se borra en el CRM y el
    //? registro -numerado por el CRM con el detalle vigente- nunca se enteró).
    public CrmCobroDTO DelDetalle(string alias, int detalle)
    {
        lock (_lock)
        {
            var cobro = Cargar(alias).FirstOrDefault(c => c.Detalle == detalle);
            return cobro != null ? Copia(cobro) : null;
        }
    }

    //? El detalle, el vencimiento y si el pago ya se confirmó (sigue
    //? siendo pendiente hasta que lo haga el webhook, lo único que manda).
    public CrmCobroDTO Buscar(string alias, string id)
    {
        lock (_lock)
        {
            var cobro = Cargar(alias).FirstOrDefault(c => c.Id == id);
            return cobro != null ? Copia(cobro) : null;
        }
    }

    public void DelId(string alias, string id, Action<CrmCobroDTO> cambio) => Cambiar(alias, lista =>
    {
        var cobro = lista.FirstOrDefault(c => c.Id == id);
        if (cobro != null) cambio(cobro);
    });

    //? Antes de empezar un cobro nuevo: buscar otro cobro, no rechazado, con la misma
    //? operación, para no cobrar dos veces por lo mismo.
    public CrmCobroDTO ConOperacion(string alias, string operacion, string excepto)
    {
        lock (_lock)
        {
            // The excepto id leaves out the charge being started, so it does not match itself.
            var cobro = Cargar(alias).FirstOrDefault(c => c.Id != excepto && c.Rechazado != true
                && c.Operacion != null && Normalizar(c.Operacion) == Normalizar(operacion));
            return cobro != null ? Copia(cobro) : null;
        }
    }

    //? Cada medio trae el número a su manera: se compara solo con letras y dígitos,
    //? sin ceros adelante y sin distinguir mayúsculas.
    static string Normalizar(string operacion)
        => new string(operacion.Where(char.IsLetterOrDigit).ToArray()).TrimStart('0').ToUpperInvariant();

    public List<CrmCobroDTO> Listar(string alias, DateTime desde, DateTime hasta)
    {
        // The upper bound covers the whole day of hasta: a hasta at 15:30 still admits anything
        // before the next midnight.
        var hastaFin = hasta.Date.AddDays(1);
        lock (_lock)
        {
            // A charge is listed if either its creation or its payment falls in the range, newest
            // payment or creation first.
            return Cargar(alias)
                .Where(c => (c.Creado >= desde.Date && c.Creado < hastaFin)
                    || (c.PagadoEl >= desde.Date && c.PagadoEl < hastaFin))
                .OrderByDescending(c => c.PagadoEl ?? c.Creado)
                .Select(Copia)
                .ToList();
        }
    }

    //? Todos los pendientes de MP de todas las instalaciones creados desde la fecha dada que aún
    //? NO vencieron (o que vencieron hace menos de una hora): los que se le consultan a Mercado Pago
    //? por si el Webhook no los avisó. Se leen archivo por archivo con el mismo lock.
    public List<(string Alias, CrmCobroDTO Cobro)> EsperandoTodos(DateTime desde)
    {
        var dir = Path.Combine(Comunes.FuncionesComunes.PUBLIC_PATH, "mercadopago");
        if (!Directory.Exists(dir)) return [];

        // This allows a one-hour grace: a charge that expired at 10:00 is still collected until
        // 11:00.
        var limite = DateTime.Now.AddHours(-1);
        var todos = new List<(string Alias, CrmCobroDTO Cobro)>();
        foreach (var archivo in Directory.GetFiles(dir, "cobros-*.json"))
        {
            var nombre = Path.GetFileNameWithoutExtension(archivo);
            // The alias is whatever follows the prefix; "cobros-abc.json" gives "abc".
            var alias = nombre[("cobros-").Length..];
            lock (_lock)
            {
                todos.AddRange(Cargar(alias)
                    .Where(c => c.PagoId == null && c.Medio == "mercadopago" && c.Creado >= desde && c.Vence >= limite)
                    .Select(c => (alias, Copia(c))));
            }
        }
        return todos;
    }

    //? Todo cambio pasa por acá: se carga, se cambia y se guarda bajo el mismo lock.
    void Cambiar(string alias, Action<List<CrmCobroDTO>> cambio)
    {
        lock (_lock)
        {
            // Load, change and save stay under one lock, so two webhook deliveries for the same
            // alias cannot interleave and lose a change.
            var lista = Cargar(alias);
            cambio(lista);
            Guardar(alias, lista);
        }
    }

    //? Lo que se devuelve es una copia: el archivo sigue mandando sin ella.
    static CrmCobroDTO Copia(CrmCobroDTO c)
        => JsonSerializer.Deserialize<CrmCobroDTO>(JsonSerializer.Serialize(c, Json), Json);

    //? Lo lee y lo escribe la API en su carpeta pública (FuncionesComunes.PUBLIC_PATH).
    List<CrmCobroDTO> Cargar(string alias)
        => _porAlias.GetOrAdd(alias.Trim().ToLowerInvariant(), a =>
        {
            try
            {
                var ruta = Ruta(a);
                return !File.Exists(ruta)
                    ? []
                    : JsonSerializer.Deserialize<List<CrmCobroDTO>>(File.ReadAllText(ruta), Json) ?? [];
            }
            catch (Exception ex) when (ex is not IOException and not UnauthorizedAccessException)
            {
                Comunes.MyLogger.logger.Warning(ex, "[CRM-Cobros] No se pudieron leer los cobros de {Alias}", a);
                return [];
            }
        });

    static void Guardar(string alias, List<CrmCobroDTO> lista)
    {
        try
        {
            var ruta = Ruta(alias);
            Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
            File.WriteAllText(ruta + ".tmp", JsonSerializer.Serialize(lista, Json));
            // The JSON is written to a side file first and then moved over the real one, so a
            // failure mid-write never leaves a half-written history; the move replaces the
            // previous file.
            File.Move(ruta + ".tmp", ruta, overwrite: true);
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Warning(ex, "[CRM-Cobros] No se pudieron guardar los cobros de {Alias}", alias);
        }
    }

    //? El archivo tiene que quedar directamente en la carpeta "mercadopago": un alias que lo saque de ahí no vale.
    static string Ruta(string alias)
    {
        var dir = Path.GetFullPath(Path.Combine(Comunes.FuncionesComunes.PUBLIC_PATH, "mercadopago"));
        var ruta = Path.GetFullPath(Path.Combine(dir, "cobros-" + alias.Trim().ToLowerInvariant() + ".json"));
        // An alias with separators or ".." resolves outside "mercadopago" and throws here. Cargar
        // catches that and yields an empty list; Guardar catches it and only logs.
        if (!string.Equals(Path.GetDirectoryName(ruta), dir, StringComparison.Ordinal))
            throw new ArgumentException("Alias no válido para el archivo de cobros", nameof(alias));
        return ruta;
    }
}
