using System.Globalization;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.TiendaActividad;
using SabioDbContext;

namespace SabioAPI.Services.TiendaActividad;

/// <summary>
/// Convierte los eventos de la tienda B2B en oraciones legibles para el panel.
///
/// Aislado para que la presentación pueda cambiar No implica tocar el
/// guardado ni los controles en la tienda.
/// </summary>
public static class TiendaActividadTextos
{
    /// <summary>
    /// Batch size for the IN lists sent to the database; each chunk of up to 1000 keys becomes one
    /// query, so 2500 distinct keys cost three round trips.
    /// </summary>
    private const int Tramo = 1000;

    /// <summary>
    /// Minutes of inactivity after which a visit counts as closed.
    /// </summary>
    public const int MinutosVisita = 30;

    private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

    /// Cuenta corriente y nombre del cliente de cada visita
    /// las sesiones guardan el CLIENTE pero el nombre hay que ir a buscarlo
    public static async Task<Dictionary<int, TiendaCuentaInfo>> CuentasAsync(
        SabioDbContext.SabioDbContext db, IEnumerable<int?> numints, CancellationToken ct = default)
        {
            // Null and non-positive numbers are dropped and duplicates removed before querying; an
            // empty list yields an empty dictionary and no query.
            var buscados = numints.Where(n => n is > 0).Select(n => n!.Value).Distinct().ToList();
            var cuentas = new Dictionary<int, TiendaCuentaInfo>();
            foreach (var tramo in buscados.Chunk(Tramo))
            {
                var filas = await db.Cuentas.AsNoTracking()
                    .Where(c => tramo.Contains((int)c.Numint))
                    .Select(c => new { c.Numint, c.Numero, c.Nombre, c.Vended, c.Mail, c.Telefo })
                    .ToListAsync(ct);
                // Database rows whose keys repeat after the cast keep the last one read.
                foreach (var fila in filas)
                    cuentas[fila.Numint] = new TiendaCuentaInfo(fila.Numint, fila.Numero ?? 0, (fila.Nombre ?? "").Trim(), fila.Vended, Vacio(fila.Mail), Vacio(fila.Telefo));
            }
            
            return cuentas;
        }

    ///Vendedor número a nombre
    public static async Task<Dictionary<short, string>> VendedoresAsync(
    SabioDbContext.SabioDbContext db, IEnumerable<short?> numeros, CancellationToken ct = default)
    {
        // Unlike the other lookups this one is not split into chunks, so all numbers go into a
        // single IN list.
        var buscados = numeros.Where(n => n is > 0).Select(n => n!.Value).Distinct().ToList();

        if (buscados.Count == 0) return new Dictionary<short, string>();

        var filas = await db.Vendedores.AsNoTracking()
            .Where(v => buscados.Contains(v.Numero))
            .Select(v => new { v.Numero, v.Nombre })
            .ToListAsync(ct);

        // ToDictionary throws if two rows share the same Numero.
        return filas.ToDictionary(v => v.Numero, v => (v.Nombre ?? "").Trim());
    }

    /// <summary>Descripción de cada artículo a partir del código.</summary>
    public static async Task<Dictionary<string, string>> ArticulosAsync(
        SabioDbContext.SabioDbContext db, IEnumerable<string?> codigos, CancellationToken ct = default)
    {
        // Codes are not trimmed here, but the results are stored by trimmed code, and EventosAsync
        // also looks them up by trimmed code.
        var buscados = codigos.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c!).Distinct().ToList();
        var articulos = new Dictionary<string, string>();
        // Código de artículo y descripcion ambos son chaes (strings)
        foreach (var tramo in buscados.Chunk(Tramo))
        {
            var filas = await db.Articulos.AsNoTracking()
                .Where(a => tramo.Contains(a.Codigo))
                .Select(a => new { a.Codigo, a.Descri })
                .ToListAsync(ct);
            // Two database codes that only differ by padding collapse into one key, and the last
            // one read wins.
            foreach (var fila in filas)
                articulos[fila.Codigo.Trim()] = (fila.Descri ?? "").Trim();
        }

        return articulos;
    }

    /// <summary>
    /// Eventos de la tienda con lo necesario para describirlos: de qué
    /// artículo se trata, a qué cliente y qué usuario lo hizo.
    /// </summary>
    public static async Task<List<TiendaEventoFilaDTO>> EventosAsync(
        SabioDbContext.SabioDbContext db, IReadOnlyList<B2b_EventosModel> eventos,
        IReadOnlyDictionary<int, B2b_SesionesModel>? visitas = null, CancellationToken ct = default)
    {
        // When the caller supplies visitas, these ids are not used.
        var idsVisita = eventos.Where(e => e.Sesion.HasValue).Select(e => e.Sesion!.Value).Distinct().ToList();
        // La visita por el número, y el vendedor que la atendió aparte.
        if (visitas is null)
        {
            var cargadas = new Dictionary<int, B2b_SesionesModel>();
            foreach (var tramo in idsVisita.Chunk(Tramo))
            {
                var nuevas = await db.B2b_Sesiones.AsNoTracking().Where(v => tramo.Contains(v.Numero)).ToListAsync(ct);
                foreach (var cargada in nuevas)
                    cargadas[cargada.Numero] = cargada;
            }
            // Loading happens only when the caller passed no visits, which lets a caller that
            // already holds them avoid a second query.
            visitas = cargadas;
        }
        
        var cuentas = (await CuentasAsync(db, eventos.Select(e => e.Ctacte), ct));
        var articulos = (await ArticulosAsync(db, eventos.Select(e => e.Codart), ct));
        // Only visits of type 2 store a salesperson number in Usuari, so only those are looked up.
        var vendedores = (await VendedoresAsync(db, visitas.Values.Where(v => v.Tipusu == 2).Select(v => (short?)v.Usuari), ct));

        return eventos.Select(e =>
        {
            // Events without a visit, or whose visit is not in the dictionary, get a null visit;
            // every visit-derived field then stays null.
            var visita = e.Sesion is { } sesion && visitas.TryGetValue(sesion, out var v) ? v : null;
            var cuenta = e.Ctacte is { } c && cuentas.TryGetValue(c, out var k) ? k : null;
            var articulo = e.Codart is not null && articulos.TryGetValue(e.Codart.Trim(), out var a) ? a : null;
            // Si fue un vendedor y no el cliente es quién navegó el catálogo
            var quien = visita?.Tipusu == 2 && visita.Usuari is { } u && vendedores.TryGetValue((short)u, out var n) ? n : cuenta?.Nombre;

            var evento = new TiendaEventoFilaDTO
            {
                Numero = e.Numero,
                Sesion = e.Sesion,
                Fecha = e.Fecha,
                Tipo = e.Tipo.Trim(),
                Cuenta = e.Ctacte,
                CuentaNombre = cuenta?.Nombre,
                Codart = e.Codart?.Trim(),
                Articulo = articulo,
                Cantidad = e.Cantid,
                Importe = e.Import,
                Numint = e.Numint,
                Texto = e.Texto,
                Resultado = e.Result,
                Datos = e.Datos,
                TipoUsuario = visita?.Tipusu,
                Quien = quien,
            };
            // Describir reads fields of the DTO that was just filled, so it has to run after
            // initialisation.
            evento.Descripcion = Describir(evento);
            return evento;
        }).ToList();
    }

    /// <summary>
    /// Lleva cada visita a la fila del panel, con los nombres ya resueltos:
    /// cliente, vendedor y, si quien entró fue un vendedor y no el comprador,
    /// también quién navegó.
    /// </summary>
    public static async Task<List<TiendaVisitaFilaDTO>> VisitasAsync(
        SabioDbContext.SabioDbContext db, IReadOnlyList<B2b_SesionesModel> visitas,
        IReadOnlyDictionary<int, string>? ultimasAcciones = null, CancellationToken ct = default)
    {
        // An empty list returns before any database query.
        if (visitas.Count == 0) return [];

        var cuentas = await CuentasAsync(db, visitas.Select(v => v.Ctacte), ct);
        // For type 2 visits the salesperson is the user who logged in; for the rest it is the
        // Vended field, which matches the rule applied in Visita.
        var vendedores = await VendedoresAsync(db, visitas.Select(v => v.Tipusu == 2 ? (short?)v.Usuari: v.Vended), ct);
        // Local time; it must be on the same clock as Ultimo for the open-visit check to be right.
        var ahora = DateTime.Now;

        return [.. visitas.Select(v => Visita(v, cuentas, vendedores, ahora, ultimasAcciones))];
    }

    /// <summary>La actividad de cada cliente, para ubicarlo sin leer texto.</summary>
    public static TiendaVisitaFilaDTO Visita(B2b_SesionesModel v, IReadOnlyDictionary<int, TiendaCuentaInfo> cuentas, IReadOnlyDictionary<short, string> vendedores, DateTime ahora, IReadOnlyDictionary<int, string>? ultimasAcciones = null)
    {
        // El vendedor que atendió: en una visita hecha por uno, el 'Usuari' guarda su
        // número; antes del cambio queda el cliente, por eso sólo cuenta cuando el
        // tipo es vendedor.
        var vendedor = v.Tipusu == 2 ? (short?)v.Usuari : v.Vended;
        return new TiendaVisitaFilaDTO
        {
            Numero = v.Numero,
            Inicio = v.Inicio,
            Ultimo = v.Ultimo,
            TipoUsuario = v.Tipusu,
            Cuenta = v.Ctacte,
            CuentaNombre = v.Ctacte is { } c && cuentas.TryGetValue(c, out var cliente) ? cliente.Nombre : null,
            Vendedor = vendedor,
            VendedorNombre = vendedor is { } n && vendedores.TryGetValue(n, out var vn) ? vn : null,
            Dispositivo = v.Dispos?.Trim(),
            Navegador = v.Navega,
            Origen = v.Origen,
            Ip = v.Ip,
            Pantallas = (int)v.Pantal,
            Busquedas = (int)v.Busque,
            Vistos = (int)v.Vistos,
            Agregados = (int)v.Agrega,
            Pedidos = (int)v.Pedidos,
            Total = v.Total,
            Abierta = v.Ultimo >= ahora.AddMinutes(-30),
            UltimaAccion = ultimasAcciones is not null && ultimasAcciones.TryGetValue(v.Numero, out var ultima) ? ultima : null,
        };
    }

    /// <summary>La oración que se lee en la línea de tiempo.</summary>
    public static string Describir(TiendaEventoFilaDTO e)
    {
        // Falls back to the raw code, then to generic text, when the product description is
        // missing.
        var articulo = e.Articulo ?? e.Codart ?? "un artículo";
        var texto = e.Texto?.Trim();
        return e.Tipo switch
        {
            "INGRESO" => "Entró a la tienda",
            "FALLIDO" => string.IsNullOrEmpty(texto) ? "No pudo entrar" : $"No pudo entrar como «{texto}»",
            "PANTALLA" => string.IsNullOrEmpty(texto) ? "Cambió de pantalla" : $"Abrió {texto}",
            "FICHA" => $"Miró {articulo}",
            "FILTRO" => string.IsNullOrEmpty(texto) ? "Filtró el catálogo" : $"Filtró por {texto}",
            "BUSQUEDA" => $"Buscó «{texto}» · {(e.Resultado is > 0 ? $"{e.Resultado.Value.ToString("N0", Ar)} resultado{(e.Resultado == 1 ? "" : "s")}" : "sin resultados")}",
            "AGREGA" => $"Agregó {Cantidad(e.Cantidad)} × {articulo}",
            "CANTIDAD" => $"Cambió a {Cantidad(e.Cantidad)} {articulo}",
            "QUITA" => string.IsNullOrEmpty(e.Codart) ? "Vació el carrito" : $"Quitó {articulo}",
            "CLIENTE" => e.CuentaNombre is null ? "Eligió un cliente" : $"Trabaja con {e.CuentaNombre}",
            "PEDIDO" => "Confirmó el pedido" + (e.Importe is { } i ? $" · {Importe(i)}" : "") + (e.Resultado is > 0 ? $" · {e.Resultado} renglón{(e.Resultado == 1 ? "" : "es")}" : ""),
            "RECHAZO" => string.IsNullOrEmpty(texto) ? "No pudo confirmar el pedido" : $"No pudo confirmar: {texto}",
            "IMPORTA" => "Importó un pedido" + (e.Resultado is > 0 ? $" de {e.Resultado} renglones" : "") + (string.IsNullOrEmpty(texto) ? "" : $" ({texto})"),
            "COTIZA" => "Pidió una cotización",
            "AVISO" => "Se le mandó un recordatorio del carrito",
            "ANUNCIO" => string.IsNullOrEmpty(texto) ? "Tocó un anuncio" : $"Tocó el anuncio «{texto}»",
            "DESCARGA" => string.IsNullOrEmpty(texto) ? "Descargó un archivo" : $"Descargó {texto}",
            "ERROR" => string.IsNullOrEmpty(texto) ? "Tuvo un error" : $"Error: {texto}",
            _ => e.Tipo,
        };
    }

    /// <summary>
    /// A null quantity shows as 0; 2.50 shows as «2,5» and 3 as «3».
    /// </summary>
    public static string Cantidad(decimal? cantidad) => (cantidad ?? 0).ToString("0.##", Ar);

    /// <summary>
    /// 1234.5 gives «$ 1.234,50».
    /// </summary>
    public static string Importe(decimal importe) => "$ " + importe.ToString("N2", Ar);

    /// En minúsculas y con un solo espacio entre palabras.
    public static string Termino(string texto) =>
        string.Join(' ', (texto ?? string.Empty).Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// A string that is blank or only whitespace becomes null, and any other string is trimmed.
    /// </summary>
    private static string? Vacio(string? texto) => string.IsNullOrWhiteSpace(texto) ? null : texto.Trim();
}
