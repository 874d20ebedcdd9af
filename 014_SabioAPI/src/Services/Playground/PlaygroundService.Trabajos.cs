/*
 * Checks a demo's prospect answers about sellers, swaps placeholder names in a demo database for
 * invented names of the trade, and queues background jobs that update schemas, apply the survey,
 * load test data and fill in product photos. Public entry points find the demo or model by alias
 * and refuse to queue when _trabajos already has a pending job of the same kind for that alias.
 * Otherwise they hand _trabajos.Encolar a lambda that later gets a progress callback and a
 * cancellation token and returns a summary string. Lambdas that need scoped services open their
 * own scope from _scopes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.SabioIA.Services.Empresas;
using SabioDbContext;

namespace SabioAPI.Services.Playground;

public sealed partial class PlaygroundService : ServiceErrorBase, SabioAPI.Interfaces.IPlaygroundService
{
    /// <summary>Compara los vendedores que declaró el prospecto con los de la demo y con la tienda.</summary>
    private static void RevisarVendedores(Ficha ficha, int vendedores, Action<string, string, string, string> hallazgo)
    {
        // The seller count is compared only when the prospect typed it (not loaded from the
        // client's base) and it parses as a non-negative integer; a missing or unparsable answer
        // skips all three checks.
        if (!ficha.DeLaBase.Contains("usuarios.vendedores") && int.TryParse(ficha.Respuestas.GetValueOrDefault("usuarios.vendedores"), out var declarados) && declarados >= 0)
        {
            // Only the first matching branch reports. With 4 declared: 0 in the demo is important,
            // 13 is minor (13 > 12), 12 passes, 1 is minor (3 < 4). When 0 are declared, demo
            // sellers count only if the store shows sellers.
            if (declarados > 0 && vendedores == 0)
                hallazgo("importante", "vendedores", $"El prospecto dijo que tiene {declarados} vendedores y la demo no tiene ninguno.",
                    "grabar_vendedor con playground_en_demo, uno por vendedor, con nombres de fantasía");
            else if (declarados == 0 && vendedores > 0 && !ficha.TiendaSinVendedores)
                hallazgo("menor", "vendedores", $"El prospecto dijo que no tiene vendedores y la demo tiene {vendedores} (con acceso a la tienda).",
                    "playground_ajustar tienda_vendedores activa false, si no los quiere ver");
            else if (declarados > 0 && (vendedores > declarados * 3 || vendedores * 3 < declarados))
                hallazgo("menor", "vendedores", $"El prospecto dijo que tiene {declarados} vendedores y la demo tiene {vendedores}.", null);
        }
        // Si vende con vendedores y la tienda quedó sin vendedores, se avisa.
        var conVendedores = new[] { "negocio.canales", "b2b.quien_compra" }
            .Where(id => !ficha.DeLaBase.Contains(id))
            .SelectMany(id => (ficha.Respuestas.GetValueOrDefault(id) ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Any(o => OpcionesConVendedores.Contains(o, StringComparer.OrdinalIgnoreCase));
        // conVendedores splits the semicolon lists of channels and buyers, skipping answers that
        // came from the base, and matches them case-insensitively against OpcionesConVendedores;
        // this can report in addition to any count finding above.
        if (conVendedores && ficha.TiendaSinVendedores)
            hallazgo("importante", "vendedores en la tienda", "El prospecto vende con vendedores y la tienda de la demo quedó sin vendedores.",
                "playground_ajustar tienda_vendedores activa true");
    }

    /// <summary>Nombres de fantasía del rubro para las cuentas, los vendedores y los artículos de relleno de la base; a los clientes sin CUIT les da uno de fantasía.</summary>
    private async Task<string> NombresAsync(SabioDbContext.SabioDbContext db, Ficha ficha, CancellationToken ct)
    {
        // Ordering by Numero fixes which generated name each placeholder gets, since names are
        // assigned by position below.
        var clientes = await db.Cuentas.Where(c => c.Tipo == 1 &&
            (c.Nombre.StartsWith(RellenoCuenta) || c.Nombre.StartsWith(RellenoCliente) || c.Nombre.StartsWith(RellenoProveedor))).OrderBy(c => c.Numero).ToListAsync(ct);
        // Every non-client account type with a placeholder name, filled from the generated
        // supplier list.
        var otras = await db.Cuentas.Where(c => c.Tipo != 1 &&
            (c.Nombre.StartsWith(RellenoCuenta) || c.Nombre.StartsWith(RellenoCliente) || c.Nombre.StartsWith(RellenoProveedor))).OrderBy(c => c.Numero).ToListAsync(ct);
        var vendedores = await db.Vendedores.Where(v => v.Nombre.StartsWith(RellenoVendedor) || v.Nombre.StartsWith(RellenoVendedorModelo)).OrderBy(v => v.Numero).ToListAsync(ct);
        // The database filter only narrows by "Art"; the case-insensitive RellenoArticulo prefix
        // check runs in memory on what it returns.
        var articulos = (await db.Articulos.Where(a => a.Descri.StartsWith("Art")).ToListAsync(ct))
            .Where(a => a.Descri.StartsWith(RellenoArticulo, StringComparison.OrdinalIgnoreCase)).ToList();
        // Clients with real names but a null or empty CUIT; only their CUIT is changed, never
        // their name.
        var sinCuit = await db.Cuentas.Where(c => c.Tipo == 1 && (c.Cuit == null || c.Cuit == "") &&
            !(c.Nombre.StartsWith(RellenoCuenta) || c.Nombre.StartsWith(RellenoCliente) || c.Nombre.StartsWith(RellenoProveedor))).ToListAsync(ct);
        // Nothing to rename means no generation call and no save.
        if (clientes.Count + otras.Count + vendedores.Count + articulos.Count + sinCuit.Count == 0) return "No había nombres de relleno.";
        // Up to 25 descriptions of real articles, by code, are passed along to RellenoAsync; they
        // are read untracked and never changed.
        var extraidos = await db.Articulos.AsNoTracking().Where(a => !a.Descri.StartsWith("Art")).OrderBy(a => a.Codigo).Select(a => a.Descri).Take(25).ToListAsync(ct);

        // Con un modelo «Desde un cliente» vale el subrubro del modelo.
        var (rubro, notas) = RubroYNotas(ficha, null);
        // The catalog error from Carpeta is ignored; BuscarModelo gets whatever path is returned.
        var modeloDemo = BuscarModelo(ficha.Modelo, Carpeta(out _));
        // A model built from a client replaces the demo's trade with its subtrade before
        // generation.
        if (modeloDemo?.Rubro == RubroDesdeCliente) rubro = modeloDemo.Subrubro;
        if (!string.IsNullOrWhiteSpace(ficha.ResumenOrigen))
            notas = ficha.ResumenOrigen + " " + notas;
        using var scope = _scopes.CreateScope();
        var datos = scope.ServiceProvider.UsarEmpresaIA("seldetia").GetRequiredService<PlaygroundDatos>();
        // The client count includes the clients without a CUIT so the generated client list can
        // cover both groups.
        var r = await datos.RellenoAsync(rubro, notas, clientes.Count + sinCuit.Count, otras.Count, vendedores.Count, extraidos,
            articulos.Select(a => a.Codigo).ToList(), ct, ficha.Modelo);

        // Generated entries wrap around: 7 placeholder clients and 3 generated give indices
        // 0,1,2,0,1,2,0. With none generated the old name is kept, only trimmed. A blank generated
        // phone leaves the existing one.
        for (int c2 = 0; c2 < clientes.Count; c2++) { var (nom, tel) = r.Clientes.Count > 0 ? (r.Clientes[c2 % r.Clientes.Count].Nombre, r.Clientes[c2 % r.Clientes.Count].Telefono) : (clientes[c2].Nombre, clientes[c2].Telefo ?? ""); clientes[c2].Nombre = Recortar<CuentasModel>(db, nameof(CuentasModel.Nombre), nom); if (!string.IsNullOrWhiteSpace(tel)) clientes[c2].Telefo = Recortar<CuentasModel>(db, nameof(CuentasModel.Telefo), tel); }
        for (int c2 = 0; c2 < otras.Count; c2++) { var (nom, tel) = r.Proveedores.Count > 0 ? (r.Proveedores[c2 % r.Proveedores.Count].Nombre, r.Proveedores[c2 % r.Proveedores.Count].Telefono) : (otras[c2].Nombre, otras[c2].Telefo ?? ""); otras[c2].Nombre = Recortar<CuentasModel>(db, nameof(CuentasModel.Nombre), nom); if (!string.IsNullOrWhiteSpace(tel)) otras[c2].Telefo = Recortar<CuentasModel>(db, nameof(CuentasModel.Telefo), tel); }
        // CUITs continue after the renamed clients: 4 clients, 2 without CUIT and 5 generated give
        // indices 4 and 0.
        for (int c2 = 0; c2 < sinCuit.Count; c2++) if (r.Clientes.Count > 0) sinCuit[c2].Cuit = r.Clientes[(clientes.Count + c2) % r.Clientes.Count].Cuit;
        // No generated sellers leaves every seller name as it was.
        for (int v = 0; v < vendedores.Count && r.Vendedores.Count > 0; v++)
            vendedores[v].Nombre = Recortar<VendedoresModel>(db, nameof(VendedoresModel.Nombre), r.Vendedores[v % r.Vendedores.Count]);
        int renombrados = 0;
        // Articles are matched by trimmed code; those without a generated description keep theirs
        // and are not counted.
        foreach (var a in articulos)
            if (r.Articulos.TryGetValue(a.Codigo.Trim(), out var nuevo)) { a.Descri = Recortar<ArticulosModel>(db, nameof(ArticulosModel.Descri), nuevo); renombrados++; }
        // One save writes all names, phones, CUITs and descriptions changed on the tracked
        // entities above.
        await db.SaveChangesAsync(ct);
        return $"Nombres de fantasía del rubro: {clientes.Count} clientes, {otras.Count} proveedores u otras cuentas, {vendedores.Count} vendedores y {renombrados} de {articulos.Count} artículos; CUIT de fantasía a {sinCuit.Count} clientes que no tenían.";
    }

    /// <summary>
    /// Cuts a value to the maximum length of that property in the EF model; with no entity type,
    /// property or positive maximum it returns the value whole. With a maximum of 30, a
    /// 40-character name keeps its first 30.
    /// </summary>
    private static string Recortar<T>(Microsoft.EntityFrameworkCore.DbContext db, string propiedad, string valor)
    {
        var max = db.Model.FindEntityType(typeof(T))?.FindProperty(propiedad)?.GetMaxLength();
        return max is > 0 && valor.Length > max ? valor[..(int)max] : valor;
    }

    /// <summary>
    /// Returns the job list as _trabajos reports it.
    /// </summary>
    public QuataTia.DTOs.Playground.PlaygroundTrabajosResponseDTO Trabajos() =>
        new() { Success = true, Trabajos = _trabajos.Listar() };

    // ----- estructura --------------------------------------------------------------

    public QuataTia.DTOs.Playground.PlaygroundTrabajoResponseDTO ActualizarEstructura(string cual, string usuario, int numeroUsuario)
    {
        string? error;
        var archivo = ArchivoDe(cual, out error);
        // An alias with neither a demo nor a model (or with no base file) ends as not found, using
        // the message ArchivoDe set.
        if (archivo is null) return FallaTrabajo(ServiceErrorBase.CreateNotFoundError(error!));
        // Only one pending structure job per alias.
        if (_trabajos.Pendiente("estructura", cual))
            return FallaTrabajo(ServiceErrorBase.CreateParameterError("Ya se está poniendo al día la estructura de «" + cual + "»."));
        return new() { Success = true, Trabajo = EncolarEstructura(cual, [archivo], usuario, numeroUsuario) };
    }

    /// <summary>Compara la estructura de la demo o del modelo con la de la receta, sin tocar nada.</summary>
    public async Task<(QuataTia.DTOs.Playground.PlaygroundEstructuraDTO? Resultado, string? Error)> AnalizarEstructuraAsync(string cual, CancellationToken ct)
    {
        // Reads the same file ActualizarEstructura would change, but with aplicar false and no
        // progress callback.
        var archivo = ArchivoDe(cual, out var error);
        if (archivo is null) return (null, error);
        // Cancellation propagates to the caller; any other failure is logged and only the first
        // line of its message is returned.
        try { return (await _estructura.PonerAlDiaAsync(archivo, aplicar: false, null, ct), null); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Comunes.MyLogger.logger.Warning(ex, "Playground: no se pudo comparar la estructura de {Archivo}", archivo);
            return (null, "No se pudo comparar la estructura: " + ex.Message.Split('\n')[0]);
        }
    }

    /// <summary>La base de la demo si existe, y si no la del modelo.</summary>
    private string? ArchivoDe(string cual, out string? error)
    {
        // A demo's own base wins over a model of the same name; the catalog is consulted only when
        // no demo matches.
        error = null;
        var catalogo = Carpeta(out var errorCatalogo);
        string? archivo = null;
        if (LeerFicha(cual) is { } ficha)
            archivo = ficha.Base;
        else if (catalogo is not null && BuscarModelo(cual, catalogo) is { } mod)
            archivo = Path.Combine(catalogo, mod.Plantilla);
        else if (catalogo is null) { error = errorCatalogo; return null; }
        // A path that does not exist on disk, including a demo whose base file is gone, gets the
        // generic not-found message.
        if (archivo is not null && File.Exists(archivo)) return archivo;
        error = "No hay una demo ni un modelo «" + cual + "» (o falta su base).";
        return null;
    }

    /// <summary>Pone al día la estructura de cada archivo en un trabajo aparte.</summary>
    private QuataTia.DTOs.Playground.PlaygroundTrabajoDTO EncolarEstructura(string alias, List<string> archivos, string usuario, int numeroUsuario) =>
        _trabajos.Encolar("estructura", "Estructura de " + alias, alias, usuario, numeroUsuario, async (avance, ct) =>
        {
            // Files are processed in order; an exception on one ends the loop and leaves later
            // files untouched.
            var resumenes = new List<string>();
            foreach (var archivo in archivos)
            {
                var r = await _estructura.PonerAlDiaAsync(archivo, aplicar: true, avance, ct);
                resumenes.Add(PlaygroundEstructura.Resumen(r, true));
            }
            return string.Join(" ", resumenes);
        });

    // ----- relevamiento ------------------------------------------------------------

    public QuataTia.DTOs.Playground.PlaygroundTrabajoResponseDTO AplicarRelevamiento(string alias, string usuario, int numeroUsuario)
    {
        var ficha = LeerFicha(alias);
        if (ficha is null) return FallaTrabajo(ServiceErrorBase.CreateNotFoundError("No hay una demo «" + alias + "»."));
        // An empty survey is refused before queueing anything.
        if (ficha.Respuestas.Count == 0)
            return FallaTrabajo(ServiceErrorBase.CreateParameterError("El relevamiento de esta demo está vacío: no hay nada para aplicar."));
        if (_trabajos.Pendiente("relevamiento", ficha.Alias))
            return FallaTrabajo(ServiceErrorBase.CreateParameterError("Ya se está aplicando el relevamiento de esta demo."));
        // A case-insensitive copy, so removing answers from the base ignores case and the demo's
        // own answers stay unchanged.
        var respuestas = new Dictionary<string, string>(ficha.Respuestas, StringComparer.OrdinalIgnoreCase);
        if (ficha.Origen is not null)
        {
            // Lo que ya viaja en la base del cliente no se vuelve a aplicar: solo vale lo que se cargó o editó después.
            foreach (var deLaBase in ficha.DeLaBase)
                respuestas.Remove(deLaBase);
            // Puede quedar vacío: el prospecto no dijo nada que la base no tenga.
            if (respuestas.Count == 0)
                return FallaTrabajo(ServiceErrorBase.CreateParameterError("La demo sale de la base de un cliente y ya tiene su configuración; el prospecto no dijo nada distinto que aplicar. Para cambiar flujos, tienda o módulos: playground_ajustar."));
        }
        var nombre = "Relevamiento a la base de " + ficha.Nombre;
        // The job captures the filtered answers and the user as they are now.
        return new() { Success = true, Trabajo = _trabajos.Encolar("relevamiento", nombre, ficha.Alias, usuario, numeroUsuario, async (avance, ct) =>
        {
            using var scope = _scopes.CreateScope();
            var relevamiento = scope.ServiceProvider.GetRequiredService<PlaygroundRelevamientoBase>();
            var r = await relevamiento.AplicarAsync(ficha.Alias, respuestas, usuario, avance, ct);
            // Applied items are reported to the implementations service only when there are some.
            if (r.Aplicadas.Count > 0)
                await scope.ServiceProvider.GetRequiredService<SabioAPI.Interfaces.IImplementacionesService>()
                    .AplicadasEnLaDemoAsync("seldetia", ficha.Alias, r.Aplicadas, numeroUsuario, ct);
            var partes = new List<string>();
            if (r.Hechos.Count > 0) partes.Add(string.Join(" ", r.Hechos));
            if (r.Fallas.Count > 0) partes.Add("No se pudo: " + string.Join("; ", r.Fallas) + ".");
            // The total pending count is shown but at most 8 are listed: 12 pending reads "Quedan
            // 12" with the first 8 named.
            if (r.Pendientes.Count > 0) partes.Add($"Quedan {r.Pendientes.Count} para seguir con Selrovik en la demo: " + string.Join("; ", r.Pendientes.Take(8)) + ".");
            // With no facts, failures or pending items the job reports that the survey touched
            // nothing.
            return partes.Count == 0 ? "No había nada del relevamiento que tocara la base." : string.Join(" ", partes);
        }) };
    }

    // ----- datos y fotos -----------------------------------------------------------

    public QuataTia.DTOs.Playground.PlaygroundTrabajoResponseDTO CargarDatos(string alias, QuataTia.DTOs.Playground.PlaygroundDatosRequestDTO pedido, byte[]? excel, string usuario, int numeroUsuario)
    {
        var ficha = LeerFicha(alias);
        if (ficha is null) return FallaTrabajo(ServiceErrorBase.CreateNotFoundError("No hay una demo «" + alias + "»."));
        if (_trabajos.Pendiente("datos", ficha.Alias))
            return FallaTrabajo(ServiceErrorBase.CreateParameterError("Ya se están cargando datos en esta demo: esperá a que termine."));
        var (rubro, notas) = RubroYNotas(ficha, pedido.Rubro);
        // Articles are kept between 10 and 300.
        var articulos = Math.Clamp(pedido.Articulos, 10, 300);
        // Clients are kept between 5 and 100: 0 becomes 5, 500 becomes 100.
        var clientes = Math.Clamp(pedido.Clientes, 5, 100);
        // The job title tells an uploaded Excel apart from generated test data.
        var nombre = (excel is not null ? "Excel del prospecto a " : "Datos de prueba para ") + ficha.Nombre;
        var trabajo = _trabajos.Encolar("datos", nombre, ficha.Alias, usuario, numeroUsuario,
            (avance, ct) => DatosEImagenesAsync(ficha.Alias, rubro, notas, articulos, clientes, excel, false, avance, ct));
        return new() { Success = true, Trabajo = trabajo };
    }

    /// <summary>
    /// Photo jobs use the same "datos" kind as data loads, so the two never run together for one
    /// demo.
    /// </summary>
    public QuataTia.DTOs.Playground.PlaygroundTrabajoResponseDTO CompletarFotos(string alias, string usuario, int numeroUsuario)
    {
        var ficha = LeerFicha(alias);
        if (ficha is null) return FallaTrabajo(ServiceErrorBase.CreateNotFoundError("No hay una demo «" + alias + "»."));
        if (_trabajos.Pendiente("datos", ficha.Alias))
            return FallaTrabajo(ServiceErrorBase.CreateParameterError("Ya se están cargando datos o fotos en esta demo: esperá a que termine."));
        var trabajo = _trabajos.Encolar("datos", "Fotos de producto para " + ficha.Nombre, ficha.Alias, usuario, numeroUsuario,
            async (avance, ct) =>
            {
                using var scope = _scopes.CreateScope();
                var sp = scope.ServiceProvider.UsarEmpresaIA("seldetia");
                var datos = sp.GetRequiredService<PlaygroundDatos>();
                // TerminosAsync is passed as a delegate for PlaygroundImagenes to call with the
                // same scoped PlaygroundDatos.
                var resultado = await sp.GetRequiredService<PlaygroundImagenes>().CompletarAsync(ficha.Alias, datos.TerminosAsync, avance, ct);
                return resultado;
            });
        return new() { Success = true, Trabajo = trabajo };
    }

    /// <summary>Después de crear: estructura vieja, o datos y fotos de prueba si la configuración lo pide.</summary>
    private void EncolarPreparacion(Ficha ficha, PlaygroundCatalogo.Modelo modelo, string plantilla, string usuario, int numeroUsuario)
    {
        // Research demos never wait for a structure update; others do when the template's
        // structure is not current.
        var espera = QuataTia.DTOs.Playground.PlaygroundTipos.Normalizar(ficha.Tipo) != "investigacion" && !_estructura.AlDia(plantilla);
        // Copies never get test data at creation, whatever the configuration says.
        var conDatos = Config().DatosAlCrear && !ficha.Copia;
        // With neither task needed no job is queued at all.
        if (!espera && !conDatos) return;
        var (rubro, notas) = RubroYNotas(ficha, null);
        // The queued job is not returned; callers see it only through the job list.
        _ = _trabajos.Encolar("datos", "Preparando " + ficha.Nombre, ficha.Alias, usuario, numeroUsuario, async (avance, ct) =>
        {
            var partes = new List<string>();
            // La receta y la base de la demo.
            if (espera)
                foreach (var archivo in new[] { plantilla, ficha.Base })
                {
                    // The template is updated first, then the demo's own base, each adding its
                    // summary.
                    var r = await _estructura.PonerAlDiaAsync(archivo, aplicar: true, avance, ct);
                    partes.Add(PlaygroundEstructura.Resumen(r, true));
                }
            if (conDatos)
            {
                // Fixed sizes of 80 articles and 25 clients, and soloSiFaltan true, so only what
                // the demo lacks is filled.
                partes.Add(await DatosEImagenesAsync(ficha.Alias, rubro, notas, articulos: 80, clientes: 25, excel: null, soloSiFaltan: true, avance, ct));
            }
            return string.Join(" ", partes);
        });
    }
}
