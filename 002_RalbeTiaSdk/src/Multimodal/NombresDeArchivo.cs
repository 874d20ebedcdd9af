using System.Globalization;
using System.Text;

namespace RalbeTia.Sdk.Multimodal;

/// <summary>
/// La regla con que se comparan los nombres de archivo que nombra el agente (o la persona) con los
/// adjuntos: sin carpeta, sin mayúsculas, sin acentos y con los espacios colapsados.
/// </summary>
public static class NombresDeArchivo
{
    /// <summary>Forma comparable del nombre: "C:\x\Factura Nº 12.PDF" → "factura nº 12.pdf".</summary>
    public static string Normalizar(string? nombre)
    {
        if (string.IsNullOrWhiteSpace(nombre))
            return string.Empty;
        var solo = nombre.Trim().Replace('\\', '/');
        var barra = solo.LastIndexOf('/');
        if (barra >= 0)
            solo = solo[(barra + 1)..];
        var sb = new StringBuilder(solo.Length);
        var espacio = false;
        foreach (var c in solo.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue;
            if (char.IsWhiteSpace(c))
            {
                if (!espacio && sb.Length > 0)
                    sb.Append(' ');
                espacio = true;
                continue;
            }
            espacio = false;
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString().TrimEnd().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// El adjunto que corresponde al nombre pedido: primero el de nombre igual, después el de igual
    /// nombre sin extensión, y por último el único cuyo nombre contenga lo pedido. null si no hay
    /// ninguno o si el último criterio deja más de uno.
    /// </summary>
    public static AgentAttachment? Buscar(IReadOnlyList<AgentAttachment> archivos, string? pedido)
    {
        var buscado = Normalizar(pedido);
        if (buscado.Length == 0)
            return null;

        var exacto = archivos.FirstOrDefault(a => Normalizar(a.FileName) == buscado);
        if (exacto is not null)
            return exacto;

        var sinExtension = Path.GetFileNameWithoutExtension(buscado);
        var porRaiz = archivos.FirstOrDefault(a => Path.GetFileNameWithoutExtension(Normalizar(a.FileName)) == sinExtension);
        if (porRaiz is not null)
            return porRaiz;

        var contienen = archivos.Where(a => Normalizar(a.FileName).Contains(sinExtension, StringComparison.Ordinal)).ToList();
        return contienen.Count == 1 ? contienen[0] : null;
    }
}
