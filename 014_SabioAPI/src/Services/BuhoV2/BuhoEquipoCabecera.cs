using System.Text;

namespace SabioAPI.Services.BuhoV2;

/// <summary>
/// Cabecera compuesta <c>X-Buho-Equipo</c> que la app envía en cada petición, p. ej.
/// <c>id=abc123; nombre=Tablet Norte; modelo=Pixel 6; version=13.18.1; bateria=87; cargando=0; red=wifi; senal=3; cola=0</c>.
/// </summary>
/// <param name="Id">Identificador del equipo (6 a 16 caracteres seguros, normalmente el UUID corto).</param>
/// <param name="Nombre">Nombre amigable del equipo mostrado en los registros.</param>
/// <param name="Modelo">Modelo del dispositivo, si lo reportó.</param>
/// <param name="Version">Versión de la aplicación Búho.</param>
/// <param name="So">Sistema operativo y versión.</param>
/// <param name="Lector">Lector asignado a la sesión.</param>
/// <param name="Bateria">Porcentaje de batería (0-100).</param>
/// <param name="Cargando">Indica si el equipo estaba cargando.</param>
/// <param name="Red">Tipo de red (wifi, datos, cable, sin-red, otra).</param>
/// <param name="Senal">Intensidad de señal (0-4).</param>
/// <param name="Cola">Profundidad de la cola local del cliente.</param>
public sealed record BuhoEquipoCabecera(
    string Id,
    string Nombre,
    string? Modelo,
    string? Version,
    string? So,
    string? Lector,
    int? Bateria,
    bool? Cargando,
    string? Red,
    int? Senal,
    int? Cola)
{
    /// <summary>Nombre del encabezado HTTP donde viaja la cabecera compuesta.</summary>
    public const string Encabezado = "X-Buho-Equipo";

    /// <summary>Prefijo del campo Winuse, p. ej. <c>BUHO 13.18.1</c>.</summary>
    public const string PrefijoWinuse = "BUHO ";
    private const string SeparadorWinnet = " #";
    private const int LargoWinnet = 50;
    private const int LargoWinuse = 20;
    private const int LargoNombre = 30;

    /// <summary>Id anterior del equipo si cambió (reinstalación), para reclasificar sus registros.</summary>
    public string? Antes { get; init; }

    /// <summary>Winnet compuesto a partir del nombre y el id del equipo.</summary>
    public string Winnet
    {
        get
        {
            // The name is cut so that name, " #" and id fit in 50 characters, keeping at least one
            // name character; with a 16-character id the name keeps at most 50 - 2 - 16 = 32
            // characters.
            var baseNombre = Nombre.Length + SeparadorWinnet.Length + Id.Length > LargoWinnet
                ? Nombre[..Math.Max(1, LargoWinnet - SeparadorWinnet.Length - Id.Length)]
                : Nombre;
            return baseNombre + SeparadorWinnet + Id;
        }
    }

    /// <summary>Winuse compuesto por <c>BUHO</c> y la versión de la aplicación.</summary>
    public string Winuse
    {
        get
        {
            var txt = PrefijoWinuse + (string.IsNullOrWhiteSpace(Version) ? "?" : Version);
            // "BUHO " takes 5 of the 20 characters, leaving 15 for the version.
            return txt.Length <= LargoWinuse ? txt : txt[..LargoWinuse];
        }
    }

    /// <summary>Lee la cabecera compuesta desde una petición HTTP.</summary>
    /// <returns>La cabecera, o null si el encabezado no existe o está mal formado.</returns>
    public static BuhoEquipoCabecera? Leer(Microsoft.AspNetCore.Http.HttpRequest request)
    {
        if (request is null || !request.Headers.TryGetValue(Encabezado, out var valor))
        {
            return null;
        }

        return Leer(valor.ToString());
    }

    /// <summary>Lee la cabecera compuesta a partir de su valor textual.</summary>
    /// <returns>La cabecera, o null si está vacía o no cumple el formato.</returns>
    public static BuhoEquipoCabecera? Leer(string? valor)
    {
        // Oversized values are rejected before splitting, so parsing work stays bounded.
        if (string.IsNullOrWhiteSpace(valor) || valor.Length > 2000)
        {
            return null;
        }

        var dic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var para in valor.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var eq = para.IndexOf('=');
            // Pairs with no '=' or with '=' first, meaning an empty key, are ignored.
            if (eq <= 0)
            {
                continue;
            }

            string val;
            try
            {
                // '+' becomes a space before unescaping, as in form encoding, so a literal plus
                // must arrive as %2B; a pair whose escape is rejected is skipped alone.
                val = Uri.UnescapeDataString(para[(eq + 1)..].Replace('+', ' '));
            }
            catch (UriFormatException)
            {
                continue;
            }

            // Keys compare case-insensitively and a repeated key keeps its last value; every value
            // is cleaned and capped at 60 characters before any field-specific limit.
            dic[para[..eq].Trim()] = Limpiar(val, 60);
        }

        // The id is lowercased before validation, so "ABC123" is accepted and stored as "abc123".
        var id = dic.GetValueOrDefault("id")?.ToLowerInvariant() ?? string.Empty;
        if (!IdValido(id))
        {
            return null;
        }

        var antes = dic.GetValueOrDefault("antes")?.ToLowerInvariant();
        var modelo = Vacio(dic.GetValueOrDefault("modelo"));
        var nombre = Limpiar(dic.GetValueOrDefault("nombre") ?? string.Empty, LargoNombre);
        if (nombre.Length == 0)
        {
            var baseApodo = modelo ?? "Equipo";
            var basePad = baseApodo.Length > LargoWinuse ? baseApodo[..LargoWinuse] : baseApodo;
            // IdValido has already required at least 6 characters, so taking the first 4 cannot
            // fail; model "Pixel 6" with id "abc123" gives "Pixel 6-ABC1".
            nombre = basePad + "-" + id[..4].ToUpperInvariant();
        }

        return new BuhoEquipoCabecera(
            Id: id,
            Nombre: nombre,
            Modelo: modelo,
            Version: Vacio(dic.GetValueOrDefault("version")),
            So: Vacio(dic.GetValueOrDefault("so")),
            Lector: Vacio(dic.GetValueOrDefault("lector")),
            Bateria: Entero(dic.GetValueOrDefault("bateria"), 0, 100),
            Cargando: dic.GetValueOrDefault("cargando") is { } cg ? cg is "1" or "true" or "si" : (bool?)null,
            Red: NormalizarRed(dic.GetValueOrDefault("red")),
            Senal: Entero(dic.GetValueOrDefault("senal"), 0, 4),
            Cola: Entero(dic.GetValueOrDefault("cola"), 0, 99999))
        {
            // The previous id is kept only when it is valid and differs from the current one.
            Antes = antes is not null && antes != id && IdValido(antes) ? antes : null
        };
    }

    /// <summary>Indica si el id cumple el formato esperado (6-16 caracteres minúsculos alfanuméricos).</summary>
    public static bool IdValido(string? id)
    {
        return id is { Length: >= 6 and <= 16 } && id.All(c =>
            c is >= 'a' and <= 'z' or >= '0' and <= '9');
    }

    /// <summary>Reconstruye el id (texto tras el último separador del Winnet) y el nombre del Winnet, o null si no se puede.</summary>
    public static (string Id, string Nombre)? DeLogs(string? winuse, string? winnet)
    {
        if (winuse is null || !winuse.StartsWith(PrefijoWinuse, StringComparison.Ordinal) || string.IsNullOrWhiteSpace(winnet))
        {
            return null;
        }

        var n = winnet.Trim();
        // The last separator is used because the name may itself contain " #", while a valid id
        // cannot.
        var sep = n.LastIndexOf(SeparadorWinnet, StringComparison.Ordinal);
        if (sep < 0)
        {
            return null;
        }

        var id = n[(sep + SeparadorWinnet.Length)..].Trim();
        return id.Length == 0 ? null : (id, n[..sep].Trim());
    }

    /// <summary>Versión de la aplicación embebida en el campo Winuse.</summary>
    public static string? VersionDeLogs(string? winuse)
    {
        // A missing version was written as "?", so reading "BUHO ?" gives "?" and not null.
        return winuse is not null && winuse.StartsWith(PrefijoWinuse, StringComparison.Ordinal)
            ? Vacio(winuse[PrefijoWinuse.Length..].Trim())
            : null;
    }

    private static string Limpiar(string texto, int largo)
    {
        var sb = new StringBuilder(texto.Length);
        // FormC composes accents first, so "é" counts as one character when trimming to length.
        foreach (var c in texto.Normalize(NormalizationForm.FormC))
        {
            if (char.IsControl(c))
            {
                continue;
            }

            if (char.IsWhiteSpace(c))
            {
                // Whitespace runs collapse to one space, and leading whitespace is dropped.
                if (sb.Length > 0 && sb[^1] != ' ')
                {
                    sb.Append(' ');
                }
            }
            else
            {
                sb.Append(c);
            }
        }

        var limpio = sb.ToString().Trim();
        // Trimming again after the cut keeps a space from being left at the end.
        return limpio.Length <= largo ? limpio : limpio[..largo].Trim();
    }

    private static string? Vacio(string? texto)
    {
        return string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();
    }

    private static int? Entero(string? texto, int min, int max)
    {
        // Out-of-range numbers are clamped, not rejected; bateria=150 gives 100, and text that is
        // not an integer gives null.
        return int.TryParse(texto, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n)
            ? Math.Clamp(n, min, max)
            : null;
    }

    private static string? NormalizarRed(string? texto)
    {
        // Any unrecognised network name becomes "otra", while an absent or blank one stays null.
        return texto?.Trim().ToLowerInvariant() switch
        {
            "wifi" or "wi-fi" => "wifi",
            "datos" or "movil" or "móvil" or "celular" => "datos",
            "cable" or "ethernet" => "cable",
            "sin-red" or "ninguna" or "no" => "sin-red",
            "" or null => null,
            _ => "otra"
        };
    }
}
