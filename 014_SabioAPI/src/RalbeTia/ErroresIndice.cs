using Comunes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SabioAPI.RalbeTia;

// Búsqueda de errores exactos en el índice del código de la app.
// Lee Docs/Errores/errores-indice.json y las notas de Docs/Agente/ErroresConocidos.md
// la primera vez que hacen falta. El agente lo consulta cuando el usuario pega un
// pedazo de texto que puede ser un error real de la aplicación.
//
// Búsqueda sin embeddings: primero por piezas exactas del mensaje; si no hay, por la
// rareza (IDF) de las palabras que el mensaje comparte con cada entrada. El umbral es
// sobre esa relevancia ponderada, no sobre fracciones de cobertura.
public sealed class ErroresIndice
{
    // Una entrada del índice. Claves cortas en el JSON.
    public sealed class Entrada
    {
        [JsonPropertyName("m")]
        public string? Metodo { get; init; }
        [JsonPropertyName("k")]
        public string Tipo { get; init; } = "";
        [JsonPropertyName("t")]
        public string Texto { get; init; } = "";
        [JsonPropertyName("f")]
        public string Archivo { get; init; } = "";
        [JsonPropertyName("l")]
        public int Linea { get; init; }
        [JsonPropertyName("c")]
        public string Contexto { get; init; } = "";

        // Calculado al cargar: la Texto se descompone en piezas separadas por «…» y cada
        // pieza se normaliza (minúsculas, sin acentos, solo letras/dígitos/espacios).
        [JsonIgnore]
        public string[] Piezas { get; set; } = [];
        [JsonIgnore]
        public string Normalizado { get; set; } = "";
    }

    public sealed record Coincidencia(Entrada Entrada, double Puntaje);

    private const int MinimoCoincidente = 10;

    private sealed class Archivo
    {
        [JsonPropertyName("items")]
        public List<Entrada> Items { get; init; } = [];
    }

    private readonly Lazy<IReadOnlyList<Entrada>> _entradas;
    private readonly Lazy<Dictionary<string, double>> _rareza;
    private readonly Lazy<IReadOnlyList<(string Titulo, string Grupo, string Contenido)>> _notas;

    public ErroresIndice()
    {
        var docs = Path.Combine(AppContext.BaseDirectory, "SabioIA", "Docs");
        // Solo se carga si hace falta.
        _entradas = new Lazy<IReadOnlyList<Entrada>>(
            () => CargarIndice(Path.Combine(docs, "Errores", "errores-indice.json")));
        // Rareza (IDF) de cada palabra del índice: log(N / frecuencia). Las palabras
        // comunes a muchos errores casi no pesan; las que aparecen en pocos, mucho.
        _rareza = new Lazy<Dictionary<string, double>>(() => Rareza(_entradas.Value));
        _notas = new Lazy<IReadOnlyList<(string, string, string)>>(
            () => CargarNotas(Path.Combine(docs, "Agente", "ErroresConocidos.md")));
    }

    /// <summary>
    /// Reading this property triggers the index load.
    /// </summary>
    public bool Disponible => _entradas.Value.Count > 0;

    public IReadOnlyList<Coincidencia> Buscar(string mensaje, int maximo)
    {
        var usuario = Normalizar(mensaje);
        // Messages that normalize to fewer than 4 characters match nothing.
        if (usuario.Length < 4)
        {
            return [];
        }
        var palabrasUsuario = Palabras(usuario); // palabras de 4 o más caracteres
        var rareza = _rareza.Value;

        var encontrados = new List<Coincidencia>();
        foreach (var entrada in _entradas.Value)
        {
            var puntaje = Puntuar(entrada, usuario, palabrasUsuario, rareza);
            // A zero score means the entry is excluded, not ranked last.
            if (puntaje > 0)
            {
                encontrados.Add(new Coincidencia(entrada, puntaje));
            }
        }
        return encontrados
            .OrderByDescending(c => c.Puntaje)
            // Desempate: a igual puntaje, las de throw/strErr arriba de las de api,
            // y éstas arriba del resto.
            .ThenBy(c => Prioridad(c.Entrada.Tipo))
            .Take(maximo)
            .ToList();
    }

    // Puntúa un candidato del índice. Devuelve 0 si no corresponde.
    //
    // Excluyentes, por orden:
    //   1) Piezas del candidato contenidas en el mensaje del usuario. Puntaje
    //      gobernado por la cobertura de esas piezas.
    //   2) El mensaje del usuario está contenido en el candidato (el usuario pegó
    //      parte del error).
    //   3) Si no, relevancia por rareza de las palabras en común: hacen falta al
    //      menos tres y que pesen lo bastante frente al peso total del mensaje.
    private static double Puntuar(
        Entrada e,
        string usuario,
        HashSet<string> palabrasUsuario,
        Dictionary<string, double> rareza)
    {
        // The total counts only the surviving pieces, so the coverage ratio below never exceeds 1.
        var piezasTotal = e.Piezas.Sum(p => p.Length);
        if (piezasTotal == 0)
        {
            return 0;
        }

        // 1) Piezas del candidato que aparecen en el mensaje.
        var piezasCoincidentes = e.Piezas.Where(p => usuario.Contains(p, StringComparison.Ordinal)).Sum(p => p.Length);
        // Below 10 matching characters, piece hits are ignored and branches 2 and 3 still get a
        // chance.
        if (piezasCoincidentes >= MinimoCoincidente)
        {
            // The score is the covered fraction of the pieces, scaled down until 25 matching
            // characters are reached. For example, 20 of 40 characters gives 20/40 × min(1, 20/25)
            // = 0.5 × 0.8 = 0.4, so short matches rank below long ones even at full coverage.
            return (double)piezasCoincidentes / piezasTotal * Math.Min(1, piezasCoincidentes / 25.0);
        }

        // 2) El mensaje está dentro del candidato.
        if (usuario.Length >= 12 && e.Normalizado.Contains(usuario, StringComparison.Ordinal))
        {
            // This gives a range from 0.6 up to 0.9. A 20-character message inside an 80-character
            // entry scores 0.6 + 0.3 × 20/80 = 0.675.
            return 0.6 + 0.3 * usuario.Length / e.Normalizado.Length;
        }

        var trigramasEntrada = Palabras(e.Normalizado);

        var comunes = palabrasUsuario.Where(trigramasEntrada.Contains).ToList();
        // Pocas palabras en común no bastan.
        if (comunes.Count < 3)
        {
            return 0;
        }
        // Relevancia: peso de las palabras comunes frente al peso total del mensaje.
        var total = palabrasUsuario.Where(rareza.ContainsKey).Sum(t => rareza[t]);
        // Words missing from the index count in neither sum. A word found in every entry weighs
        // log(1) = 0, so it adds nothing to either side.
        var relevancia = total <= 0 ? 0 : comunes.Sum(t => rareza.GetValueOrDefault(t)) / total;

        // 3) Umbral sobre la relevancia.
        if (relevancia < 0.55)
        {
            return 0;
        }
        // The word-based score tops out at 0.6, so it never outranks a containment match from
        // branch 2.
        return 0.6 * relevancia;
    }

    // Pesos IDF de la colección: cada palabra cuenta una vez por entrada.
    private static Dictionary<string, double> Rareza(IReadOnlyList<Entrada> entradas)
    {
        var frecuencia = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var e in entradas)
        {
            foreach (var t in Palabras(e.Normalizado))
            {
                frecuencia[t] = frecuencia.GetValueOrDefault(t) + 1;
            }
        }
        // This keeps the numerator at least 1 when the collection is empty.
        var n = Math.Max(1, entradas.Count);
        // With N = 100 entries, a word found in 5 entries weighs log(100/5) ≈ 3.0, and one found
        // in 50 weighs log(2) ≈ 0.69.
        return frecuencia.ToDictionary(kv => kv.Key, kv => Math.Log(n / (double)kv.Value), StringComparer.Ordinal);
    }

    private static int Prioridad(string tipo)
    {
        return tipo switch
        {
            "throw" or "strErr" => 0,
            "api" => 1,
            _ => 2
        };
    }

    private static IReadOnlyList<Entrada> CargarIndice(string ruta)
    {
        if (!File.Exists(ruta))
        {
            return [];
        }
        try
        {
            // Any read or parse failure is logged and leaves an empty index, so Disponible becomes
            // false.
            var archivo = JsonSerializer.Deserialize<Archivo>(File.ReadAllText(ruta, Encoding.UTF8));
            var entradas = archivo?.Items ?? [];
            foreach (var e in entradas)
            {
                // Pieces shorter than 4 characters are dropped. An entry can therefore end up with
                // no pieces, and Puntuar then gives it 0.
                e.Piezas = e.Texto.Split('…')
                    .Select(Normalizar)
                    .Where(p => p.Length >= 4)
                    .ToArray();
                // The ellipsis becomes a space so the words on either side of it are not glued
                // into one word.
                e.Normalizado = Normalizar(e.Texto.Replace('…', ' '));
            }
            return entradas;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "ErroresIndice: no se pudo leer {Ruta}", ruta);
            return [];
        }
    }

    private static IReadOnlyList<(string Titulo, string Grupo, string Contenido)> CargarNotas(string ruta)
    {
        if (!File.Exists(ruta))
        {
            return [];
        }
        // Cada cabecera «## Título» abre una nota: título, título normalizado y cuerpo.
        var notas = new List<(string, string, string)>();
        string? titulo = null;
        var cuerpo = new StringBuilder();
        // El sentinela «## » al final cierra siempre la última nota.
        foreach (var fila in File.ReadAllLines(ruta, Encoding.UTF8).Append("## "))
        {
            if (fila.StartsWith("## ", StringComparison.Ordinal))
            {
                // Lines before the first header belong to no note and are discarded.
                if (titulo != null)
                {
                    notas.Add((titulo, Normalizar(titulo), cuerpo.ToString().Trim()));
                }
                // The slice is valid because the line is known to start with "## ".
                titulo = fila[3..].Trim();
                cuerpo.Clear();
            }
            else if (titulo != null)
            {
                cuerpo.AppendLine(fila);
            }
        }
        return notas;
    }

    // Minúsculas, sin acentos; los no alfanuméricos pasan a espacio y los espacios
    // repetidos se colapsan.
    internal static string Normalizar(string texto)
    {
        var sb = new StringBuilder();
        // FormD splits accented letters into a base letter plus combining marks, and the marks are
        // dropped below.
        var formdescompuesto = (texto ?? string.Empty).Normalize(NormalizationForm.FormD);
        foreach (var c in formdescompuesto)
        {
            if (char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
            }
        }
        // Collapsing to single spaces keeps the ordinal Contains checks aligned with the index
        // text, which is normalized the same way.
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    private static HashSet<string> Palabras(string normalizado) =>
        [.. normalizado.Split(' ').Where(p => p.Length >= 4)];

    // Notas cuyo título normalizado (de 6 o más caracteres) aparece dentro del mensaje.
    public IReadOnlyList<(string Titulo, string Contenido)> Notas(string mensaje)
    {
        string usuario = Normalizar(mensaje)!;
        return _notas.Value
            .Where(n => n.Grupo.Length >= 6 && usuario.Contains(n.Grupo, StringComparison.Ordinal))
            .Select(n => (n.Titulo, n.Contenido))
            .ToList();
    }
}
