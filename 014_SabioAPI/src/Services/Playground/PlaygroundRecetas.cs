using SabioAPI.RalbeTia;
using RalbeTia.Sdk.Docs;
using QuataTia.DTOs.Playground;
using SabioAPI.Interfaces;
using SabioAPI.Services.Playground.Fabrica;
using System.IO;
using Microsoft.Extensions.Configuration;

namespace SabioAPI.Services.Playground;

public static class PlaygroundRecetas
{
    // Buscador liviano por palabras. Solo suma palabra completa o prefijo, y no cuenta
    // las palabras genéricas de un pedido.
    public static List<PlaygroundRecetaDTO> Buscar(IEnumerable<PlaygroundRecetaDTO> recetas, string texto)
    {
        var buscadas = Palabras(texto);
        // A text made only of short or generic words yields no results rather than listing every
        // setup.
        if (buscadas.Count == 0) return [];
        return recetas
            .Select(r => (Receta: r, Puntos: Puntos(buscadas, Palabras(r.Rubro.Replace('_', ' '))) * 3
                                           + Puntos(buscadas, Palabras(r.Subrubro.Replace('_', ' '))) * 2
                                           + Puntos(buscadas, Palabras(string.Join(' ', r.Modulos).Replace('_', ' ')))))
            .Where(x => x.Puntos > 0)
            .OrderByDescending(x => x.Puntos).ThenBy(x => x.Receta.Estado == "lista" ? 0 : 1)
            .ThenByDescending(x => x.Receta.Comprobantes)
            .Select(x => x.Receta)
            .ToList();
    }

    private static int Puntos(HashSet<string> buscadas, HashSet<string> de) =>
        buscadas.Count(b => de.Any(d => d.StartsWith(b, StringComparison.Ordinal) || b.StartsWith(d, StringComparison.Ordinal)));

    private static HashSet<string> Palabras(string texto) => LimpiezaBaseCliente.SinTildes(texto ?? "")
        .ToUpperInvariant()
        .Split([' ', ',', '.', ';', '/', '-', '(', ')', '\n'], StringSplitOptions.RemoveEmptyEntries)
        .Select(p => p.Length > 5 && p.EndsWith('S') ? p[..^1] : p)
        .Where(p => p.Length >= 4 && !Vacias.Contains(p))
        .ToHashSet(StringComparer.Ordinal);

    private static readonly HashSet<string> Vacias = new(StringComparer.Ordinal)
    {
        "DEMO", "PARA", "UNA", "UNO", "CON", "QUE", "DEL", "LOS", "LAS", "COMO", "TIPO", "EMPRESA",
        "NEGOCIO", "RUBRO", "ARMAME", "ARMAR", "MOSTRADOR", "MAYORISTA", "MINORISTA", "DISTRIBUCION",
        "DISTRIBUIDORA", "DISTRIBUIDOR", "COMERCIO", "COMERCIAL", "VENTA", "SERVICIO", "TIENDA", "LOCAL",
        "CASA", "SUCURSAL"
    };

    // Lee el encabezado de la ficha: rubro, subrubro y la lista de modulos_activos.
    private static (string Rubro, string Subrubro, List<string> Modulos) Encabezado(string ruta)
    {
        var modulos = new List<string>();
        var subrubro = "";
        var rubro = "";
        var enModulos = false;
        var separadores = 0;
        foreach (var linea in File.ReadLines(ruta).Take(80))
        {
            // Frontmatter ends at the second "---". The first one opens it, so the loop stops only
            // at the closing marker, and only the first 80 lines are ever read.
            if (linea.Trim() == "---" && ++separadores == 2) break;
            if (enModulos && linea.TrimStart().StartsWith("- ", StringComparison.Ordinal))
            {
                modulos.Add(linea.Trim()[2..].Trim());
                continue;
            }
            // Set on every non-item line, so the module list continues only over consecutive "- "
            // lines right after "modulos_activos:". Any other line ends the list.
            enModulos = linea.StartsWith("modulos_activos:", StringComparison.OrdinalIgnoreCase);
            if (linea.StartsWith("rubro:", StringComparison.OrdinalIgnoreCase))
                rubro = linea[6..].Trim();
            else if (linea.StartsWith("subrubro:", StringComparison.OrdinalIgnoreCase))
                subrubro = linea[9..].Trim();
        }
        return (rubro, subrubro, modulos);
    }

    public static List<PlaygroundRecetaDTO> Listar(IConfiguration configuracion, string carpeta, IPlaygroundFabricaService fabrica)
    {
        // Las copias no cuentan como plantilla de una receta.
        var plantillas = PlaygroundFabricaService.Plantillas(carpeta).Where(p => !p.Copia).ToList();
        // This only checks that FTP is configured. The backup itself is not looked up here.
        var ftp = new FtpBackups(PlaygroundRutas.Config(configuracion)).Configurado;

        // Las bases del appsettings, con el nombre de archivo normalizado por NombreArchivo.
        // Las demos quedan afuera.
        var bases = configuracion.GetSection("Settings:Empresas").GetChildren()
            .Where(e => !BasesDemo.EsDemo(e["Database"]))
            .Select(e => (Empresa: e.Key,
                Nombre: PlaygroundFabricaService.NombreArchivo(
                    Path.GetFileNameWithoutExtension((e["Database"] ?? "").Replace('\\', '/').Split('/')[^1]))))
            .ToList();

        var lista = new List<PlaygroundRecetaDTO>();
        foreach (var doc in ClientFichaResolver.ResolveAll(AppContext.BaseDirectory))
        {
            var (rubro, subrubro, modulos) = Encabezado(doc.FullPath);
            // La ficha del cliente lleva el rubro en el encabezado. Sin rubro no es una
            // receta, y "seldetia" es la institucional, no un cliente.
            if (rubro.Length == 0 || string.Equals(Path.GetFileNameWithoutExtension(doc.LogicalPath), "seldetia", StringComparison.OrdinalIgnoreCase)) continue;
            var cliente = Path.GetFileNameWithoutExtension(doc.LogicalPath);
            var nombre = PlaygroundFabricaService.NombreArchivo(cliente);
            // Se casa primero por la clave del appsettings y, si no, por el nombre de
            // archivo normalizado.
            var fuente = bases.FirstOrDefault(e => string.Equals(e.Empresa, cliente, StringComparison.OrdinalIgnoreCase)).Empresa
                      ?? bases.FirstOrDefault(e => e.Nombre == nombre).Empresa;
            // El cliente cargado a mano en la carpeta local también sale del servidor.
            var local = PlaygroundFabricaService.BaseLocal(carpeta, cliente) is not null;
            // La plantilla más reciente del cliente, por ficha o por nombre de archivo del origen.
            var plantilla = plantillas
                .Where(p => string.Equals(p.Ficha, cliente, StringComparison.OrdinalIgnoreCase)
                         || PlaygroundFabricaService.NombreArchivo(p.Origen) == PlaygroundFabricaService.NombreArchivo(cliente))
                .OrderByDescending(p => p.Creada)
                .FirstOrDefault();
            lista.Add(new PlaygroundRecetaDTO
            {
                Cliente = cliente,
                Rubro = rubro,
                Subrubro = subrubro,
                Modulos = modulos,
                Estado = fabrica.Pendiente(cliente) ? "armandose" : plantilla is not null ? "lista" : "sin_armar",
                Modelo = plantilla?.Id,
                Perfil = plantilla is not null ? PerfilPlantilla.De(plantilla) : null,
                Armada = plantilla?.Creada,
                Comprobantes = plantilla?.Comprobantes ?? 0,
                Articulos = plantilla?.Articulos ?? 0,
                Fuente = fuente is null && !local ? ftp ? "ftp" : "" : "servidor",
                Origen = fuente ?? cliente
            });
        }
        return lista.OrderBy(r => r.Rubro).ThenBy(r => r.Cliente).ToList();
    }
}
