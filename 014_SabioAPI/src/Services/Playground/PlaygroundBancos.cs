using System.Text.Json;
using System.Text.RegularExpressions;
using Comunes;
using SabioAPI.Services.Playground.Fabrica;

namespace SabioAPI.Services.Playground;

/// <summary>
/// Banco reutilizable de entidades inventadas.
///
/// Tras reimportar un negocio se pierden en SQL todos los productos, clientes y
/// proveedores (la base se vacía y se vuelve a sembrar). El banco es el remedio: la
/// primera vez que se genera se guardan las entidades inventadas, y a partir de la
/// segunda la importación SALTA la fabricación y siembra desde aquí.
///
/// Como se siembra junto con el negocio (Datos + Ventas en una transacción), siempre
/// queda coherente con él: las cuentas del banco están EN esa base, de modo que las
/// ventas que apuntan a ellas existen siempre.
///
/// El banco crece con cada importación (se suma sin repetir), así que cada vez que se
/// reimporta trae datos distintos.
/// </summary>
public static class PlaygroundBancos
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
    /// <summary>
    /// One lock is shared by every rubro and by both banks and catalogues, so all file reads and
    /// writes in this process run one at a time.
    /// </summary>
    private static readonly object Candado = new();

    public sealed class Banco
    {
        public List<PlaygroundDatos.Cuenta> Clientes { get; set; } = new();
        public List<PlaygroundDatos.Cuenta> Proveedores { get; set; } = new();
        public List<string> Vendedores { get; set; } = new();
    }

    /// <summary>Tope por lista. Sin esto el banco crece
    /// indefinidamente con cada importación.</summary>
    private const int MaxPorLista = 3000;

    public static Banco Leer(string rubro)
    {
        var ruta = Ruta(rubro);
        lock (Candado)
        {
            if (!File.Exists(ruta)) return new Banco();
            // Any failure, not only bad JSON, yields an empty bank, so a read never throws.
            try { return JsonSerializer.Deserialize<Banco>(File.ReadAllText(ruta)) ?? new Banco(); }
            catch (Exception ex) { MyLogger.logger.Warning(ex, "Playground: no se pudo leer el banco de {Rubro}", rubro); return new Banco(); }
        }
    }

    public static void Sumar(string rubro, IEnumerable<PlaygroundDatos.Cuenta> clientes,
                             IEnumerable<PlaygroundDatos.Cuenta> proveedores, IEnumerable<string> vendedores)
    {
        var ruta = Ruta(rubro);
        lock (Candado)
        {
            Banco b; // si el archivo está corrupto se reconstruye
            // Only a JSON error rebuilds from empty, and the next write then replaces the bad
            // file. A read failure of the file itself propagates to the caller.
            try { b = File.Exists(ruta) ? JsonSerializer.Deserialize<Banco>(File.ReadAllText(ruta)) ?? new Banco() : new Banco(); }
            catch (JsonException) { b = new Banco(); }

            // `.Trim()` a los dos lados del Distinct — no solo al sumar: una entrada vieja
            // con espacios de más dejaría de coincidir con la nueva y se duplicaría
            // (Distinct es ordinal, no ignora espacios).
            b.Clientes = b.Clientes.Concat(clientes).DistinctBy(c => c.Nombre.Trim(), StringComparer.OrdinalIgnoreCase).Take(MaxPorLista).ToList();
            b.Proveedores = b.Proveedores.Concat(proveedores).DistinctBy(c => c.Nombre.Trim(), StringComparer.OrdinalIgnoreCase).Take(MaxPorLista).ToList();
            // Salespeople are compared without trimming, so names differing only in surrounding
            // spaces count as distinct.
            b.Vendedores = b.Vendedores.Concat(vendedores).Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxPorLista).ToList();

            Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
            File.WriteAllText(ruta, JsonSerializer.Serialize(b, Json));
        }
    }

    // ─── Catálogo ────────────────────────────────────────────────────────
    // El catálogo sí se puede guardar entero (~300 entradas, de tamaño fijo, ningún negocio
    // lo supera), a diferencia del banco que crece.

    /// <summary>Devuelve el catálogo guardado, o null si no hay uno que alcance los tamaños pedidos.</summary>
    public static PlaygroundDatos.Catalogo? Catalogo(string rubro, int articulos, int clientes)
    {
        // The "catalogo_" prefix keeps the catalogue in its own file, apart from the bank of the
        // same rubro.
        var ruta = Ruta("catalogo_" + rubro);
        lock (Candado)
        {
            if (!File.Exists(ruta)) return null;
            try
            {
                var c = JsonSerializer.Deserialize<PlaygroundDatos.Catalogo>(File.ReadAllText(ruta));
                // A stored catalogue smaller than requested in either count is treated as absent,
                // so the caller generates a fresh one.
                return c != null && c.Articulos.Count >= articulos && c.Clientes.Count >= clientes ? c : null;
            }
            catch (JsonException) { return null; }
        }
    }

    public static void GuardarCatalogo(string rubro, PlaygroundDatos.Catalogo catalogo)
    {
        var ruta = Ruta("catalogo_" + rubro);
        lock (Candado)
        {
            // No pisar un catálogo más grande guardado con los datos de otro negocio.
            try
            {
                if (File.Exists(ruta))
                {
                    var prev = JsonSerializer.Deserialize<PlaygroundDatos.Catalogo>(File.ReadAllText(ruta));
                    // The write is skipped only when the stored one is at least as large in both
                    // counts. If it is larger in just one, it gets overwritten.
                    if (prev != null && prev.Articulos.Count >= catalogo.Articulos.Count && prev.Clientes.Count >= catalogo.Clientes.Count) return;
                }
            }
            catch (JsonException) { }
            Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
            File.WriteAllText(ruta, JsonSerializer.Serialize(catalogo, Json));
        }
    }

    /// <summary>Saca en orden aleatorio algunos elementos de una lista.</summary>
    public static List<T> Tomar<T>(List<T> lista, int cuantos)
        => cuantos <= 0 ? new() : lista.OrderBy(_ => Random.Shared.Next()).Take(cuantos).ToList();

    private static string Ruta(string rubro)
    {
        // For example, "Ferretería Norte" gives "ferreteria_norte.json". A null, empty or
        // all-symbol rubro falls back to "general.json".
        var id = Regex.Replace(LimpiezaBaseCliente.SinTildes(rubro ?? "").ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_');
        return Path.Combine(PlaygroundRutas.Archivos, "bancos", (id.Length > 0 ? id : "general") + ".json");
    }
}
