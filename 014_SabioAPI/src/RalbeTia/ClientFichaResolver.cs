using RalbeTia.Sdk.Docs;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Dónde están las fichas de los clientes en el disco: un markdown por empresa en
/// <c>features/agents/Clientes/</c>, bajo la raíz dada, con nombre de archivo = alias y un bloque
/// de cabecera (<c>---</c>) que declara, entre otros, el <c>cuit</c>. La ruta lógica es
/// <c>Clientes/&lt;archivo&gt;</c>, la que el corpus del agente anuncia como ficha de la empresa.
/// </summary>
public static class ClientFichaResolver
{
    /// <summary>Carpeta de las fichas, relativa a la raíz.</summary>
    public const string Carpeta = "features/agents/Clientes";

    /// <summary>Prefijo lógico con el que el corpus muestra una ficha.</summary>
    public const string PrefijoLogico = "Clientes/";

    /// <summary>La ficha cuyo archivo se llama como el alias (sin importar mayúsculas); null si no hay.</summary>
    public static DocFile? Resolve(string? alias, string raiz)
    {
        if (string.IsNullOrWhiteSpace(alias)) return null;
        var buscado = alias.Trim();
        return ResolveAll(raiz).FirstOrDefault(f =>
            string.Equals(Path.GetFileNameWithoutExtension(f.FullPath), buscado, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>La ficha cuya cabecera declara ese CUIT (se comparan sólo los dígitos); null si no hay.</summary>
    public static DocFile? ResolvePorCuit(string? cuit, string raiz)
    {
        var digitos = Digitos(cuit);
        if (digitos.Length == 0) return null;
        return ResolveAll(raiz).FirstOrDefault(f => Digitos(CuitDeCabecera(f.FullPath)) == digitos);
    }

    /// <summary>Todas las fichas del disco, ordenadas por ruta lógica.</summary>
    public static IReadOnlyList<DocFile> ResolveAll(string raiz)
    {
        if (string.IsNullOrWhiteSpace(raiz)) return [];
        var carpeta = Path.Combine(raiz, Carpeta);
        if (!Directory.Exists(carpeta)) return [];
        return Directory.EnumerateFiles(carpeta, "*.md", SearchOption.TopDirectoryOnly)
            .Select(ruta => new DocFile(PrefijoLogico + Path.GetFileName(ruta), ruta))
            .OrderBy(f => f.LogicalPath, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>La clave con que se comparan un nombre de ficha y lo que se busca: minúsculas, sin tildes y
    /// sólo letras y dígitos; null si no queda nada.</summary>
    public static string? Clave(string? texto)
    {
        var clave = new string((texto ?? string.Empty).Normalize(System.Text.NormalizationForm.FormD)
            .Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        return clave.Length == 0 ? null : clave;
    }

    /// <summary>Los dígitos del CUIT que declara la cabecera de la ficha (vacío si no lo declara).</summary>
    public static string Cuit(string ruta) => Digitos(CuitDeCabecera(ruta));

    /// <summary>El valor de <c>cuit:</c> del bloque de cabecera, o null si no lo declara.</summary>
    private static string? CuitDeCabecera(string ruta)
    {
        try
        {
            var lineas = File.ReadLines(ruta).Take(120).ToList();
            if (lineas.Count == 0 || lineas[0].Trim() != "---") return null;
            foreach (var linea in lineas.Skip(1))
            {
                if (linea.Trim() == "---") break;
                var dosPuntos = linea.IndexOf(':');
                if (dosPuntos > 0 && linea[..dosPuntos].Trim().Equals("cuit", StringComparison.OrdinalIgnoreCase))
                    return linea[(dosPuntos + 1)..].Trim().Trim('"', '\'');
            }
        }
        catch (IOException)
        {
        }
        return null;
    }

    private static string Digitos(string? texto) => new((texto ?? string.Empty).Where(char.IsDigit).ToArray());
}
