using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>
/// Las imágenes que trae adentro un adjunto empaquetado (Word, Excel y PowerPoint son zips, y un
/// zip suelto también): listadas en el orden en que aparecen, con el texto bajo el que están, y
/// sacadas de a una para que las mire el modelo de visión.
/// </summary>
internal static class ImagenesDeAdjunto
{
    /// <summary>Una imagen del archivo: su número (desde 1), la ruta adentro del paquete, cuánto
    /// pesa y debajo de qué texto aparece (vacío si no se sabe).</summary>
    internal sealed record Imagen(int Numero, string Ruta, long Bytes, string Donde);

    private static readonly string[] Paquetes = [".docx", ".docm", ".xlsx", ".xlsm", ".pptx", ".pptm", ".zip"];

    private static readonly Dictionary<string, string> Mimes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif",
        [".webp"] = "image/webp",
        [".bmp"] = "image/bmp",
    };

    private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>Si por la extensión el archivo puede traer imágenes adentro.</summary>
    public static bool PuedeTener(string nombre)
        => !string.IsNullOrWhiteSpace(nombre) && Paquetes.Contains(Path.GetExtension(nombre.Trim()), StringComparer.OrdinalIgnoreCase);

    /// <summary>Las imágenes del paquete en el orden del documento; vacío si no es un zip.</summary>
    public static List<Imagen> Listar(byte[] original)
    {
        var encontradas = new List<(string Ruta, long Bytes, string Donde)>();
        try
        {
            using var zip = new ZipArchive(new MemoryStream(original), ZipArchiveMode.Read);
            var entradas = zip.Entries.Where(e => Mimes.ContainsKey(Path.GetExtension(e.FullName)))
                .GroupBy(e => e.FullName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Primero las que el documento ubica (Word por párrafo, PowerPoint por diapositiva).
            foreach (var (ruta, donde) in UbicadasEnWord(zip).Concat(UbicadasEnDiapositivas(zip)))
            {
                if (entradas.TryGetValue(ruta, out var entrada) && encontradas.All(x => !x.Ruta.Equals(entrada.FullName, StringComparison.OrdinalIgnoreCase)))
                    encontradas.Add((entrada.FullName, entrada.Length, donde));
            }

            // Después las demás, en el orden del paquete.
            foreach (var entrada in zip.Entries)
            {
                if (entradas.ContainsKey(entrada.FullName)
                    && encontradas.All(x => !x.Ruta.Equals(entrada.FullName, StringComparison.OrdinalIgnoreCase)))
                    encontradas.Add((entrada.FullName, entrada.Length, string.Empty));
            }
        }
        catch (InvalidDataException)
        {
            return [];
        }

        return encontradas.Select((x, i) => new Imagen(i + 1, x.Ruta, x.Bytes, x.Donde)).ToList();
    }

    /// <summary>Los bytes de una imagen del paquete; null si no está o no se puede leer.</summary>
    public static byte[]? Contenido(byte[] original, string ruta)
    {
        try
        {
            using var zip = new ZipArchive(new MemoryStream(original), ZipArchiveMode.Read);
            var entrada = zip.GetEntry(ruta);
            if (entrada is null) return null;
            using var lector = entrada.Open();
            using var copia = new MemoryStream();
            lector.CopyTo(copia);
            return copia.ToArray();
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>El tipo de la imagen por su extensión.</summary>
    public static string Mime(string ruta)
        => Mimes.TryGetValue(Path.GetExtension(ruta ?? string.Empty), out var mime) ? mime : "application/octet-stream";

    /// <summary>Las imágenes de un Word en orden, con el último párrafo con texto que las precede.</summary>
    private static IEnumerable<(string Ruta, string Donde)> UbicadasEnWord(ZipArchive zip)
    {
        var documento = Leer(zip, "word/document.xml");
        if (documento is null) return [];
        var relaciones = Relaciones(zip, "word/_rels/document.xml.rels", "word");
        var resultado = new List<(string, string)>();
        foreach (var parrafo in documento.Descendants(W + "p"))
        {
            foreach (var blip in parrafo.Descendants(A + "blip"))
            {
                if (blip.Attribute(R + "embed")?.Value is { } id && relaciones.TryGetValue(id, out var ruta))
                    resultado.Add((ruta, UltimoTextoAntes(parrafo)));
            }
        }
        return resultado;
    }

    private static string UltimoTextoAntes(XElement parrafo)
    {
        var propio = Texto(parrafo);
        if (propio.Length > 0) return propio;
        foreach (var previo in parrafo.ElementsBeforeSelf().Reverse())
        {
            var texto = Texto(previo);
            if (texto.Length > 0) return texto;
        }
        return string.Empty;
    }

    private static string Texto(XElement elemento)
    {
        var texto = string.Concat(elemento.Descendants(W + "t").Select(t => t.Value)).Trim();
        return texto.Length > 80 ? texto[..80] + "…" : texto;
    }

    /// <summary>Las imágenes de un PowerPoint, diapositiva por diapositiva.</summary>
    private static IEnumerable<(string Ruta, string Donde)> UbicadasEnDiapositivas(ZipArchive zip)
    {
        var diapositivas = zip.Entries
            .Select(e => e.FullName)
            .Where(n => n.StartsWith("ppt/slides/slide", StringComparison.OrdinalIgnoreCase) && n.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            .Select(n => (Nombre: n, Numero: int.TryParse(Path.GetFileNameWithoutExtension(n)["slide".Length..], out var k) ? k : int.MaxValue))
            .OrderBy(x => x.Numero);
        var resultado = new List<(string, string)>();
        foreach (var (nombre, numero) in diapositivas)
        {
            var xml = Leer(zip, nombre);
            if (xml is null) continue;
            var relaciones = Relaciones(zip, $"ppt/slides/_rels/{Path.GetFileName(nombre)}.rels", "ppt/slides");
            foreach (var blip in xml.Descendants(A + "blip"))
            {
                if (blip.Attribute(R + "embed")?.Value is { } id && relaciones.TryGetValue(id, out var ruta))
                    resultado.Add((ruta, "diapositiva " + numero));
            }
        }
        return resultado;
    }

    /// <summary>Id de relación → ruta completa adentro del paquete.</summary>
    private static Dictionary<string, string> Relaciones(ZipArchive zip, string archivo, string carpeta)
    {
        var relaciones = new Dictionary<string, string>(StringComparer.Ordinal);
        var xml = Leer(zip, archivo);
        if (xml is null) return relaciones;
        foreach (var relacion in xml.Descendants(Rel + "Relationship"))
        {
            var id = relacion.Attribute("Id")?.Value;
            var destino = relacion.Attribute("Target")?.Value;
            if (id is null || destino is null) continue;
            relaciones[id] = Normalizar(destino.StartsWith('/') ? destino.TrimStart('/') : carpeta + "/" + destino);
        }
        return relaciones;
    }

    /// <summary>Resuelve los "../" de una ruta relativa del paquete.</summary>
    private static string Normalizar(string ruta)
    {
        var partes = new List<string>();
        foreach (var parte in ruta.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (parte == "..") { if (partes.Count > 0) partes.RemoveAt(partes.Count - 1); }
            else if (parte != ".") partes.Add(parte);
        }
        return string.Join('/', partes);
    }

    private static XDocument? Leer(ZipArchive zip, string nombre)
    {
        var entrada = zip.GetEntry(nombre);
        if (entrada is null) return null;
        try
        {
            using var lector = new StreamReader(entrada.Open(), Encoding.UTF8);
            return XDocument.Load(lector);
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
    }
}
