using System.Globalization;
using System.Text.Json;

namespace SabioAPI.RalbeTia.Consumo;

/// <summary>
/// Consumo de IA de cada persona, por mes: el gasto en dólares y las consultas, además de en qué
/// función se hizo (chat, mail, agente, línea, mcp...). Se calcula leyendo los .jsonl del mes y queda
/// en memoria; de cada archivo solo se leen las líneas que se agregaron desde la última lectura.
/// </summary>
/// <remarks>
/// La función de cada llamada sale del <c>sessionId</c>. Los <c>especialistas</c> ya vienen con sus
/// tokens, así que se restan al total y se cobran cada uno con su modelo. Un mensaje de correo suma
/// al total y además a lo de correo; si el usuario es un número, se anota como "#&lt;id&gt;".
/// </remarks>
public sealed class ConsumoIaMensual
{
    /// <summary>Lo que gastó una persona: total, correo, lo de cada día y su última consulta.</summary>
    public sealed record ConsumoUsuario(
        string Usuario,
        decimal Usd,
        int Consultas,
        decimal UsdMail,
        int ConsultasMail,
        decimal[] PorDia,
        DateTimeOffset? Ultima);

    /// <summary>A quién, en qué función (mail, linea, agente, chat...) y cuánto.</summary>
    public sealed record ConsumoConClave(
        string Alias,
        string Clave,
        string Funcion,
        ConsumoUsuario Consumo);

    private sealed class Acumulado
    {
        /// <summary>
        /// One slot per possible day of a month, where day 1 is index 0.
        /// </summary>
        public Acumulado(string usuario) { Usuario = usuario; PorDia = new decimal[31]; }
        public string Usuario { get; }
        public decimal Usd, UsdMail;
        public int Consultas, ConsultasMail;
        public readonly decimal[] PorDia;
        public DateTimeOffset? Ultima;

        public ConsumoUsuario Foto() => new(
            Usuario, Usd, Consultas, UsdMail, ConsultasMail, (decimal[])PorDia.Clone(), Ultima);

        public void Sumar(decimal usd, bool esMail, int dia, DateTimeOffset? cuando)
        {
            Usd += usd;
            Consultas++;
            if (esMail) { UsdMail += usd; ConsultasMail++; }
            // Days outside 1..31 still count toward the totals but not toward any day.
            if (dia is >= 1 and <= 31) PorDia[dia - 1] += usd;
            if (cuando is { } c && (Ultima is null || c > Ultima.Value)) Ultima = c;
        }
    }

    private sealed class Suma
    {
        public Suma(string usuario) => Usuario = usuario;
        public string Usuario { get; }
        public decimal Usd, UsdMail;
        public int Consultas, ConsultasMail;
        public DateTimeOffset? Ultima;

        public void Sumar(decimal usd, bool esMail, DateTimeOffset? cuando)
        {
            Usd += usd;
            Consultas++;
            if (esMail) { UsdMail += usd; ConsultasMail++; }
            if (cuando is { } c && (Ultima is null || c > Ultima.Value)) Ultima = c;
        }

        public void Juntar(Suma otra)
        {
            Usd += otra.Usd;
            Consultas += otra.Consultas;
            UsdMail += otra.UsdMail;
            ConsultasMail += otra.ConsultasMail;
            // A merge keeps the latest Ultima of the two, and null never overwrites a value.
            if (otra.Ultima is { } c && (Ultima is null || c > Ultima.Value)) Ultima = c;
        }
    }

    private readonly object _lock = new();
    private readonly Dictionary<string, long> _leido = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Dictionary<string, Dictionary<string, Acumulado>>> _meses =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, Dictionary<string, Dictionary<string, Acumulado>>> _funciones =
        new(StringComparer.Ordinal);
    // Todo lo sumado por día (alias + clave + función + usuario), para cortar por días.
    private readonly Dictionary<DateOnly, Dictionary<(string, string, string, string), Suma>> _claves =
        [];
    private string _carpeta;

    public ConsumoIaMensual(string carpeta) => _carpeta = carpeta;

    /// <summary>
    /// Consumo por usuario de todo el mes, con lo de cada día.
    /// </summary>
    public IReadOnlyList<ConsumoUsuario> DeEmpresa(string alias, DateOnly mes)
    {
        // The month key "yyyy-MM" matches both the dictionary keys and the file name prefix, so
        // the format must stay identical in every method.
        var key = mes.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        // All dictionaries and read offsets are guarded by this one lock, and Refrescar mutates
        // them, so it must run inside it.
        lock (_lock)
        {
            Refrescar(key);
            // Foto copies the per-day array, so later sums do not change lists already returned.
            return _meses.TryGetValue(key, out var usuarios)
                && usuarios.TryGetValue(alias.Trim(), out var personas)
                ? personas.Values.Select(a => a.Foto()).ToList()
                : [];
        }
    }

    /// <summary>
    /// En qué función se gastó y cuántas consultas, de todo el mes.
    /// </summary>
    public IReadOnlyList<(string Funcion, decimal Usd, int Consultas)> PorFuncion(
        string alias, DateOnly mes)
    {
        var key = mes.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        lock (_lock)
        {
            Refrescar(key);
            return _funciones.TryGetValue(key, out var usuarios)
                && usuarios.TryGetValue(alias.Trim(), out var funciones)
                ? funciones.Select(kv => (kv.Key, kv.Value.Usd, kv.Value.Consultas)).ToList()
                : [];
        }
    }

    /// <summary>
    /// Consumo por empresa, clave, función y usuario, de <paramref name="desde"/> a
    /// <paramref name="hasta"/>, con lo de cada día.
    /// </summary>
    public IReadOnlyList<ConsumoConClave> PorClave(DateOnly desde, DateOnly hasta)
    {
        // Both ends count, so desde == hasta gives 1 day, and a reversed range gives zero or less
        // and returns empty.
        var dias = hasta.DayNumber - desde.DayNumber + 1;
        if (dias <= 0) return [];

        var suma = new Dictionary<(string, string, string, string), (Suma Usuario, decimal[] PorDia)>();

        lock (_lock)
        {
            // Starts on the first of desde's month so every month touching the range is refreshed,
            // e.g. Jan 31 to Feb 2 refreshes "…-01" and "…-02", then Mar 1 is past hasta.
            for (var d = new DateOnly(desde.Year, desde.Month, 1); d <= hasta; d = d.AddMonths(1))
                Refrescar(d.ToString("yyyy-MM", CultureInfo.InvariantCulture));

            for (var d = desde; d <= hasta; d = d.AddDays(1))
            {
                if (!_claves.TryGetValue(d, out var clave)) continue;
                foreach (var ((alias, c, funcion, usuario), usado) in clave)
                {
                    if (!suma.TryGetValue((alias, c, funcion, usuario), out var fila))
                        suma[(alias, c, funcion, usuario)] = (fila = (new Suma(usado.Usuario), new decimal[dias]));
                    fila.Usuario.Juntar(usado);
                    // Day offset from desde, so index 0 is desde and the last index is dias - 1.
                    fila.PorDia[d.DayNumber - desde.DayNumber] += usado.Usd;
                }
            }
        }

        return suma
            .Select(kv => new ConsumoConClave(kv.Key.Item1, kv.Key.Item2, kv.Key.Item3,
                new ConsumoUsuario(kv.Value.Usuario.Usuario, kv.Value.Usuario.Usd,
                    kv.Value.Usuario.Consultas, kv.Value.Usuario.UsdMail, kv.Value.Usuario.ConsultasMail,
                    kv.Value.PorDia, kv.Value.Usuario.Ultima)))
            .ToList();
    }

    /// <summary>
    /// La función de la que viene una llamada, según el prefijo de su sessionId; lo demás es chat.
    /// </summary>
    public static string Funcion(string? sessionId)
    {
        var id = sessionId ?? "";
        // Prefixes are tested in this order with ordinal case, and a null or unmatched sessionId
        // counts as chat.
        return id switch
        {
            _ when id.StartsWith("mail:", StringComparison.Ordinal) => "mail",
            _ when id.StartsWith("linea-", StringComparison.Ordinal) => "linea",
            _ when id.StartsWith("crm-agente-", StringComparison.Ordinal) => "agente",
            _ when id.StartsWith("landing-", StringComparison.Ordinal) => "landing",
            _ when id.StartsWith("whatsapp-", StringComparison.Ordinal) => "whatsapp",
            _ when id.StartsWith("mcp:", StringComparison.Ordinal) => "mcp",
            _ => "chat"
        };
    }

    private void Refrescar(string mes)
    {
        if (!Directory.Exists(_carpeta)) return;
        // The pattern can match other names, so only files whose name parses exactly as yyyy-MM-dd
        // are summed.
        foreach (var arch in Directory.EnumerateFiles(_carpeta, mes + "-*.jsonl"))
        {
            if (!DateOnly.TryParseExact(Path.GetFileNameWithoutExtension(arch), "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var dia))
                continue;
            try { LeerNuevo(arch, mes, dia); }
            catch (IOException x) { Comunes.MyLogger.logger.Warning(x, "Consumo de IA: no se pudo leer {Archivo}", arch); }
        }
    }

    private void LeerNuevo(string path, string mes, DateOnly dia)
    {
        var desde = _leido.GetValueOrDefault(path);
        // Sharing write and delete lets the logger keep appending while this reads.
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (f.Length <= desde) return;                        // nada nuevo desde lo ya leído
        f.Seek(desde, SeekOrigin.Begin);
        var buffer = new byte[f.Length - desde];
        f.ReadExactly(buffer);

        // Only complete lines are consumed, and the offset stops after the last newline, so a
        // half-written line is read again once it is finished. For example, with desde 100, length
        // 250 and the last newline at buffer index 119, the offset becomes 220 and bytes 220 to
        // 249 wait for the next read.
        var fin = Array.LastIndexOf(buffer, (byte)'\n');
        if (fin < 0) return;                                  // todavía no hay una línea entera
        foreach (var linea in System.Text.Encoding.UTF8.GetString(buffer, 0, fin + 1).Split('\n'))
            if (!string.IsNullOrWhiteSpace(linea)) Sumar(linea, mes, dia);
        _leido[path] = desde + fin + 1;
    }

    private void Sumar(string linea, string mes, DateOnly dia)
    {
        JsonDocument doc;
        // Malformed lines are dropped silently, yet the offset still moves past them, so they are
        // never retried.
        try { doc = JsonDocument.Parse(linea); }
        catch (JsonException) { return; }

        using (doc)
        {
            var r = doc.RootElement;
            var alias = Texto(r, "alias");
            var usuario = Texto(r, "usuario");
            if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(usuario)) return;

            var funcion = Funcion(Texto(r, "sessionId"));
            var esMail = funcion == "mail";
            // En el correo, el usuario que interesa es el número del cliente.
            if (esMail && int.TryParse(usuario, NumberStyles.None, CultureInfo.InvariantCulture, out var cliente))
                usuario = $"#{cliente}";

            var entrada = Entero(r, "tokensEntrada");
            var cacheados = Entero(r, "tokensCacheados");
            var salida = Entero(r, "tokensSalida");
            var escritosCache = Entero(r, "tokensEscritosCache");
            var escritosCache1h = Entero(r, "tokensEscritosCache1h");
            var usd = 0m;

            // Specialist tokens are already included in the top-level counts. Each one is priced
            // with its own model, falling back to the top-level model, and then removed from the
            // totals, so nothing is charged twice.
            if (r.TryGetProperty("especialistas", out var lista) && lista.ValueKind == JsonValueKind.Array)
                foreach (var espe in lista.EnumerateArray())
                {
                    var e = Entero(espe, "tokensEntrada");
                    var c = Entero(espe, "tokensCacheados");
                    var s = Entero(espe, "tokensSalida");
                    var w = Entero(espe, "tokensEscritosCache");
                    var w1 = Entero(espe, "tokensEscritosCache1h");
                    entrada -= e; cacheados -= c; salida -= s;
                    escritosCache -= w; escritosCache1h -= w1;
                    usd += PreciosIa.Usd(Texto(espe, "modelo") ?? Texto(r, "modelo"), e, c, s, w, w1);
                }
            // The clamps keep the remainder from going negative when specialists report more than
            // the total. For example, 1000 input tokens minus specialists with 300 prices 700 at
            // the main model, and minus 1200 prices 0.
            usd += PreciosIa.Usd(
                Texto(r, "modelo"),
                Math.Max(0, entrada), Math.Max(0, cacheados), Math.Max(0, salida),
                Math.Max(0, escritosCache), Math.Max(0, escritosCache1h));

            // Month, alias and user are matched without regard to case, so "Ana" and "ana" add to
            // the same Acumulado.
            if (!_meses.TryGetValue(mes, out var personas))
                _meses[mes] = personas = new Dictionary<string, Dictionary<string, Acumulado>>(
                    StringComparer.OrdinalIgnoreCase);
            if (!personas.TryGetValue(alias.Trim(), out var usuarios))
                personas[alias.Trim()] = usuarios = new Dictionary<string, Acumulado>(StringComparer.OrdinalIgnoreCase);
            if (!usuarios.TryGetValue(usuario.Trim(), out var u))
                usuarios[usuario.Trim()] = u = new Acumulado(usuario.Trim());
            var cuando = r.TryGetProperty("ts", out var ts) && ts.TryGetDateTimeOffset(out var t) ? (DateTimeOffset?)t : null;
            // The day comes from the file name, not from ts. ts only moves Ultima forward and is
            // ignored when it is missing or invalid.
            u.Sumar(usd, esMail, dia.Day, cuando);

            if (!_claves.TryGetValue(dia, out var claves))
                _claves[dia] = claves = new Dictionary<(string, string, string, string), Suma>();
            // The daily key lowercases alias and user, so the range report groups them the same
            // way the monthly totals do.
            var clave = (Alias: alias.Trim().ToLowerInvariant(),
                Clave: (Texto(r, "clave") ?? string.Empty).Trim(),
                Funcion: funcion,
                Usuario: usuario.Trim().ToLowerInvariant());
            if (!claves.TryGetValue(clave, out var c2))
                claves[clave] = c2 = new Suma(usuario.Trim());
            c2.Sumar(usd, esMail, cuando);

            if (!_funciones.TryGetValue(mes, out var porUsuario))
                _funciones[mes] = porUsuario = new Dictionary<string, Dictionary<string, Acumulado>>(
                    StringComparer.OrdinalIgnoreCase);
            if (!porUsuario.TryGetValue(alias.Trim(), out var porFuncion))
                porUsuario[alias.Trim()] = porFuncion = new Dictionary<string, Acumulado>(StringComparer.Ordinal);
            if (!porFuncion.TryGetValue(funcion, out var pf))
                porFuncion[funcion] = pf = new Acumulado(funcion);
            // Here the Acumulado is named by the function and only its Usd and Consultas are used,
            // so mail and per-day fields stay zero.
            pf.Usd += usd; pf.Consultas++;
        }
    }

    private static string? Texto(JsonElement e, string nombre)
        => e.TryGetProperty(nombre, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// A missing field, a non-number, or a value that does not fit in a long counts as 0 tokens.
    /// </summary>
    private static long Entero(JsonElement e, string nombre)
        => e.TryGetProperty(nombre, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;
}
