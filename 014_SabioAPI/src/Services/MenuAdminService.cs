using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.GestionUsuarios;
using SabioDbContext;

namespace SabioAPI.Services;

/// <summary>
/// Servicio de la pantalla de configuración: lee las 2 tablas del menú
/// (Usecase los casos de uso y Arbol el árbol de navegación) y
/// asigna o quita el acceso a un caso de uso por grupo o por usuario.
/// </summary>
/// <remarks>
/// Ver el menú pide el permiso de casos de uso (ABMUSECAS) o el del árbol (ABMARBOL).
/// Ver o cambiar quién entra pide el permiso de Seguridad (ABMSEGURI). El supervisor entra a todo.
/// </remarks>
public sealed class MenuAdminService : ServiceErrorBase, IMenuAdminService
{
    // Los permisos de ESTA pantalla.
    private const string UseCaseCasosUso = "ABMUSECAS";
    private const string UseCaseArbol = "ABMARBOL";
    private const string UseCaseSeguridad = "ABMSEGURI";

    /// <summary>
    /// Upper limit on unique codes per request to ObtenerAccesosAsync.
    /// </summary>
    private const int MaxCodigosAccesos = 60;

    /// <summary>
    /// Shown both when the caller removes it directly and when the group being changed is the
    /// caller's last source of Seguridad.
    /// </summary>
    private const string SeguridadVacia =
        "No podés quitarte tu propio permiso de Seguridad: te quedarías sin esta pantalla. Pedíselo a otro administrador.";

    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ISabioDbContextFactory _sabioDbContextFactory;
    private readonly ISistemaConfigService _sistemaConfigService;
    private readonly IGestionUsuariosService _gestionUsuariosService;

    public MenuAdminService(
        IHttpContextAccessor httpContextAccessor,
        ISabioDbContextFactory sabioDbContextFactory,
        ISistemaConfigService sistemaConfigService,
        IGestionUsuariosService gestionUsuariosService)
    {
        _httpContextAccessor = httpContextAccessor;
        _sabioDbContextFactory = sabioDbContextFactory;
        _sistemaConfigService = sistemaConfigService;
        _gestionUsuariosService = gestionUsuariosService;
    }

    private string? Alias()
    {
        var http = _httpContextAccessor.HttpContext;
        // The alias is lowercased, so a different case in the claim opens the same company
        // database.
        return http?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();
    }

    /// <inheritdoc />
    public async Task<(MenuAdminDTO? model, string? error)> ObtenerAsync(
        CancellationToken cancellationToken = default)
    {
        var alias = Alias();
        // A null or empty alias stops every operation before any database is opened.
        if (string.IsNullOrEmpty(alias))
        {
            return (null, "No se identificó la empresa del usuario.");
        }

        var permisos = await PermisosAsync(alias);
        if (permisos == null)
        {
            return (null, "Su usuario no tiene permiso para ver los casos de uso (ABMUSECAS) ni el árbol del menú (ABMARBOL).");
        }

        await using var db = _sabioDbContextFactory.CreateDbContext(alias);

        var ramas = await db.Arbol.AsNoTracking().ToListAsync(cancellationToken);
        var casos = await db.Usecase.AsNoTracking().ToListAsync(cancellationToken);
        var grupos = await db.Pergrupo.AsNoTracking().Select(p => p.Casous!).ToListAsync(cancellationToken);
        // Codes are trimmed and grouped without case, so "abc " and "ABC" add to the same count. A
        // null code is counted under the empty string.
        var porGrupo = grupos
            .Select(c => (c ?? string.Empty).Trim())
            .GroupBy(c => c, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        // Directos: solo los que tienen Perusuarios.Habili true (los que cuentan para efectivo).
        var directosCodigos = await db.Perusuarios.AsNoTracking()
            .Where(p => p.Habili!)
            .Select(p => p.Casous!)
            .ToListAsync(cancellationToken);
        // Only enabled rows are counted, so a user with a disabled direct row does not add to
        // UsuariosDirectos.
        var directos = directosCodigos
            .Select(c => (c ?? string.Empty).Trim())
            .GroupBy(c => c, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        // Nodos HIJOS por rama (Codigo de la rama = Rama de sus hijos). Ordinal: distingue "a" de "A".
        var nodosPorRama = casos
            .Where(c => c.Esnodo == true)
            .GroupBy(c => (c.Rama ?? string.Empty).Trim(), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

        var model = new MenuAdminDTO
        {
            Permisos = permisos,
            Ramas = ramas.Select(r => new RamaMenuDTO
            {
                Codigo = (r.Codigo ?? string.Empty).Trim(),
                // LABEL: único nombre de la rama.
                Label = r.Label?.Trim(),
                Padre = r.Padre?.Trim(),
                Orden = r.Orden,
                Edicio = r.Edicio?.Trim(),
                Image1 = r.Image1?.Trim(),
                // Ocultar aplica a ramas y a casos de uso.
                Oculta = r.Oculta == true,
                Nodos = nodosPorRama.GetValueOrDefault((r.Codigo ?? string.Empty).Trim()),
            }).ToList(),
            Casos = casos.Select(c =>
            {
                var codigo = (c.Codigo ?? string.Empty).Trim();
                return new CasoUsoFilaDTO
                {
                    Codigo = codigo,
                    Descri = c.Descri?.Trim() ?? string.Empty,
                    // LABEL: único nombre del caso de uso.
                    Label = c.Label?.Trim(),
                    EsNodo = c.Esnodo == true,
                    Formul = c.Formul?.Trim(),
                    Parame = c.Parame,
                    Rama = c.Rama?.Trim() ?? string.Empty,
                    Nodo = c.Nodo?.Trim() ?? string.Empty,
                    // Bloque = reporte [R]; independiente de EsNodo ([M]).
                    Bloque = c.Bloque == true,
                    Oculta = c.Oculta == true,
                    Image1 = c.Image1?.Trim(),
                    Image2 = c.Image2?.Trim(),
                    Webmnu = c.Webmnu?.Trim(),
                    Weburl = c.Weburl?.Trim(),
                    Config = c.Config,
                    OcultaEnWeb = UseCaseVisibilidadWeb.OcultaEnWeb(c.Weburl),
                    Grupos = porGrupo.GetValueOrDefault(codigo),
                    UsuariosDirectos = directos.GetValueOrDefault(codigo),
                };
            }).ToList(),
        };
        return (model, null);
    }

    /// <inheritdoc />
    public async Task<(CasoUsoAccesosDTO? model, string? error)> ObtenerAccesosAsync(
        IReadOnlyList<string> codigos,
        CancellationToken cancellationToken = default)
    {
        var alias = Alias();
        if (string.IsNullOrEmpty(alias))
        {
            return (null, "No se identificó la empresa del usuario.");
        }

        // Esto revela quién entra: solo se le muestra a quien puede cambiar quién.
        if (!await TieneSeguridadAsync(alias))
        {
            return (null, "Ver quién entra pide el permiso de Seguridad (ABMSEGURI).");
        }

        // Normalizados y únicos, sin distinguir mayúsculas.
        var pedidos = (codigos ?? [])
            .Select(ApiUseCaseAuthorization.NormalizeCodigoUseCase10)
            .Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (pedidos.Count == 0)
        {
            return (null, "Faltan los códigos a consultar.");
        }

        // Es de ADMINISTRADOR, no una consulta abierta.
        if (pedidos.Count > MaxCodigosAccesos)
        {
            return (null, $"Se pueden consultar hasta {MaxCodigosAccesos} códigos a la vez.");
        }

        await using var db = _sabioDbContextFactory.CreateDbContext(alias);

        // Existentes y si son de bloque ([R]).
        var existentes = (await db.Usecase.AsNoTracking()
                .Select(u => new { u.Codigo, u.Bloque })
                .ToListAsync(cancellationToken))
            .Select(u => new { Codigo = (u.Codigo ?? string.Empty).Trim(), Bloque = u.Bloque == true })
            .ToList();

        // El CÓDIGO DEVUELTO sale de la tupla de la base, no del texto pedido.
        var filas = pedidos
            .Select(p => existentes.FirstOrDefault(e =>
                string.Equals(e.Codigo, p, StringComparison.OrdinalIgnoreCase)))
            .Where(e => e != null)
            .Select(e => e!)
            .ToList();

        if (filas.Count == 0)
        {
            return (null, "Ninguno de los códigos existe.");
        }

        var lista = filas.Select(c => c.Codigo).ToList();

        // Los códigos de bloque ([R]) no se cruzan con los grupos ni con el tilde.
        var soloModulos = filas.Where(c => c.Bloque).Select(c => c.Codigo);
        var bloques = soloModulos.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Grupos (tabla Grupos, no Pergrupo: un grupo sin integrantes también existe).
        var gruposBd = await db.Grupos.AsNoTracking().OrderBy(g => g.Nombre).ToListAsync(cancellationToken);

        var integrantesPorGrupo = (await db.Usuxgru.AsNoTracking().ToListAsync(cancellationToken))
            .ToList();

        // Asignaciones por grupo, solo de los códigos pedidos.
        var otorgadosPorGrupo = (await db.Pergrupo.AsNoTracking()
                .Where(p => lista.Contains(p.Casous!))
                .ToListAsync(cancellationToken))
            .GroupBy(p => p.Grupo)
            .ToDictionary(g => g.Key,
                g => g.Select(p => (p.Casous ?? string.Empty).Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase));

        // Asignaciones directas (tilde de la pestaña Usuarios).
        var tildePorUsuario = (await db.Perusuarios.AsNoTracking()
                .Where(p => lista.Contains(p.Casous!))
                .ToListAsync(cancellationToken))
            .GroupBy(p => p.Usuari)
            .ToDictionary(g => g.Key,
                g => g.GroupBy(p => (p.Casous ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(x => x.Key, x => x.First().Habili, StringComparer.OrdinalIgnoreCase));

        var usuarios = (await db.Usuarios.AsNoTracking()
                .Select(u => new { u.Numero, u.Nombre, u.Login, u.Esroot, u.Habili })
                .OrderBy(u => u.Nombre)
                .ToListAsync(cancellationToken))
            .ToList();

        var model = new CasoUsoAccesosDTO
        {
            Codigos = lista,
            Grupos = gruposBd.Select(g => new AccesoGrupoDTO
            {
                Numero = g.Numero,
                Nombre = g.Nombre?.Trim() ?? $"Grupo {g.Numero}",
                Integrantes = integrantesPorGrupo.Count(u => u.Grupo == g.Numero),
                Otorgados = otorgadosPorGrupo.TryGetValue(g.Numero, out var codGrupo)
                    ? lista.Where(codGrupo.Contains).ToList()
                    : [],
            }).ToList(),
        };

        // USUARIOS
        foreach (var u in usuarios)
        {
            var grupos = integrantesPorGrupo.Where(x => x.Usuari == u.Numero).Select(x => x.Grupo).ToList();
            var tilde = tildePorUsuario.GetValueOrDefault(u.Numero);
            var esRoot = u.Esroot == true;

            var estados = new Dictionary<string, AccesoEstado>(StringComparer.OrdinalIgnoreCase);
            foreach (var codigo in lista)
            {
                // Order matters here: supervisor first, then block codes, then the direct row,
                // then groups. Moving a branch changes what a user is shown.
                if (esRoot)
                {
                    estados[codigo] = AccesoEstado.Supervisor; // entra a todo
                }
                else if (bloques.Contains(codigo))
                {
                    // Bloque ([R]): nunca el tilde ni un grupo.
                    estados[codigo] = AccesoEstado.Bloqueado;
                }
                else if (tilde != null && tilde.TryGetValue(codigo, out var habili))
                {
                    // The direct row wins over groups in both directions: a false Habili shows as
                    // denied even when a group grants the code.
                    estados[codigo] = habili ? AccesoEstado.Directo : AccesoEstado.Negado;
                }
                else if (grupos.Any(g => otorgadosPorGrupo.TryGetValue(g, out var otorgados) && otorgados.Contains(codigo)))
                {
                    estados[codigo] = AccesoEstado.PorGrupo;
                }
                else
                {
                    estados[codigo] = AccesoEstado.Sin;
                }
            }

            model.Usuarios.Add(new AccesoUsuarioDTO
            {
                Numero = u.Numero,
                Nombre = string.IsNullOrWhiteSpace(u.Nombre) ? (u.Login ?? string.Empty).Trim() : u.Nombre.Trim(),
                Login = u.Login?.Trim() ?? string.Empty,
                EsRoot = esRoot,
                Deshabilitado = u.Habili == true,
                Grupos = grupos,
                Estados = estados,
            });
        }

        return (model, null);
    }

    /// <inheritdoc />
    public async Task<ConfiguracionOpResultDTO> CambiarAccesoAsync(
        CambiarAccesoDTO dto,
        CancellationToken cancellationToken = default)
    {
        // El código pedido, normalizado.
        var pedido = ApiUseCaseAuthorization.NormalizeCodigoUseCase10(dto?.Codigo);

        // PRIMERO la empresa de la sesión: sin ella ni siquiera se puede saber si existe el caso.
        var alias = Alias();
        if (string.IsNullOrEmpty(alias))
        {
            return ConfiguracionOpResultDTO.Fallo(pedido, "No se identificó la empresa del usuario.");
        }

        // Cambiar quién entra pide Seguridad (el supervisor la tiene siempre).
        if (!await TieneSeguridadAsync(alias))
        {
            return ConfiguracionOpResultDTO.Fallo(pedido, "Cambiar quién entra pide el permiso de Seguridad (ABMSEGURI).");
        }

        // This runs after the permission check, so a caller without Seguridad is refused before
        // any input error is shown.
        if (dto == null || string.IsNullOrEmpty(pedido))
        {
            return ConfiguracionOpResultDTO.Fallo(pedido, "Falta el caso de uso.");
        }
        // Exactly one target is allowed. Both set and neither set are rejected by the same
        // comparison.
        if (dto.Grupo.HasValue == dto.Usuario.HasValue)
        {
            return ConfiguracionOpResultDTO.Fallo(pedido, "Indicá un grupo o un usuario, no los dos.");
        }

        // El código que se graba sale de la base, no del texto pedido.
        await using var db = _sabioDbContextFactory.CreateDbContext(alias);
        var codigosUso = await db.Usecase.AsNoTracking().Select(u => u.Codigo!).ToListAsync(cancellationToken);
        // Codes are trimmed and compared without case; the stored spelling is what gets saved and
        // returned.
        var codigo = codigosUso.Select(c => (c ?? string.Empty).Trim())
            .FirstOrDefault(c => string.Equals(c, pedido, StringComparison.OrdinalIgnoreCase));
        if (codigo == null)
        {
            return ConfiguracionOpResultDTO.Fallo(pedido, $"No existe el caso de uso {pedido}.");
        }

        // Nadie se quita a sí mismo el permiso de Seguridad.
        var defectuoso = await AutoBloqueoSeguridadAsync(db, alias, codigo, dto, cancellationToken);
        if (defectuoso != null)
        {
            return ConfiguracionOpResultDTO.Fallo(codigo, defectuoso);
        }

        // Un checkbox, un caso: se graba solo esa línea de la matriz.
        var matriz = new GrabarPermisosMatrizDTO
        {
            Items =
            [
                new PermisoMatrizLineaDTO { Codigo = codigo, Habili = dto.Otorgar }
            ]
        };

        if (dto.Grupo.HasValue)
        {
            var grupo = dto.Grupo.Value;
            var existe = await db.Grupos.AsNoTracking().AnyAsync(g => g.Numero == grupo, cancellationToken);
            if (!existe)
            {
                return ConfiguracionOpResultDTO.Fallo(codigo, $"No existe el grupo {grupo}.");
            }

            matriz.Numero = grupo;
            await _gestionUsuariosService.GrabarPermisosGrupoAsync(alias, matriz, cancellationToken);
            return ConfiguracionOpResultDTO.Ok(codigo);
        }

        var usuario = dto.Usuario!.Value;
        var usu = await db.Usuarios.AsNoTracking()
            .Where(u => u.Numero == usuario)
            .Select(u => new { u.Esroot })
            .FirstOrDefaultAsync(cancellationToken);
        if (usu == null)
        {
            return ConfiguracionOpResultDTO.Fallo(codigo, $"No existe el usuario {usuario}.");
        }
        // Supervisors get all access without rows, so nothing is written for them.
        if (usu.Esroot == true)
        {
            return ConfiguracionOpResultDTO.Fallo(codigo, "Es supervisor: ya entra a todo y no se le otorga nada.");
        }

        matriz.Numero = usuario;
        await _gestionUsuariosService.GrabarPermisosUsuarioAsync(alias, matriz, cancellationToken);
        return ConfiguracionOpResultDTO.Ok(codigo);
    }

    /// <summary>
    /// Lo que el usuario puede hacer en esta pantalla. Null si no ve ni los casos de uso ni el árbol.
    /// </summary>
    private async Task<MenuAdminPermisosDTO?> PermisosAsync(string alias)
    {
        if (await _sistemaConfigService.EsUsuarioSupervisorAsync(alias))
        {
            return new MenuAdminPermisosDTO
            {
                AltaCaso = true,
                ModiCaso = true,
                ElimCaso = true,
                AltaRama = true,
                ModiRama = true,
                ElimRama = true,
                Seguridad = true,
                EsSupervisor = true,
            };
        }

        // The add, edit and delete codes come from each screen's base permission, so all of them
        // are checked in one call.
        var casos = ObjAbmPermisos.DerivarCodigos(UseCaseCasosUso);
        var arbol = ObjAbmPermisos.DerivarCodigos(UseCaseArbol);
        var checks = await _sistemaConfigService.CheckPermisosAsync(alias,
        [
            UseCaseCasosUso,
            UseCaseArbol,
            UseCaseSeguridad,
            casos.CodigoAlta,
            casos.CodigoModificacion,
            casos.CodigoEliminacion,
            arbol.CodigoAlta,
            arbol.CodigoModificacion,
            arbol.CodigoEliminacion,
        ]);

        // Seeing the screen needs at least one of the two base permissions. Seguridad alone is not
        // enough.
        if (!checks.GetValueOrDefault(UseCaseCasosUso) && !checks.GetValueOrDefault(UseCaseArbol))
        {
            return null;
        }

        return new MenuAdminPermisosDTO
        {
            AltaCaso = checks.GetValueOrDefault(casos.CodigoAlta),
            ModiCaso = checks.GetValueOrDefault(casos.CodigoModificacion),
            ElimCaso = checks.GetValueOrDefault(casos.CodigoEliminacion),
            AltaRama = checks.GetValueOrDefault(arbol.CodigoAlta),
            ModiRama = checks.GetValueOrDefault(arbol.CodigoModificacion),
            ElimRama = checks.GetValueOrDefault(arbol.CodigoEliminacion),
            Seguridad = checks.GetValueOrDefault(UseCaseSeguridad),
        };
    }

    /// <summary>
    /// El supervisor tiene siempre el permiso de Seguridad; los demás, si la configuración se lo concede.
    /// </summary>
    private async Task<bool> TieneSeguridadAsync(string? alias)
    {
        // An empty alias is passed to the supervisor check as an empty string. The plain check
        // below then runs with the same alias.
        if (await _sistemaConfigService.EsUsuarioSupervisorAsync(alias ?? string.Empty))
        {
            return true;
        }

        var checks = await _sistemaConfigService.CheckPermisosAsync(alias!, [UseCaseSeguridad]);
        return checks.GetValueOrDefault(UseCaseSeguridad);
    }

    /// <summary>
    /// Impide quitarse a uno mismo el permiso de Seguridad, directo o por uno de sus grupos.
    /// No mira Bloque ni el tipo de caso: el control es sobre Seguridad, no sobre un tipo.
    /// </summary>
    private async Task<string?> AutoBloqueoSeguridadAsync(
        SabioDbContext.SabioDbContext db,
        string? alias,
        string codigo,
        CambiarAccesoDTO dto,
        CancellationToken ct)
    {
        // Only a removal of the Seguridad code can lock the caller out, so grants and every other
        // code skip the rest.
        if (dto.Otorgar || !string.Equals(codigo, UseCaseSeguridad, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (await _sistemaConfigService.EsUsuarioSupervisorAsync(alias ?? string.Empty))
        {
            return null; // El supervisor entra a todo igual: no se quedaría afuera.
        }

        var claim = _httpContextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
        // Without a numeric UserId claim the caller cannot be matched to a user or group, so the
        // self-lockout check lets the change through.
        if (!short.TryParse(claim, out var yo))
        {
            return null;
        }

        if (dto.Usuario.HasValue && dto.Usuario.Value == yo)
        {
            return SeguridadVacia;
        }

        if (!dto.Grupo.HasValue)
        {
            return null;
        }

        var misGrupos = await db.Usuxgru.AsNoTracking().Where(u => u.Usuari == yo).Select(u => u.Grupo).ToListAsync(ct);
        // Removing Seguridad from a group the caller is not in never takes the caller's own access
        // away.
        if (!misGrupos.Contains(dto.Grupo.Value))
        {
            return null; // Está tocando a OTRO grupo: el suyo no se afecta.
        }

        // ¿Le queda Seguridad por otra vía que no es esta?
        var directo = await db.Perusuarios.AsNoTracking()
            .Where(p => p.Usuari == yo)
            .ToListAsync(ct);
        if (directo.Any(p => p.Habili == true && string.Equals(
            (p.Casous ?? string.Empty).Trim(), codigo, StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        // Only the caller's other groups count as another route; the group being removed is left
        // out, since after this change it no longer grants Seguridad.
        var otrosGrupos = misGrupos.Where(g => g != dto.Grupo.Value).ToList();
        var deOtro = (await db.Pergrupo.AsNoTracking()
                .Where(p => otrosGrupos.Contains(p.Grupo))
                .Select(p => p.Casous!)
                .ToListAsync(ct))
            .Select(c => (c ?? string.Empty).Trim())
            .Any(c => string.Equals(c, codigo, StringComparison.OrdinalIgnoreCase));

        // Null lets the change through; the message blocks it. Example: a caller in groups 3 and 7
        // removing Seguridad from 3 passes only if group 7 still grants it or a direct row exists.
        return deOtro ? null : SeguridadVacia;
    }
}
