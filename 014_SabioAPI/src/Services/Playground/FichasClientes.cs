using RalbeTia.Sdk.Docs;
using SabioAPI.RalbeTia;

namespace SabioAPI.Services.Playground
{
    /// <summary>Fichas de clientes: busca el documento cuyo nombre coincide con la clave pedida o con el CUIT.</summary>
    public static class FichasClientes
    {
        private const int MaxCaracteres = 14000;

        /// <summary>origen (palabra/CUIT/clave del cliente) -> contenido de la ficha, o null si no se identifica.</summary>
        public static string? Leer(string? origen, string? cuit = null)
            => Buscar(origen, cuit) is { } ficha ? ficha.Contenido : null;

        /// <summary>La ficha que matchea: por nombre exacto, por CUIT o por un único prefijo.</summary>
        public static (string Folder, string Contenido)? Buscar(string? origen, string? cuit = null)
        {
            var buscado = ClientFichaResolver.Clave(origen);
            // A null key or one of length 0 or 1 is rejected before the fichas are scanned.
            if (buscado == null || buscado.Length <= 1) return null;
            var fichas = ClientFichaResolver.ResolveAll(AppContext.BaseDirectory);
            DocFile? hit = fichas.FirstOrDefault(f => ClientFichaResolver.Clave(Path.GetFileNameWithoutExtension(f.LogicalPath)) == buscado);
            // The CUIT is used only when exactly 11 digits remain, e.g. "20-12345678-9" gives 11
            // digits.
            var digitos = new string((cuit ?? "").Where(char.IsDigit).ToArray());
            if (hit == null && digitos.Length == 11)
                hit = fichas.FirstOrDefault(f => ClientFichaResolver.Cuit(f.FullPath) == digitos);
            if (hit == null)
            {
                var candidatos = fichas.Where(f =>
                {
                    var k = ClientFichaResolver.Clave(Path.GetFileNameWithoutExtension(f.LogicalPath));
                    // The requested key must start with the ficha's key, not the reverse. Ficha
                    // keys shorter than 3 characters are ignored so that short names do not match
                    // almost everything.
                    return k != null && k.Length >= 3 && buscado.StartsWith(k, StringComparison.Ordinal);
                }).ToList();
                if (candidatos.Count == 1) hit = candidatos[0];   // varios matches: sin adivinar
            }
            if (hit == null) return null;
            var txt = File.ReadAllText(hit.FullPath);
            // The content is cut to MaxCaracteres (14000) characters; shorter files are returned
            // whole.
            return (Path.GetFileNameWithoutExtension(hit.LogicalPath), txt.Length > MaxCaracteres ? txt[..MaxCaracteres] : txt);
        }
    }
}
