using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Tableros;
using SabioAPI.Services.Cubos;
using SabioDbContext;

namespace SabioAPI.Services.Tableros;

public sealed partial class TablerosService
{
    private static DateTime Ahora() => CubosService.AhoraArgentina(DateTime.UtcNow);

    private static T Falla<T>(int status, string detalle) where T : ResponseModelDTO, new() =>
        new() { Success = false, Error = new ErrorModelDTO { StatusCode = status, ErrorTitle = "Tableros", Detail = detalle } };

    // ---------------------------------------------------------------- modo usuario

    public async Task<TablerosInicioDTO> InicioAsync(TableroQuien quien, CancellationToken ct)
    {
        var r = await VisiblesAsync(quien, ct);
        var orden = (await almacen.ListarAsync(quien.Alias, ct)).Where(f => f.Publicado is not null)
            .ToDictionary(f => f.Codigo, f => f.Publicado!.OrdenInicio, StringComparer.OrdinalIgnoreCase);
        r.Tableros = r.Tableros.Where(t => t.Inicio).OrderBy(t => orden.GetValueOrDefault(t.Codigo)).ToList();
        return r;
    }

    public async Task<TablerosInicioDTO> VisiblesAsync(TableroQuien quien, CancellationToken ct)
    {
        var accesos = await AccesosAsync(quien.Alias, ct);
        var r = new TablerosInicioDTO();
        foreach (var f in (await almacen.ListarAsync(quien.Alias, ct)).Where(f => f.Publicado is not null && !f.Archivado))
            if (await PuedeVerAsync(quien, f.Codigo, accesos))
                r.Tableros.Add(Resumen(quien.Alias, f, f.Publicado!));
        return r;
    }

    public async Task<TableroVistaDTO> VistaAsync(TableroQuien quien, string codigo, CancellationToken ct)
    {
        var (t, falla) = await DefinicionAsync(quien, codigo, false, ct);
        if (falla is not null) return Falla<TableroVistaDTO>(falla.StatusCode, falla.Detail);
        return new TableroVistaDTO { Tablero = t, Estados = Estados(quien.Alias, t!), PuedeDisenar = quien.PuedeDisenar };
    }

    public Task<TableroDatosDTO> DatosAsync(TableroQuien quien, string codigo, TableroDatosRequestDTO request, CancellationToken ct) =>
        CalcularAsync(quien, codigo, request.Pagina, request.Borrador, request.Visuales, null, request.Filtros ?? [], request.Drill ?? [], false, ct);

    public Task<TableroDatosDTO> ConsultarAsync(TableroQuien quien, string codigo, string pagina, TableroVisualDTO visual,
        List<TableroFiltroDTO> filtros, bool conFiltrosPorDefecto, bool borrador, CancellationToken ct) =>
        CalcularAsync(quien, codigo, pagina, borrador, null, visual, filtros ?? [], [], conFiltrosPorDefecto, ct);

    /// <summary>Los visuales de una página sobre la instantánea (lo publicado) o sobre la lectura de
    /// prueba (el borrador), con la seguridad de filas del que mira.</summary>
    private async Task<TableroDatosDTO> CalcularAsync(TableroQuien quien, string codigo, string paginaId, bool borrador,
        List<string>? ids, TableroVisualDTO? suelto, List<TableroFiltroDTO> filtros, Dictionary<string, List<string>> drill,
        bool conFiltrosPorDefecto, CancellationToken ct)
    {
        var (t, falla) = await DefinicionAsync(quien, codigo, borrador, ct);
        if (falla is not null) return Falla<TableroDatosDTO>(falla.StatusCode, falla.Detail);
        var pagina = t!.Paginas.FirstOrDefault(p => string.Equals(p.Id, paginaId, StringComparison.OrdinalIgnoreCase));
        if (pagina is null) return Falla<TableroDatosDTO>(404, $"{t.Codigo} no tiene la página «{paginaId}».");
        string deDatos = string.IsNullOrWhiteSpace(pagina.Consulta.Pagina) ? pagina.Id : pagina.Consulta.Pagina;
        var ahora = Ahora();
        var r = new TableroDatosDTO { Pagina = pagina.Id, Estado = TablerosWorker.Estado(quien.Alias, t, deDatos, instantaneas, ahora) };
        CuboDatos? datos;
        if (borrador)
        {
            var origenDe = t.Paginas.FirstOrDefault(p => p.Id == deDatos) ?? pagina;
            var (origen, huella) = await carga.ResolverAsync(quien.Alias, t, origenDe);
            if (origen is null) return Falla<TableroDatosDTO>(400, huella);
            datos = instantaneas.Prueba(quien.Alias, t.Codigo, huella);
            if (datos is null)
            {
                try { datos = await carga.CargarAsync(quien.Alias, origen, ahora, ct, MaxFilas); }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    return Falla<TableroDatosDTO>(400, TableroCarga.Mensaje(error));
                }
                instantaneas.GuardarPrueba(quien.Alias, t.Codigo, huella, datos);
            }
        }
        else
        {
            datos = instantaneas.Datos(quien.Alias, t.Codigo, deDatos);
            instantaneas.MarcarVista(quien.Alias, t.Codigo, deDatos, ahora);
            // Sin instantánea todavía: se pide la lectura y la pantalla espera el aviso en vivo.
            if (datos is null)
            {
                TablerosWorker.Pedir(quien.Alias, t.Codigo, deDatos);
                return r;
            }
        }
        if (conFiltrosPorDefecto)
            filtros = FiltrosPorDefecto(t, pagina)
                .Where(d => filtros.All(x => !string.Equals(x.Campo.Split('|')[0], d.Campo.Split('|')[0], StringComparison.OrdinalIgnoreCase)))
                .Concat(filtros).ToList();
        var motor = new TableroMotor(datos, pagina, DateOnly.FromDateTime(ahora), Seguridad(quien, pagina));
        var visuales = suelto is not null ? [suelto]
            : pagina.Visuales.Where(v => ids is null || ids.Contains(v.Id, StringComparer.OrdinalIgnoreCase));
        foreach (var v in visuales)
            r.Resultados[v.Id] = motor.Calcular(v, filtros, drill.GetValueOrDefault(v.Id) ?? []);
        return r;
    }

    /// <summary>Los campos con dueño de fila «usuario» sólo dejan ver las filas del que mira; root ve todo.</summary>
    private static List<TableroFiltroDTO> Seguridad(TableroQuien quien, TableroPaginaDTO pagina) =>
        quien.EsRoot ? [] : pagina.Campos
            .Where(c => string.Equals(c.Seguridad, TableroSeguridad.Usuario, StringComparison.OrdinalIgnoreCase))
            .Select(c => new TableroFiltroDTO { Campo = c.Nombre, Operador = "en", Valores = [quien.Usuario] })
            .ToList();

    // ---------------------------------------------------------------- modo autor

    public async Task<TablerosDisenoListaDTO> ListaDisenoAsync(TableroQuien quien, CancellationToken ct)
    {
        if (!quien.PuedeDisenar) return SinPermiso<TablerosDisenoListaDTO>();
        var filas = await almacen.ListarAsync(quien.Alias, ct);
        return new TablerosDisenoListaDTO
        {
            Tableros = filas.Select(f => Resumen(quien.Alias, f, f.Vigente!)).ToList(),
            DashboardsSinMigrar = await TableroMigracion.PendientesAsync(dbFactory, quien.Alias, Migrados(filas), ct)
        };
    }

    public async Task<TableroDisenoDTO> DisenoAsync(TableroQuien quien, string codigo, CancellationToken ct)
    {
        if (!quien.PuedeDisenar) return SinPermiso<TableroDisenoDTO>();
        var f = await almacen.LeerAsync(quien.Alias, codigo, ct);
        if (f?.Vigente is null) return NoExiste<TableroDisenoDTO>(codigo);
        var t = TableroAlmacen.Clonar(f.Vigente);
        return new TableroDisenoDTO
        {
            Tablero = t, Estados = Estados(quien.Alias, t), Avisos = TableroValidador.Revisar(t),
            EsBorrador = f.Borrador is not null, Publicado = f.Publicado is not null
        };
    }

    public async Task<TableroGuardadoDTO> NuevoAsync(TableroQuien quien, string nombre, CancellationToken ct)
    {
        if (!quien.PuedeDisenar) return SinPermiso<TableroGuardadoDTO>();
        if (string.IsNullOrWhiteSpace(nombre)) return Falla<TableroGuardadoDTO>(400, "El tablero necesita un nombre.");
        var codigo = await almacen.SiguienteCodigoAsync(quien.Alias, ct);
        if (codigo is null) return Falla<TableroGuardadoDTO>(409, "No quedan códigos de tablero libres (TABLERO-01 a TABLERO-99).");
        var t = new TableroDefinicionDTO { Codigo = codigo, Nombre = nombre.Trim(), Modificado = Ahora(), ModificadoPor = quien.Usuario };
        await almacen.GuardarBorradorAsync(quien.Alias, t, ct);
        return new TableroGuardadoDTO { Tablero = t, Avisos = TableroValidador.Revisar(t) };
    }

    public async Task<TableroGuardadoDTO> GuardarAsync(TableroQuien quien, TableroDefinicionDTO definicion, CancellationToken ct)
    {
        if (!quien.PuedeDisenar) return SinPermiso<TableroGuardadoDTO>();
        var f = await almacen.LeerAsync(quien.Alias, definicion.Codigo, ct);
        if (f?.Vigente is null) return NoExiste<TableroGuardadoDTO>(definicion.Codigo);
        // Lo que lleva el ciclo de vida no lo decide el editor: sigue el de lo guardado.
        definicion.Codigo = f.Codigo;
        definicion.Version = f.Vigente.Version;
        definicion.Publicado = f.Publicado?.Publicado;
        definicion.PublicadoPor = f.Publicado?.PublicadoPor;
        definicion.OrigenDashboard = f.Vigente.OrigenDashboard;
        definicion.Modificado = Ahora();
        definicion.ModificadoPor = quien.Usuario;
        foreach (var p in definicion.Paginas) TableroValidador.Acomodar(p);
        await almacen.GuardarBorradorAsync(quien.Alias, definicion, ct);
        return new TableroGuardadoDTO { Tablero = definicion, Avisos = TableroValidador.Revisar(definicion) };
    }

    public async Task<TableroPruebaDTO> ProbarAsync(TableroQuien quien, string codigo, TableroProbarRequestDTO request, CancellationToken ct)
    {
        if (!quien.PuedeDisenar) return SinPermiso<TableroPruebaDTO>();
        var f = await almacen.LeerAsync(quien.Alias, codigo, ct);
        if (f?.Vigente is null) return NoExiste<TableroPruebaDTO>(codigo);
        var t = TableroAlmacen.Clonar(f.Vigente);
        var pagina = t.Paginas.FirstOrDefault(p => string.Equals(p.Id, request.Pagina, StringComparison.OrdinalIgnoreCase)
                                                   || string.Equals(p.Nombre, request.Pagina, StringComparison.OrdinalIgnoreCase));
        if (pagina is null) return Falla<TableroPruebaDTO>(404, $"{t.Codigo} no tiene la página «{request.Pagina}».");
        // La SQL que se prueba no se graba: va sobre la copia.
        if (!string.IsNullOrWhiteSpace(request.Sql)) pagina.Consulta.Sql = request.Sql;
        var (origen, huella) = await carga.ResolverAsync(quien.Alias, t, pagina);
        if (origen is null) return Falla<TableroPruebaDTO>(400, huella);
        var reloj = Stopwatch.StartNew();
        CuboDatos datos;
        try { datos = await carga.CargarAsync(quien.Alias, origen, Ahora(), ct, MaxFilas); }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            return Falla<TableroPruebaDTO>(400, TableroCarga.Mensaje(error));
        }
        instantaneas.GuardarPrueba(quien.Alias, t.Codigo, huella, datos);
        var r = new TableroPruebaDTO { Filas = datos.Filas, Ms = reloj.ElapsedMilliseconds };
        if (datos.Filas == 0) r.Avisos.Add("La consulta no trajo filas en el período pedido.");
        foreach (var c in datos.Columnas)
            r.Columnas.Add(new TableroColumnaDetectadaDTO
            {
                Nombre = c.Nombre,
                Tipo = c.Tipo.ToString().ToLowerInvariant(),
                Distintos = c is CuboColumnaDimension d ? d.Etiquetas.Length : 0,
                RolSugerido = c is CuboColumnaNumero ? "medida" : "dimension",
                FormatoSugerido = c is CuboColumnaNumero ? TableroFormatos.Numero : null
            });
        for (int i = 0; i < Math.Min(datos.Filas, 20); i++)
            r.Muestra.Add(datos.Columnas.Select(c => Celda(c, i)).ToList());
        return r;
    }

    private static string? Celda(CuboColumna c, int fila) => c switch
    {
        CuboColumnaDimension d => d.Codigos[fila] < 0 ? null : d.Etiquetas[d.Codigos[fila]],
        CuboColumnaNumero n => double.IsNaN(n.Valores[fila]) ? null : n.Valores[fila].ToString(System.Globalization.CultureInfo.InvariantCulture),
        CuboColumnaFecha f => f.Dias[fila] < 0 ? null : DateOnly.FromDayNumber(f.Dias[fila]).ToString("yyyy-MM-dd"),
        _ => null
    };

    public async Task<TableroPublicadoDTO> PublicarAsync(TableroQuien quien, string codigo, CancellationToken ct)
    {
        if (!quien.PuedeDisenar) return SinPermiso<TableroPublicadoDTO>();
        var f = await almacen.LeerAsync(quien.Alias, codigo, ct);
        if (f?.Vigente is null) return NoExiste<TableroPublicadoDTO>(codigo);
        var t = TableroAlmacen.Clonar(f.Vigente);
        var avisos = TableroValidador.Revisar(t);
        if (TableroValidador.HayErrores(avisos))
        {
            var error = Falla<TableroPublicadoDTO>(400, "El tablero tiene errores: se corrigen antes de publicar.");
            error.Codigo = t.Codigo; error.Nombre = t.Nombre; error.Avisos = avisos;
            return error;
        }
        t.Version++;
        t.Publicado = Ahora();
        t.PublicadoPor = quien.Usuario;
        await almacen.PublicarAsync(quien.Alias, t, ct);
        bool nuevo = await CasoDeUsoAsync(quien.Alias, t, ct);
        vivo.AvisarBorrador(quien.Alias, t.Codigo, t.Version, quien.Usuario);
        TablerosWorker.Pedir(quien.Alias, t.Codigo);
        return new TableroPublicadoDTO { Codigo = t.Codigo, Nombre = t.Nombre, Nuevo = nuevo, Avisos = avisos };
    }

    /// <summary>El caso de uso por el que se entra al tablero (Formul Tablero, Parame Tablero=código):
    /// se da de alta al publicar por primera vez; después sigue al nombre, la rama y el menú.</summary>
    private async Task<bool> CasoDeUsoAsync(string alias, TableroDefinicionDTO t, CancellationToken ct)
    {
        await using var db = dbFactory.CreateDbContext(alias);
        var u = await db.Usecase.FirstOrDefaultAsync(x => x.Codigo == t.Codigo, ct);
        bool nuevo = u is null;
        if (nuevo)
            db.Usecase.Add(u = new UsecaseModel { Codigo = t.Codigo, Formul = "Tablero", Parame = "Tablero=" + t.Codigo, Esnodo = false });
        u!.Descri = t.Nombre;
        u.Label = t.Nombre;
        u.Rama = t.Rama;
        u.Oculta = !t.Menu;
        await db.SaveChangesAsync(ct);
        return nuevo;
    }

    public async Task<TableroGuardadoDTO> DescartarAsync(TableroQuien quien, string codigo, CancellationToken ct)
    {
        if (!quien.PuedeDisenar) return SinPermiso<TableroGuardadoDTO>();
        var f = await almacen.LeerAsync(quien.Alias, codigo, ct);
        if (f?.Vigente is null) return NoExiste<TableroGuardadoDTO>(codigo);
        if (f.Borrador is not null)
        {
            await almacen.DescartarBorradorAsync(quien.Alias, f.Codigo, f.Vigente.Nombre, ct);
            vivo.AvisarEliminado(quien.Alias, f.Codigo, quien.Usuario);
        }
        return new TableroGuardadoDTO { Tablero = f.Publicado };
    }

    public async Task<TableroGuardadoDTO> ArchivarAsync(TableroQuien quien, string codigo, bool archivado, CancellationToken ct)
    {
        if (!quien.PuedeDisenar) return SinPermiso<TableroGuardadoDTO>();
        var f = await almacen.LeerAsync(quien.Alias, codigo, ct);
        if (f?.Vigente is null) return NoExiste<TableroGuardadoDTO>(codigo);
        await almacen.ArchivarAsync(quien.Alias, f.Codigo, archivado, ct);
        return new TableroGuardadoDTO { Tablero = f.Vigente };
    }

    public async Task<TableroGuardadoDTO> EliminarAsync(TableroQuien quien, string codigo, CancellationToken ct)
    {
        if (!quien.PuedeDisenar) return SinPermiso<TableroGuardadoDTO>();
        var f = await almacen.LeerAsync(quien.Alias, codigo, ct);
        if (f?.Vigente is null) return NoExiste<TableroGuardadoDTO>(codigo);
        await using (var db = dbFactory.CreateDbContext(quien.Alias))
        {
            await TableroAlmacen.QuitarFilasAsync(db, f.Codigo, ct);
            // Los accesos del Dashboard viejo vuelven a él; el caso de uso propio se va.
            if (f.Vigente.OrigenDashboard is int numero)
                await TableroMigracion.DesapuntarAccesosAsync(db, f.Codigo, numero, ct);
            db.Usecase.RemoveRange(await db.Usecase.Where(u => u.Codigo == f.Codigo).ToListAsync(ct));
            await db.SaveChangesAsync(ct);
        }
        almacen.Olvidar(quien.Alias);
        instantaneas.Borrar(quien.Alias, f.Codigo);
        vivo.AvisarEliminado(quien.Alias, f.Codigo, quien.Usuario);
        return new TableroGuardadoDTO { Tablero = f.Vigente };
    }

    public async Task<TableroVistaDTO> ActualizarAsync(TableroQuien quien, string codigo, CancellationToken ct)
    {
        var vista = await VistaAsync(quien, codigo, ct);
        if (!vista.Success) return vista;
        TablerosWorker.Pedir(quien.Alias, vista.Tablero!.Codigo);
        return vista;
    }

    public async Task<TableroRamasDTO> RamasAsync(TableroQuien quien, CancellationToken ct)
    {
        if (!quien.PuedeDisenar) return SinPermiso<TableroRamasDTO>();
        await using var db = dbFactory.CreateDbContext(quien.Alias);
        var ramas = await db.Usecase.AsNoTracking().Where(u => u.Esnodo == true).OrderBy(u => u.Codigo)
            .Select(u => new { u.Codigo, u.Label, u.Descri }).ToListAsync(ct);
        return new TableroRamasDTO
        {
            Ramas = ramas.Select(u => new TableroRamaDTO { Codigo = u.Codigo.Trim(), Etiqueta = (u.Label ?? u.Descri ?? u.Codigo).Trim() }).ToList()
        };
    }

    public async Task<TableroMigracionDTO> MigrarDashboardsAsync(TableroQuien quien, CancellationToken ct)
    {
        if (!quien.PuedeDisenar) return SinPermiso<TableroMigracionDTO>();
        var r = new TableroMigracionDTO();
        var migrados = Migrados(await almacen.ListarAsync(quien.Alias, ct));
        foreach (var t in await TableroMigracion.LeerAsync(dbFactory, quien.Alias, migrados, r.Avisos, ct))
        {
            var codigo = await almacen.SiguienteCodigoAsync(quien.Alias, ct);
            if (codigo is null)
            {
                r.Avisos.Add($"«{t.Nombre}» queda sin pasar: no quedan códigos de tablero libres.");
                break;
            }
            t.Codigo = codigo;
            t.Version = 1;
            t.Publicado = t.Modificado = Ahora();
            t.PublicadoPor = t.ModificadoPor = quien.Usuario;
            await almacen.PublicarAsync(quien.Alias, t, ct);
            await TableroMigracion.ApuntarAccesosAsync(dbFactory, quien.Alias, t.OrigenDashboard!.Value, codigo, ct);
            r.Codigos.Add(codigo);
        }
        if (r.Codigos.Count > 0) await TableroMigracion.ApuntarConfiguracionAsync(dbFactory, quien.Alias, ct);
        return r;
    }

    // ---------------------------------------------------------------- auxiliares

    private static HashSet<int> Migrados(List<TableroAlmacen.Fila> filas) =>
        filas.Select(f => f.Vigente?.OrigenDashboard).OfType<int>().ToHashSet();

    private static T SinPermiso<T>() where T : ResponseModelDTO, new() =>
        Falla<T>(403, "Hace falta el permiso ABMTABLERO para diseñar tableros.");

    private static T NoExiste<T>(string codigo) where T : ResponseModelDTO, new() =>
        Falla<T>(404, $"No hay un tablero {codigo}.");

    /// <summary>Lo publicado (usuario) o lo vigente (autor), con el permiso que cada modo pide.</summary>
    private async Task<(TableroDefinicionDTO? Tablero, ErrorModelDTO? Falla)> DefinicionAsync(
        TableroQuien quien, string codigo, bool borrador, CancellationToken ct)
    {
        if (borrador && !quien.PuedeDisenar) return (null, SinPermiso<ResponseModelDTO>().Error);
        var f = await almacen.LeerAsync(quien.Alias, codigo, ct);
        var t = borrador ? f?.Vigente : f is { Archivado: false } ? f.Publicado : null;
        if (t is null) return (null, NoExiste<ResponseModelDTO>(codigo).Error);
        if (!borrador && !await PuedeVerAsync(quien, f!.Codigo, await AccesosAsync(quien.Alias, ct)))
            return (null, Falla<ResponseModelDTO>(403, $"No tenés permiso para ver {f.Codigo}.").Error);
        return (t, null);
    }

    /// <summary>Se ve con el permiso de alguno de los casos de uso que lo abren: el propio y los
    /// accesos del Dashboard viejo apuntados a él (Parame «Tablero=código»).</summary>
    private static async Task<bool> PuedeVerAsync(TableroQuien quien, string codigo, ILookup<string, string> accesos)
    {
        if (quien.EsRoot) return true;
        foreach (var caso in accesos[codigo].Append(codigo).Distinct(StringComparer.OrdinalIgnoreCase))
            if (await quien.TienePermiso(caso)) return true;
        return false;
    }

    private async Task<ILookup<string, string>> AccesosAsync(string alias, CancellationToken ct)
    {
        await using var db = dbFactory.CreateDbContext(alias);
        var filas = await db.Usecase.AsNoTracking().Where(u => u.Formul == "Tablero")
            .Select(u => new { u.Codigo, u.Parame }).ToListAsync(ct);
        return filas.Where(u => u.Parame != null && u.Parame.Trim().StartsWith("Tablero=", StringComparison.OrdinalIgnoreCase))
            .ToLookup(u => u.Parame.Trim()["Tablero=".Length..].Trim(), u => u.Codigo.Trim(), StringComparer.OrdinalIgnoreCase);
    }

    private Dictionary<string, TableroEstadoPaginaDTO> Estados(string alias, TableroDefinicionDTO t)
    {
        var ahora = Ahora();
        return t.Paginas.ToDictionary(p => p.Id,
            p => TablerosWorker.Estado(alias, t, string.IsNullOrWhiteSpace(p.Consulta.Pagina) ? p.Id : p.Consulta.Pagina, instantaneas, ahora));
    }

    private TableroResumenDTO Resumen(string alias, TableroAlmacen.Fila f, TableroDefinicionDTO t)
    {
        var estado = t.Paginas.Count == 0 ? null : Estados(alias, t).Values.OrderBy(e => e.Fecha ?? DateTime.MinValue).First();
        return new TableroResumenDTO
        {
            Codigo = f.Codigo, Nombre = t.Nombre, Descripcion = t.Descripcion, Icono = t.Icono, Inicio = t.Inicio,
            Menu = t.Menu, Rama = t.Rama, Dispositivos = t.Dispositivos, Paginas = t.Paginas.Count,
            Visuales = t.Paginas.Sum(p => p.Visuales.Count), Actualizado = estado?.Fecha, Estado = estado?.Estado ?? "sin_datos",
            Publicado = f.Publicado is not null, TieneBorrador = f.Borrador is not null, Archivado = f.Archivado,
            Modificado = t.Modificado, ModificadoPor = t.ModificadoPor
        };
    }
}
