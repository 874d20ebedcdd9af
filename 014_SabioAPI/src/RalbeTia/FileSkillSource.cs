using Microsoft.AspNetCore.Hosting;
using RalbeTia.Sdk.Skills;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Carga la cartería de skills desde ficheros .md. Al arrancar lee los
/// ficheros una sola vez y deja la lista
/// lista: el bucle pregunta qué ofrecer en cada vuelta, y releer los ficheros
/// en cada una sería trabajo sin sentido.
///
/// Agregar un proceso es agregar un fichero a RalbeTia/Skills, sin tocar C#.
/// </summary>
public sealed class FileSkillSource : ISkillSource
{
    private const string Carpeta = "RalbeTia/Skills";

    private readonly IReadOnlyList<SkillDescriptor> _skills;

    public FileSkillSource(IWebHostEnvironment environment)
    {
        // The build output folder is tried before the content root. If neither folder exists, no
        // skills are loaded.
        var carpeta = new[]
        {
            Path.Combine(AppContext.BaseDirectory, Carpeta),
            Path.Combine(environment.ContentRootPath, Carpeta),
        }.FirstOrDefault(Directory.Exists);

        // El orden alfabético deja el catálogo igual entre despliegues: el
        // agente ve siempre los procesos en el mismo lugar.
        _skills = carpeta is null
            ? new List<SkillDescriptor>()
            : Directory.GetFiles(carpeta, "*.md")
                .Order(StringComparer.Ordinal)
                .Select(Leer)
                .OfType<SkillDescriptor>()
                .ToList();
    }

    /// <summary>
    /// The list is fixed at construction; new files need a restart.
    /// </summary>
    public IReadOnlyList<SkillDescriptor> Skills() => _skills;

    // Cabecera YAML simple: una línea por campo. No sale de esto.
    private static SkillDescriptor? Leer(string ruta)
    {
        var lineas = File.ReadAllLines(ruta);
        // Needs at least an opening "---", one field line and a closing line; otherwise the file
        // is ignored.
        if (lineas.Length < 3 || lineas[0].Trim() != "---")
        {
            return null;
        }

        // The search for the closing "---" starts at index 1 so the opening line is not found
        // again.
        var fin = Array.FindIndex(lineas, 1, l => l.Trim() == "---");
        if (fin < 0)
        {
            return null;
        }

        // Splits at the first colon only, so values may contain colons. A repeated key makes
        // ToDictionary throw and fails construction.
        var cabecera = lineas[1..fin]
            .Select(l => l.Split(':', 2))
            .Where(p => p.Length == 2)
            .ToDictionary(p => p[0].Trim().ToLowerInvariant(), p => p[1].Trim(), StringComparer.Ordinal);

        string Campo(string clave) => cabecera.GetValueOrDefault(clave) ?? string.Empty;

        List<string> Lista(string valor)
            => valor.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        var id = Campo("id");
        var cuando = Campo("cuando");
        // id and cuando are required. A missing nombre falls back to the id.
        if (id.Length == 0 || cuando.Length == 0)
        {
            return null;
        }

        return new SkillDescriptor
        {
            Id = id,
            Nombre = Campo("nombre") is { Length: > 0 } nombre ? nombre : id,
            Cuando = cuando,
            Cuerpo = string.Join('\n', lineas[(fin + 1)..]).Trim(),
            Tools = Lista(Campo("herramientas")),
            Capacidades = Lista(Campo("capacidades")),
        };
    }
}
