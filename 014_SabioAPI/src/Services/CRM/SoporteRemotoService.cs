/*
 * Keeps a directory of PCs that run the remote support installer, stored in the rows of
 * Crm_Soporte. Installers call AvisarAsync and ConsultarClienteAsync without a user, so those two
 * methods are rate-limited through the shared static Llamadas counter and always open the database
 * of AliasCrm. Operators call ListarAsync, OpcionesAsync and ModificarAsync, which open the
 * database named by the alias in the current user's claims. All paths resolve the customer account
 * through BuscarClienteAsync, and AvisarAsync also tries VincularEquipoAsync to tie the PC to an
 * existing equipment record.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Extensions;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Directorio de PCs con el instalador de Soporte Remoto.
/// Cada PC se anuncia con su ID de RustDesk y el CUIT del cliente, y se vincula a la cuenta, la sucursal y el equipo.
/// </summary>
public partial class SoporteRemotoService : ServiceErrorBase, ISoporteRemotoService
{
    /// <summary> Sin avisos durante este tiempo, la máquina ya no figura en línea. </summary>
    public static readonly TimeSpan VentanaEnLinea = TimeSpan.FromMinutes(5);

    // Conteo en memoria de llamadas por clave, para limitar avisos y consultas por minuto.
    private static readonly ConcurrentDictionary<string, (DateTime Desde, int Conteo)> Llamadas = new();

    /// <summary>
    /// Injected dependencies, assigned once in the constructor; the factory opens a new context per
    /// call, so no context is shared between requests.
    /// </summary>
    private ISabioDbContextFactory dbContextFactory;
    private IHttpContextAccessor httpContextAccessor;
    private IConfiguracionEmpresasService configuracionEmpresas;

    /// <summary>Empresa que guarda el directorio de soporte. Si no está configurada, el servidor no tiene el directorio.</summary>
    private const string AliasCrm = "seldetia";

    /// <summary>
    /// Avisos are counted per RustDesk ID, while CUIT lookups are counted per caller IP, each
    /// within a window of roughly one minute.
    /// </summary>
    private const int MaxAvisosPorMinuto = 10;
    private const int MaxConsultasPorMinuto = 30;

    public SoporteRemotoService(ISabioDbContextFactory dbContextFactory, IHttpContextAccessor httpContextAccessor, IConfiguracionEmpresasService configuracionEmpresas)
    {
        this.dbContextFactory = dbContextFactory;
        this.httpContextAccessor = httpContextAccessor;
        this.configuracionEmpresas = configuracionEmpresas;
    }

    /// <summary>
    /// Accepts only 6 to 12 digits with nothing around them; input is trimmed before matching, so
    /// surrounding spaces do not cause a rejection.
    /// </summary>
    [GeneratedRegex(@"^\d{6,12}$")]
    private static partial Regex RustIdRegex();

    /// <summary>
    /// Requires the dashed form 2-8-1 digits; a CUIT sent as bare digits is rejected here even
    /// though BuscarClienteAsync could match it.
    /// </summary>
    [GeneratedRegex(@"^\d{2}-\d{8}-\d$")]
    private static partial Regex CuitRegex();

    /// <inheritdoc cref="ISoporteRemotoService.AvisarAsync"/>
    public async Task<SoporteAvisoRespuestaDTO> AvisarAsync(SoporteAvisoDTO datos, string ip)
    {
        var rustId = (datos.RustDeskId ?? string.Empty).Trim();
        var cuit = (datos.Cuit ?? string.Empty).Trim();

        // Format checks run before DentroDelLimite, so malformed IDs never create entries in the
        // shared counter.
        if (!RustIdRegex().IsMatch(rustId))
        {
            return Rechazo("El ID de RustDesk no es válido.");
        }

        if (!CuitRegex().IsMatch(cuit))
        {
            return Rechazo("El CUIT tiene que tener el formato 12-12345678-1.");
        }

        // Keyed by RustDesk ID, so one noisy PC cannot use up the quota of other PCs that call
        // from the same IP.
        if (!DentroDelLimite("aviso:" + rustId, MaxAvisosPorMinuto))
        {
            return Rechazo("Demasiados avisos seguidos.");
        }

        if (!TieneCrm())
        {
            return Rechazo("Este servidor no tiene el directorio de soporte.");
        }

        try
        {
            // Always uses the CRM alias, because the installer has no user whose alias could pick
            // a database.
            using var db = dbContextFactory.CreateDbContext(AliasCrm);
            var fila = await db.Crm_Soporte.FirstOrDefaultAsync(s => s.Rustid == rustId);

            // La vinculación al cliente solo corre la primera vez o cuando el instalador lo pide.
            string? cliente = null;

            // Tracked query result: any changes made to fila below are written by the single
            // SaveChangesAsync at the end.
            if (fila == null || datos.Instalacion)
            {
                var cliente_ = await BuscarClienteAsync(db, cuit);

                // An unknown CUIT rejects the whole aviso, so a PC is never created or moved to a
                // non-customer, and the heartbeat fields are not updated either.
                if (cliente_ is null)
                {
                    return Rechazo("Ese CUIT no es cliente de MelvaZa.");
                }

                if (fila == null)
                {
                    fila = new Crm_SoporteModel { Rustid = rustId, Alta = DateTime.Now };
                    db.Crm_Soporte.Add(fila);
                }
                else if (fila.Cuenta != cliente_.Numint)
                {
                    // La PC cambió de cliente: la sucursal y el equipo del anterior ya no aplican.
                    fila.Sucursal = null;
                    fila.Equipo_Id = null;
                }

                // Estado 0 here also reactivates a PC that an operator had deactivated, whenever
                // the installer reports an installation.
                fila.Cuenta = cliente_.Numint;
                fila.Cuit = cuit;
                // An empty custom name falls back to the machine name; both are trimmed and cut to
                // 60 characters by Recortar.
                fila.Nombre = Recortar(string.IsNullOrWhiteSpace(datos.Nombre) ? datos.Maquina : datos.Nombre, 60);
                fila.Estado = 0;

                cliente = cliente_.Nombre;
            }

            // These heartbeat fields are refreshed on every aviso, including plain periodic ones
            // that skip the client linking above.
            fila.Maquina = Recortar(datos.Maquina, 60);
            fila.Hardid = Recortar(datos.HardId, 32);
            fila.Version = Recortar(datos.Version, 20);
            // The IP is supplied by the caller; it is stored trimmed to 40 characters, which fits
            // an IPv6 text form.
            fila.Ippublica = Recortar(ip, 40);
            fila.Ultaviso = DateTime.Now;

            // Runs after Cuenta is set, because VincularEquipoAsync only links an equipment whose
            // latest event belongs to fila.Cuenta; a PC that is already linked is never
            // re-checked.
            if (string.IsNullOrEmpty(fila.Equipo_Id))
            {
                await VincularEquipoAsync(db, fila);
            }

            await db.SaveChangesAsync();

            // Cliente stays null on heartbeats that skipped the linking, so the installer only
            // gets the customer name on first contact or on installation.
            return new SoporteAvisoRespuestaDTO { Ok = true, Cliente = cliente };
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "No se pudo registrar el aviso de soporte de {RustId}", rustId);
            return Rechazo("No se pudo registrar el aviso.");
        }
    }

    /// <inheritdoc cref="ISoporteRemotoService.ConsultarClienteAsync"/>
    public async Task<SoporteAvisoRespuestaDTO> ConsultarClienteAsync(string cuit, string ip)
    {
        cuit = (cuit ?? string.Empty).Trim();

        if (!CuitRegex().IsMatch(cuit))
        {
            return Rechazo("El CUIT tiene que tener el formato 12-12345678-1.");
        }

        // Keyed by IP; a null IP becomes "?", so all such callers share one bucket of 30 per
        // minute.
        if (!DentroDelLimite("cuit:" + (ip ?? "?"), MaxConsultasPorMinuto))
        {
            return Rechazo("Demasiadas consultas seguidas. Esperá un minuto.");
        }

        if (!TieneCrm())
        {
            return Rechazo("Este servidor no tiene el directorio de soporte.");
        }

        try
        {
            using var db = dbContextFactory.CreateDbContext(AliasCrm);
            var cliente = await BuscarClienteAsync(db, cuit);

            return cliente is null
                ? Rechazo("Ese CUIT no es cliente de MelvaZa.")
                : new SoporteAvisoRespuestaDTO { Ok = true, Cliente = cliente.Nombre };
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "No se pudo consultar el CUIT del instalador de soporte");
            return Rechazo("No se pudo consultar el CUIT.");
        }
    }

    /// <inheritdoc cref="ISoporteRemotoService.ListarAsync"/>
    public async Task<List<SoporteEquipoDTO>> ListarAsync(int? cuenta, string? buscar, bool incluirBajas)
    {
        // The alias comes from the signed-in user; with no HttpContext or no alias claim the
        // method returns an empty list instead of an error.
        var alias = httpContextAccessor.HttpContext?.User.GetAlias();

        if (string.IsNullOrEmpty(alias))
        {
            // Sin empresa en el usuario no hay directorio que leer.
            return [];
        }

        try
        {
            using var db = dbContextFactory.CreateDbContext(alias);

            // No tracking, since the rows are only read and projected.
            var consulta = db.Crm_Soporte.AsNoTracking();

            // Account and Estado filters run in the database; the free-text filter runs later in
            // memory because it also searches the resolved customer, branch and equipment names.
            if (cuenta.HasValue)
            {
                consulta = consulta.Where(s => s.Cuenta == cuenta.Value);
            }

            if (!incluirBajas)
            {
                consulta = consulta.Where(s => s.Estado == 0);
            }

            var filtradas = await consulta.ToListAsync();

            if (filtradas.Count == 0)
            {
                return [];
            }

            // Distinct account numbers drive the batch lookups below, so the number of queries
            // does not grow with the number of PCs.
            var cuentas = filtradas.Select(f => f.Cuenta).Distinct().ToList();

            // Nombres de cuenta, sucursales y equipos se resuelven en consultas aparte, no una por fila.
            var nombres = await db.Cuentas.AsNoTracking()
                .Where(c => cuentas.Contains(c.Numint))
                .Select(c => new { c.Numint, c.Nombre })
                .ToDictionaryAsync(c => c.Numint, c => c.Nombre);

            // Loaded as a list rather than a dictionary because a branch is identified by both
            // account and number; each PC searches it linearly.
            var sucursales = await db.Crm_Sucursales.AsNoTracking()
                .Where(s => cuentas.Contains(s.Cuenta))
                .Select(s => new { s.Cuenta, s.Numero, s.Nombre, s.Base })
                .ToListAsync();

            // Solo las PCs que ya tienen un equipo vinculado.
            var idsEquipo = filtradas
                .Where(f => !string.IsNullOrEmpty(f.Equipo_Id))
                .Select(f => f.Equipo_Id!)
                .Distinct()
                .ToList();

            // The case-insensitive comparer lets an Equipo_Id that differs from the equipment Id
            // only in letter case still resolve to a name.
            var equipos = await db.Crm_Equipos.AsNoTracking()
                .Where(c => idsEquipo.Contains(c.Id))
                .Select(e => new { e.Id, e.Nombre, e.Descri })
                .ToDictionaryAsync(e => e.Id, e => NombreEquipoSabio(e.Id, e.Nombre, e.Descri), StringComparer.OrdinalIgnoreCase);

            // Example: at 10:00 the limit is 09:55, so a PC whose last aviso was at 09:54 shows as
            // offline, and a deactivated PC is always offline.
            var limite = DateTime.Now - VentanaEnLinea;

            IEnumerable<SoporteEquipoDTO> resultado = filtradas
                .Select(f =>
                {
                    var sucursal = sucursales.FirstOrDefault(s => s.Cuenta == f.Cuenta && s.Numero == f.Sucursal);

                    return new SoporteEquipoDTO
                    {
                        RustDeskId = f.Rustid,
                        Nombre = f.Nombre,
                        Cuit = f.Cuit,
                        Cuenta = f.Cuenta ?? 0,
                        Cliente = nombres.GetValueOrDefault(f.Cuenta ?? 0)?.Trim(),
                        Sucursal = f.Sucursal,
                        NombreSucursal = sucursal?.Nombre?.Trim(),
                        Base = sucursal?.Base?.Trim(),
                        EquipoId = string.IsNullOrEmpty(f.Equipo_Id) ? null : f.Equipo_Id,
                        EquipoNombre = string.IsNullOrEmpty(f.Equipo_Id) ? null : equipos.GetValueOrDefault(f.Equipo_Id),
                        Maquina = f.Maquina,
                        HardId = f.Hardid,
                        IpPublica = f.Ippublica,
                        Version = f.Version,
                        Baja = f.Estado != 0,
                        Alta = f.Alta,
                        UltimoAviso = f.Ultaviso,
                        EnLinea = f.Estado == 0 && f.Ultaviso >= limite
                    };
                });

            // The search is case-insensitive and matches a substring in any of the listed fields;
            // null fields are skipped.
            if (!string.IsNullOrWhiteSpace(buscar))
            {
                var texto = buscar.Trim();
                resultado = resultado.Where(s => new[] { s.Nombre, s.RustDeskId, s.Cliente, s.Cuit, s.Maquina, s.NombreSucursal, s.EquipoNombre }.Any(v => v != null && v.Contains(texto, StringComparison.OrdinalIgnoreCase)));
            }

            // The ToList call runs the deferred projection and filter only once, on the final
            // sorted list.
            return resultado.OrderBy(s => s.Cliente).ThenBy(s => s.NombreSucursal).ThenBy(s => s.Nombre).ToList();
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "No se pudo leer el directorio de soporte");
            // Any failure also yields an empty list, so callers cannot tell an error from an empty
            // directory except through the log.
            return [];
        }
    }

    /// <inheritdoc cref="ISoporteRemotoService.OpcionesAsync"/>
    public async Task<SoporteOpcionesDTO> OpcionesAsync(string cuit)
    {
        var alias = httpContextAccessor.HttpContext?.User.GetAlias();
        cuit = (cuit ?? string.Empty).Trim();

        // A missing alias or a badly formed CUIT returns an empty options object instead of an
        // error.
        if (string.IsNullOrEmpty(alias) || !CuitRegex().IsMatch(cuit))
        {
            return new SoporteOpcionesDTO();
        }

        try
        {
            using var db = dbContextFactory.CreateDbContext(alias);

            // La cuenta por CUIT, con sus sucursales y sus equipos.
            var cliente = await BuscarClienteAsync(db, cuit);

            if (cliente is null)
            {
                return new SoporteOpcionesDTO();
            }

            var sucursales = await db.Crm_Sucursales.AsNoTracking()
                .Where(s => s.Cuenta == cliente.Numint)
                .OrderBy(s => s.Numero)
                .Select(s => new { s.Numero, s.Nombre })
                .ToListAsync();

            // Only rows with an equipment Id are kept; the view can return the same equipment on
            // several rows.
            var equipos = await db.V_Crm_Equipos.AsNoTracking()
                .Where(e => e.Numint == cliente.Numint && e.Id_Equipo != null)
                .Select(e => new { e.Id_Equipo, e.Nombre_Equipo, e.Descri_Equipo, e.Nrosuc, e.Sucursal })
                .ToListAsync();

            // Rows are grouped by equipment Id regardless of letter case, and the first row of
            // each group is kept, including its branch, so each equipment appears once.
            var opciones = equipos
                .GroupBy(e => e.Id_Equipo!, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .Select(e => new SoporteOpcionDTO
                {
                    Valor = e.Id_Equipo!,
                    Texto = string.IsNullOrWhiteSpace(e.Sucursal)
                        ? NombreEquipoSabio(e.Id_Equipo!, e.Nombre_Equipo, e.Descri_Equipo)
                        : NombreEquipoSabio(e.Id_Equipo!, e.Nombre_Equipo, e.Descri_Equipo) + " · " + e.Sucursal.Trim(),
                    Sucursal = e.Nrosuc
                })
                .OrderBy(e => e.Texto)
                .ToList();

            // Branch values are sent as text numbers, and an unnamed branch is shown as "Sucursal"
            // followed by its number.
            return new SoporteOpcionesDTO
            {
                Cuenta = cliente.Numint,
                Cliente = cliente.Nombre,
                Sucursales = sucursales
                    .Select(s => new SoporteOpcionDTO
                    {
                        Valor = s.Numero.ToString(),
                        Texto = string.IsNullOrWhiteSpace(s.Nombre) ? $"Sucursal {s.Numero}" : s.Nombre.Trim()
                    })
                    .ToList(),
                Equipos = opciones
            };
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "No se pudieron leer las opciones de soporte del CUIT");
            return new SoporteOpcionesDTO();
        }
    }

    /// <inheritdoc cref="ISoporteRemotoService.ModificarAsync"/>
    public async Task<ErrorModelDTO?> ModificarAsync(string rustId, SoporteModificarRequestDTO pedido)
    {
        var alias = httpContextAccessor.HttpContext?.User.GetAlias();

        // This method needs a user alias; without one the result is an unauthorized error, unlike
        // the read methods, which return empty results.
        if (string.IsNullOrEmpty(alias))
        {
            return CreateUnauthorizedError(null);
        }

        var cuit = (pedido.Cuit ?? string.Empty).Trim();

        if (!CuitRegex().IsMatch(cuit))
        {
            return CreateParameterError("El CUIT tiene que tener el formato 12-12345678-1.");
        }

        try
        {
            using var db = dbContextFactory.CreateDbContext(alias);
            // The row is looked up by the exact RustDesk ID from the route; the value is not
            // trimmed or checked against the format.
            var fila = await db.Crm_Soporte.FirstOrDefaultAsync(s => s.Rustid == rustId);

            if (fila is null)
            {
                return CreateNotFoundError("Esa PC ya no está en el directorio.");
            }

            var cliente = await BuscarClienteAsync(db, cuit);

            if (cliente is null)
            {
                return CreateParameterError("Ese CUIT no es cliente.");
            }

            // A null Sucursal skips this check and then clears the branch on the row.
            if (pedido.Sucursal.HasValue)
            {
                var sucursal = await db.Crm_Sucursales.AnyAsync(s => s.Cuenta == cliente.Numint && s.Numero == pedido.Sucursal.Value);

                if (!sucursal)
                {
                    return CreateParameterError("La sucursal no es de ese cliente.");
                }
            }

            // A blank equipment Id clears the link; otherwise the trimmed Id must exist in
            // Crm_Equipos.
            var equipoId = string.IsNullOrWhiteSpace(pedido.EquipoId) ? null : pedido.EquipoId.Trim();

            if (equipoId is not null)
            {
                // El equipo tiene que existir en la tabla de equipos.
                var equipo = await db.Crm_Equipos.AnyAsync(e => e.Id == equipoId);

                if (!equipo)
                {
                    return CreateParameterError("Ese equipo de Sabio no existe.");
                }
            }

            // Every check passed, so all editable fields are overwritten together; Nombre follows
            // the Recortar rules, so a blank name is stored as null.
            fila.Cuenta = cliente.Numint;
            fila.Cuit = cuit;
            fila.Nombre = Recortar(pedido.Nombre, 60);
            fila.Sucursal = pedido.Sucursal;
            fila.Equipo_Id = equipoId;
            fila.Estado = pedido.Baja != false ? (short)1 : (short)0;

            await db.SaveChangesAsync();

            // A null result means success; each failure is returned as an error model rather than
            // thrown.
            return null;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "No se pudo modificar la PC {RustId} del directorio de soporte", rustId);
            return CreateGenericError("No se pudieron guardar los cambios.", ex, 500);
        }
    }

    /// <summary>
    /// Nombre legible del equipo: el nombre si no repite el Id; si no, el nombre de máquina que trae la descripción;
    /// si tampoco está, el Id.
    /// </summary>
    private static string NombreEquipoSabio(string id, string? nombre, string? descri)
    {
        // Example: with Id "abc123" and name "ABC123", the name only repeats the Id, so the
        // description is checked next.
        if (!string.IsNullOrWhiteSpace(nombre) && !string.Equals(nombre.Trim(), id, StringComparison.OrdinalIgnoreCase))
        {
            return nombre.Trim();
        }

        // A null description gives -1 and the result is the Id.
        var marca = descri?.IndexOf("Nombre de Maquina:", StringComparison.OrdinalIgnoreCase) ?? -1;

        if (marca < 0)
        {
            return id;
        }

        // Example: a description containing "Nombre de Maquina: PC-01" followed by a line break
        // gives "PC-01"; the text runs from the marker to the end of that line.
        var resto = descri![(marca + "Nombre de Maquina:".Length)..].Trim();
        var fin = resto.IndexOfAny(['\r', '\n']);

        return (fin >= 0 ? resto[..fin] : resto).Trim();
    }

    /// <summary>Devuelve false al pasarse del máximo. Poda sola las entradas vencidas para que no crezca.</summary>
    private static bool DentroDelLimite(string clave, int maximo)
    {
        // UTC keeps the one-minute windows steady when the local clock changes.
        var ahora = DateTime.UtcNow;

        // AddOrUpdate may run the update function more than once when calls race, but each attempt
        // builds a new tuple from the previous value, so the stored count stays consistent. A
        // window starts at the first call and resets once more than 60 seconds have passed since
        // then.
        var (_, conteo) = Llamadas.AddOrUpdate(
            clave,
            _ => (ahora, 1),
            (_, previo) => (ahora - previo.Desde).TotalSeconds > 60 ? (ahora, 1) : (previo.Desde, previo.Conteo + 1));

        // Cleanup only starts above 5000 keys, and then removes keys whose window began more than
        // 120 seconds ago, so active windows are never dropped.
        if (Llamadas.Count > 5000)
        {
            foreach (var viejo in Llamadas.Where(kv => (ahora - kv.Value.Desde).TotalSeconds > 120).Select(kv => kv.Key).ToList())
            {
                Llamadas.TryRemove(viejo, out _);
            }
        }

        // Example: with a maximum of 10, calls 1 through 10 within one window pass and the
        // eleventh returns false; rejected calls still increase the count.
        return conteo <= maximo;
    }

    /// <summary>
    /// The directory exists only if the CRM alias has a company configuration; the public methods
    /// check this before opening a context.
    /// </summary>
    private bool TieneCrm()
    {
        return configuracionEmpresas.ObtenerConfigPorAlias(AliasCrm) != null;
    }

    /// <summary>
    /// Quita espacios y corta al largo indicado. Un valor vacío queda en null.
    /// </summary>
    private static string Recortar(string? valor, int largo)
    {
        if (string.IsNullOrWhiteSpace(valor))
        {
            return null!;
        }

        var limpio = valor.Trim();
        // Example: a value of 70 characters with a limit of 60 keeps the first 60 characters after
        // trimming.
        return limpio.Length > largo ? limpio[..largo] : limpio;
    }

    private sealed record CuentaCliente(int Numint, string Nombre);

    /// <summary>
    /// Busca la cuenta cliente por CUIT, con guiones o solo con los dígitos. Si hay varias, usa la de menor número.
    /// </summary>
    private static async Task<CuentaCliente?> BuscarClienteAsync(SabioDbContext.SabioDbContext db, string cuit)
    {
        // Example: "20-12345678-9" also yields "20123456789", so accounts stored with either form
        // match.
        var digitos = new string(cuit.Where(char.IsDigit).ToArray());

        // Only accounts of Tipo 1 are considered; ordering by Numint makes the first candidate the
        // lowest account number.
        var candidatos = await db.Cuentas.AsNoTracking()
            .Where(c => c.Tipo == 1 && (c.Cuit == cuit || c.Cuit == digitos))
            .OrderBy(c => c.Numint)
            .Select(c => new CuentaCliente(c.Numint, c.Nombre!))
            .ToListAsync();

        if (candidatos.Count > 1)
        {
            // Duplicate CUITs are logged but do not stop the lookup.
            MyLogger.logger.Warning("Soporte remoto: {Cantidad} clientes con el CUIT {Cuit}. Se usa {Numint}.", candidatos.Count, cuit, candidatos[0].Numint);
        }

        var cliente = candidatos.FirstOrDefault();

        // The name is returned trimmed, which is why callers can use it directly in responses.
        return cliente is null ? null : cliente with { Nombre = cliente.Nombre?.Trim()! };
    }

    /// <summary>
    /// Vincula la PC con un equipo: primero por Hardware ID y, si no, por el ID de RustDesk guardado en el equipo.
    /// Solo vincula si el último evento del equipo es de la misma cuenta, y no pisa una sucursal ya puesta.
    /// </summary>
    private static async Task VincularEquipoAsync(SabioDbContext.SabioDbContext db, Crm_SoporteModel fila)
    {
        string? id = null;

        // First match: the Hardware ID used directly as the equipment Id.
        if (!string.IsNullOrEmpty(fila.Hardid))
        {
            var coincide = await db.Crm_Equipos.AnyAsync(e => e.Id == fila.Hardid);

            if (coincide)
            {
                id = fila.Hardid;
            }
        }

        if (id is null)
        {
            // Exactamente uno o nada: si hay varios el operador elige a mano desde el listado.
            var candidatos = await db.Crm_Equipos.AsNoTracking()
                .Where(e => e.Anydes == fila.Rustid)
                .Select(e => e.Id)
                .Take(2)
                .ToListAsync();

            if (candidatos.Count == 1)
            {
                id = candidatos[0];
            }
        }

        if (id is null)
        {
            return;
        }

        // The equipment's latest event, by highest Numero, decides which account and branch it
        // currently belongs to.
        var equipo = await db.Crm_Equipos_Events.AsNoTracking()
            .Where(e => e.Equipo_Id == id)
            .OrderByDescending(e => e.Numero)
            .Select(e => new { e.Cuenta, e.Sucursal })
            .FirstOrDefaultAsync();

        // Un equipo de otro cliente no se vincula aunque coincida.
        if (equipo is not null && equipo.Cuenta == fila.Cuenta)
        {
            // The link only changes the tracked row; it is saved by the caller's SaveChangesAsync.
            fila.Equipo_Id = id;

            fila.Sucursal ??= equipo.Sucursal;
        }
    }

    /// <summary>
    /// Installer-facing failures are returned as Ok false with a message instead of an error model,
    /// so the installer always gets the same response type.
    /// </summary>
    private static SoporteAvisoRespuestaDTO Rechazo(string mensaje) => new() { Ok = false, Mensaje = mensaje };
}
