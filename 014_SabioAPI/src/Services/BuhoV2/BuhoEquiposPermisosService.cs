/*
 * Lists the company's operators with their Búho permission levels and when they last used Búho,
 * and saves the levels of one non-root operator. ListarAsync reads enabled users and finds each
 * one's latest "BUHO " log date within the last six months. A newer contact from a live device
 * replaces that date, and each user's levels are then resolved from the stored permission codes.
 * GrabarAsync checks that the user exists and is not root, creates any missing Búho use cases,
 * writes the requested codes through the user-management service and publishes a live "permisos"
 * event. When there is no session or an exception occurs, both methods return a failed DTO instead
 * of throwing.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Interfaces.BuhoV2;
using QuataTia.DTOs.BuhoV2;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.GestionUsuarios;

namespace SabioAPI.Services.BuhoV2;

/// <summary>Equipos - Permisos (la pestaña "Permisos de usuario"). Los
/// permisos de Búho de los operarios de la empresa, con su nivel y el
/// último uso.</summary>
public partial class BuhoEquiposPermisosService : BuhoServiceBase, IBuhoEquiposPermisosService
{
    private readonly ISabioDbContextFactory _dbFactory;
    private readonly ISistemaConfigService _sistemaConfig;
    private readonly IGestionUsuariosService _gestionUsuarios;
    private readonly IBuhoEnVivo _enVivoApp;
    private readonly IBuhoEquiposEnVivo _equiposEnVivo;

    /// <summary>
    /// Window for the last-use search: a log entry older than six months is ignored, so the user
    /// shows no last use unless a live device supplies one.
    /// </summary>
    private const int MesesUltimoUso = 6;

    public BuhoEquiposPermisosService(IHttpContextAccessor httpContextAccessor, ISabioDbContextFactory dbFactory,
                                      ISistemaConfigService sistemaConfig, IGestionUsuariosService gestionUsuarios, IBuhoEnVivo enVivoApp, IBuhoEquiposEnVivo equiposEnVivo)
        : base(httpContextAccessor)
    {
        _dbFactory = dbFactory;
        _sistemaConfig = sistemaConfig;
        _gestionUsuarios = gestionUsuarios;
        _enVivoApp = enVivoApp;
        _equiposEnVivo = equiposEnVivo;
    }

    public async Task<PermisosEquiposBuhoDTO> ListarAsync()
    {
        if (SinSesion(out var falla))
        {
            return new PermisosEquiposBuhoDTO { Success = false, Error = falla };
        }

        try
        {
            // One context per company alias, disposed when the method ends, whichever way it
            // leaves.
            await using var db = _dbFactory.CreateDbContext(Alias);

            // Counts back from midnight today rather than from the current time, so the window
            // spans whole days.
            var desde = DateTime.Today.AddMonths(-MesesUltimoUso);

            // Only positive user numbers are listed, and a null Habili still counts as enabled
            // because the test is against false, not equal to true.
            var usuarios = await db.Usuarios.AsNoTracking()
                .Where(u => u.Numero > 0 && u.Habili != false)
                .Select(u => new { Numero = u.Numero, Login = u.Login, Nombre = u.Nombre, Esroot = u.Esroot })
                .ToListAsync();

            // Último uso de Búho: la última fecha de log con el equipo en uso
            // BUHO. Todo en una consulta, para no traer el log entero.
            var logs = await db.Logs.AsNoTracking()
                .Where(l => l.Winuse != null && l.Winuse.StartsWith("BUHO ") && l.Fecha >= desde)
                .GroupBy(l => l.Usuari)
                .Select(g => new { Usuario = g.Key, Ultimo = g.Max(l => l.Fecha) })
                .ToDictionaryAsync(x => x.Usuario, x => x.Ultimo);

            // Los equipos en vivo también cuentan: si su último contacto es
            // más reciente que el log, manda ese.
            foreach (var equipo in _equiposEnVivo.Todos(Alias))
            {
                // The patterns both unwrap the nullable values and skip devices that have no
                // positive user number or no contact time.
                if (equipo.Usuario is short numero && numero > 0 && equipo.UltimoContacto is DateTime contacto)
                {
                    // Keeps the later of the log date and the live contact. A user seen only on a
                    // live device gets that contact even if it falls outside the six-month window.
                    if (!logs.TryGetValue(numero, out var previo) || contacto > previo)
                    {
                        logs[numero] = contacto;
                    }
                }
            }

            // Map keyed by user number, holding only the Búho codes.
            var permisos = await _sistemaConfig.GetPermisosDeUsuariosAsync(Alias, BuhoPermisos.Codigos);

            var lista = new List<PermisosOperarioBuhoDTO>(usuarios.Count);
            foreach (var u in usuarios)
            {
                // Root users, and any user with no entry in the map, are shown with every level;
                // only users that have an entry go through BuhoPermisos.Desde.
                var n = u.Esroot == true || !permisos.TryGetValue(u.Numero, out var Datos)
                    ? BuhoPermisos.Niveles.Todo : BuhoPermisos.Desde(Datos);

                lista.Add(new PermisosOperarioBuhoDTO
                {
                    Usuario = u.Numero,
                    Nombre = (u.Nombre ?? string.Empty).Trim(),
                    Login = (u.Login ?? string.Empty).Trim(),
                    EsRoot = u.Esroot == true,
                    Limitado = n.Limitado,
                    Niveles = BuhoPermisos.Dto(n),
                    UltimoUso = logs.TryGetValue(u.Numero, out var fecha) ? fecha : null
                });
            }

            return new PermisosEquiposBuhoDTO
            {
                // Con Búho y sin usar, abajo; entre los usados, el más reciente arriba.
                Operarios = lista
                    .OrderByDescending(o => o.UltimoUso.HasValue)
                    .ThenByDescending(o => o.UltimoUso)
                    .ThenBy(o => o.Nombre, StringComparer.CurrentCultureIgnoreCase)
                    .ToList()
            };
        }
        catch (Exception ex)
        {
            return FallaInesperada<PermisosEquiposBuhoDTO>(ex, "Permisos",
                "leer los permisos de Búho de los operarios");
        }
    }

    public async Task<ResponseModelDTO> GrabarAsync(short usuario, GrabarPermisosBuhoRequest pedido)
    {
        if (SinSesion(out var falla))
        {
            return new ResponseModelDTO { Success = false, Error = falla };
        }

        try
        {
            await using var db = _dbFactory.CreateDbContext(Alias);

            // Los permisos de un root no se pueden limitar: se tratan como
            // Todo siempre.
            var u = await db.Usuarios.AsNoTracking()
                .Where(u => u.Numero == usuario)
                .Select(u => new { u.Esroot, u.Habili })
                .FirstOrDefaultAsync();

            // A non-positive number is rejected even if a row exists, matching the listing, which
            // never shows such users.
            if (u is null || usuario <= 0)
            {
                return Falla<ResponseModelDTO>("USUARIO_INEXISTENTE", "Ese usuario no existe en esta empresa.", 404);
            }

            if (u.Esroot == true)
            {
                return Falla<ResponseModelDTO>("USUARIO_ROOT", "Es un usuario root: tiene todos los permisos y no se le pueden limitar.", 422);
            }

            // Runs before the write, so every code in the matrix already has its use case.
            await AsegurarPermisosAsync(db);

            // AGrabar turns the request into code and state pairs, and each state goes into the
            // line's Habili.
            await _gestionUsuarios.GrabarPermisosUsuarioAsync(Alias, new GrabarPermisosMatrizDTO
            {
                Numero = usuario,
                Items = BuhoPermisos.AGrabar(pedido).Select(p => new PermisoMatrizLineaDTO { Codigo = p.Codigo, Habili = p.Estado }).ToList()
            });

            // Aviso en vivo: la app del operario recarga sus permisos.
            _enVivoApp.Publicar(Alias, new EventoPedidoBuhoDTO { Tipo = "permisos", Usuario = usuario });

            // Success is an empty response with no fields set.
            return new ResponseModelDTO();
        }
        catch (Exception ex)
        {
            return FallaInesperada<ResponseModelDTO>(ex, "Permisos",
                "grabar los permisos de Búho del operario");
        }
    }

    /// <summary>Da de alta, en los casos de uso de la empresa, los permisos de Búho que todavía no están.</summary>
    private async Task AsegurarPermisosAsync(SabioDbContext.SabioDbContext db)
    {
        // Codes are trimmed so that the Contains check below compares them with the bare codes in
        // BuhoPermisos.Codigos.
        var existentes = await db.Usecase.AsNoTracking()
            .Where(u => BuhoPermisos.Codigos.Contains(u.Codigo))
            .Select(u => u.Codigo.Trim())
            .ToListAsync();
        foreach (var codigo in BuhoPermisos.Codigos.Where(c => !existentes.Contains(c)))
        {
            // Descripciones must hold an entry for every code in Codigos, because each missing
            // code is created with its description.
            await _sistemaConfig.EnsureApiPermisoUsecaseExistsAsync(Alias, codigo, BuhoPermisos.Descripciones[codigo]);
        }
    }
}
