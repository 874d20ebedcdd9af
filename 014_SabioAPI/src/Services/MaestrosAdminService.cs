/*
 * Saves accounts and salespeople, and changes their portal access, for an agent acting on behalf
 * of a user. Each public method opens its own database context for the given alias and disposes it
 * in a finally block. Before writing, each one checks write permission through the guard for the
 * ABM object involved. Accounts go through the accounts service's ABM engine: an existing account
 * is read as a detail, the request fields are applied over it, and the detail is sent back with a
 * derived use-case code. Salespeople are written directly to the salesperson table through the
 * context and saved with SaveChangesAsync.
 */
using System.Security.Claims;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Cuentas;
using QuataTia.DTOs.Cuentas.ABM;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services;

/// <summary>
/// Operaciones de maestros que el agente pide: grabar una cuenta, cambiarle el acceso al portal y
/// grabar un vendedor o su acceso.
///
/// Reglas que la UI respeta y el agente no puede saltarse:
///   * Quien hace la operación es el usuario al que le habló. El permiso se corre con el alias del
///     pedido y, si no llega, con el del usuario autenticado.
///   * El permiso de escritura por objeto manda: <see cref="IAbmPermisoGuard"/> lo frena con mensaje,
///     como hace la UI.
///   * En el alta, la cuenta se arma sobre un molde tomado de la cuenta más reciente del mismo tipo.
///   * La clave de la cuenta la graba el motor de ABM; la del vendedor se guarda encriptada en el maestro.
/// </summary>
public sealed partial class MaestrosAdminService : ServiceErrorBase, IMaestrosAdminService
{
    /// <summary>Login de la plantilla web de la que hereda permisos un vendedor nuevo.</summary>
    private const string PlantillaVendedoresWeb = "vendeweb";

    /// <summary>Objeto ABM del maestro de vendedores: el permiso se da por objeto.</summary>
    private const string UseCaseVendedores = "ABMVENDED";

    /// <summary>Ancho del campo de nombre del vendedor.</summary>
    private const int LargoNombreVendedor = 40;

    /// <summary>
    /// Number of rows sent to the accounts service in one batch. With 1200 rows the loop sends
    /// three batches: 0–499, 500–999 and 1000–1199.
    /// </summary>
    private const int FilasPorTanda = 500;

    /// <summary>
    /// Injected collaborators: the HTTP context is read only to get the Alias claim, and the
    /// context factory gives each call its own database context for the requested alias.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ISabioDbContextFactory _sabioDbContextFactory;
    private readonly IAbmPermisoGuard _guard;
    private readonly ICuentasService _cuentasService;

    public MaestrosAdminService(
        IHttpContextAccessor httpContextAccessor,
        ISabioDbContextFactory sabioDbContextFactory,
        IAbmPermisoGuard guard,
        ICuentasService cuentasService)
    {
        _httpContextAccessor = httpContextAccessor;
        _sabioDbContextFactory = sabioDbContextFactory;
        _guard = guard;
        _cuentasService = cuentasService;
    }

    // ---------- cuentas ----------

    public async Task<(string? errorMensaje, int numIntGenerado)> GrabarCuentaAsync(
        string alias, CuentaGrabarRequestDTO dto, CancellationToken ct = default)
    {
        if (dto is null)
        {
            return ("No llegó la cuenta a grabar.", 0);
        }

        // Every early return below still passes through the finally block, so the context is
        // always disposed.
        SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
        try
        {
            // A NumInt of zero or less means a new account; any positive value means an edit of
            // that account.
            bool esAlta = dto.NumInt <= 0;
            if (esAlta && string.IsNullOrWhiteSpace(dto.Nombre))
            {
                return ("Una cuenta nueva necesita nombre.", 0);
            }

            CuentasModel? hoy = esAlta
                ? null
                : await db.Cuentas.AsNoTracking().FirstOrDefaultAsync(c => c.Numint == dto.NumInt, ct);
            if (!esAlta && hoy is null)
            {
                return ($"No existe la cuenta {dto.NumInt}.", 0);
            }

            // The type comes from the request first and from the stored account second. An edit
            // that sends no type keeps its current one, and a new account with no type ends as 0
            // and is rejected.
            short tipo = dto.Tipo ?? hoy?.Tipo ?? 0;
            if (tipo <= 0)
            {
                return ("Falta el tipo de cuenta. Miralo en el catálogo de esta base.", 0);
            }

            // The permission object depends on the account type, so the type has to be known
            // before the guard is asked.
            string useCase = await CuentasAbmPermisos.DeTipoAsync(db, tipo, ct);
            string prefijo = esAlta ? "ALTA" : "MODI";
            string? motivo = await VerificarAsync(alias, useCase, prefijo,
                esAlta ? "dar de alta cuentas" : "modificar cuentas");
            if (motivo is not null)
            {
                return (motivo, 0);
            }

            // A new account starts from the newest account of the same type, and an edit starts
            // from the engine's own detail for that account. Either way, AplicarCambios then only
            // overwrites the fields the request carries.
            CuentaABMDetalleDTO? detalle = esAlta
                ? await MoldeDeAltaAsync(db, tipo, ct)
                : await _cuentasService.ObtenerDetalleABMAsync(dto.NumInt);
            if (detalle is null)
            {
                return ("No se pudo armar la cuenta: no hay ninguna del mismo tipo para tomar de molde.", 0);
            }

            AplicarCambios(detalle, dto, tipo, esAlta);

            // The state letter and the ALTA/MODI prefix both come from esAlta, so the engine gets
            // the same operation the guard approved.
            CuentaABMGrabarRequestDTO request = new CuentaABMGrabarRequestDTO
            {
                Estado = esAlta ? "A" : "M",
                UseCaseCodigo = ObjAbmPermisos.DerivarCodigo(prefijo, useCase),
                Cuenta = detalle
            };

            CuentaABMResponseDTO response = await _cuentasService.GrabarABMAsync(request);
            // A failure with no error detail gets a generic message. On success the generated
            // number falls back to 0 when the engine sends none.
            return !response.Success
                ? (response.Error?.Detail ?? "No se pudo grabar la cuenta.", 0)
                : (null, response.NumIntGenerado ?? 0);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public async Task<(LoteResultado resultado, List<CuentaGrabarRequestDTO> agregadas)> GrabarLoteCuentasAsync(
        string alias, IReadOnlyList<CuentaGrabarRequestDTO> filas, LoteEstado estado,
        Action<int>? avance = null, CancellationToken ct = default)
    {
        LoteResultado resultado = new LoteResultado();
        // Las filas que no llegaron a grabarse (la tanda se frenó o se canceló): vuelven al llamador
        // para seguir el mismo lote en otra pasada.
        List<CuentaGrabarRequestDTO> pendientes = [];
        int procesadas = 0;

        SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
        try
        {
            // Per-call caches: the use case for each type and the guard's answer for each (use
            // case, prefix) pair are looked up once for the whole batch. A null answer means
            // allowed and is cached too.
            Dictionary<short, string> useCasePorTipo = [];
            Dictionary<(string, string), string?> motivoPorPermiso = [];
            for (int desde = 0; desde < filas.Count; desde += FilasPorTanda)
            {
                List<CuentaGrabarRequestDTO> parte = filas.Skip(desde).Take(FilasPorTanda).ToList();
                // Once a batch has failed or cancellation is requested, every later batch is
                // returned whole as pending and nothing more is written.
                if (resultado.Error is not null || ct.IsCancellationRequested)
                {
                    pendientes.AddRange(parte);
                    continue;
                }

                List<CuentaLoteFila> tanda = [];
                List<CuentaGrabarRequestDTO> enTanda = [];
                for (int i = 0; i < parte.Count; i++)
                {
                    CuentaGrabarRequestDTO dto = parte[i];
                    bool esAlta = dto.NumInt <= 0;
                    // Label used in failure messages: the account number for edits, the trimmed
                    // name for new accounts, or the 1-based position in the whole list when there
                    // is no name. For example, desde 500 and i 3 give "fila 504".
                    string clave = !esAlta
                        ? dto.NumInt.ToString()
                        : string.IsNullOrWhiteSpace(dto.Nombre) ? $"fila {desde + i + 1}" : dto.Nombre.Trim();
                    if (esAlta && string.IsNullOrWhiteSpace(dto.Nombre))
                    {
                        resultado.Fallas.Add(clave + ": una cuenta nueva necesita nombre");
                        continue;
                    }

                    // For an edit without a type, the stored type is read. A NumInt that matches
                    // no account reads as 0 and is reported as a missing type, not as a missing
                    // account.
                    short tipo = dto.Tipo ?? (esAlta
                        ? (short)0
                        : await db.Cuentas.AsNoTracking().Where(c => c.Numint == dto.NumInt).Select(c => c.Tipo).FirstOrDefaultAsync(ct));
                    if (tipo <= 0)
                    {
                        resultado.Fallas.Add(clave + ": falta el tipo de cuenta");
                        continue;
                    }

                    if (!useCasePorTipo.TryGetValue(tipo, out string? useCase))
                    {
                        useCase = await CuentasAbmPermisos.DeTipoAsync(db, tipo, ct);
                        useCasePorTipo[tipo] = useCase;
                    }

                    string prefijo = esAlta ? "ALTA" : "MODI";
                    if (!motivoPorPermiso.TryGetValue((useCase, prefijo), out string? motivo))
                    {
                        motivo = await VerificarAsync(alias, useCase, prefijo,
                            esAlta ? "dar de alta cuentas" : "modificar cuentas");
                        motivoPorPermiso[(useCase, prefijo)] = motivo;
                    }
                    // Rows refused here only go to Fallas. They are not pending and are not sent,
                    // but they still count toward procesadas.
                    if (motivo is not null)
                    {
                        resultado.Fallas.Add(clave + ": " + motivo);
                        continue;
                    }

                    // The row keeps a delegate, not a finished detail: the accounts service
                    // applies the changes once it has the detail, the same way GrabarCuentaAsync
                    // does.
                    tanda.Add(new CuentaLoteFila(clave, dto.NumInt, tipo, ObjAbmPermisos.DerivarCodigo(prefijo, useCase),
                        detalle => AplicarCambios(detalle, dto, tipo, esAlta)));
                    enTanda.Add(dto);
                }

                if (tanda.Count > 0)
                {
                    LoteResultado parcial = await _cuentasService.GrabarTandaAsync(tanda, estado, ct);
                    // The batch's own saved rows and failures are added even when it reports an
                    // Error.
                    resultado.Grabados.AddRange(parcial.Grabados);
                    resultado.Fallas.AddRange(parcial.Fallas);
                    if (parcial.Error is not null)
                    {
                        // La tanda se revierte entera: sus filas quedan pendientes.
                        resultado.Error = parcial.Error;
                        pendientes.AddRange(enTanda);
                        continue;
                    }
                }

                // Progress counts the whole batch, including rows refused during validation, and
                // only when the batch did not stop with an error. For example, after two full
                // batches the callback receives 1000.
                procesadas += parte.Count;
                avance?.Invoke(procesadas);
            }
        }
        finally
        {
            await db.DisposeAsync();
        }

        return (resultado, pendientes);
    }

    // ---------- acceso al portal, cuenta ----------

    public async Task<string?> AccesoCuentaAsync(
        string alias, AccesoPortalRequestDTO dto, CancellationToken ct = default)
    {
        // Only edits are allowed here: the account must already exist.
        if (dto is null || dto.NumInt <= 0)
        {
            return "Falta la cuenta a la que darle acceso.";
        }

        SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
        try
        {
            CuentasModel? fila = await db.Cuentas.AsNoTracking().FirstOrDefaultAsync(c => c.Numint == dto.NumInt, ct);
            if (fila is null)
            {
                return $"No existe la cuenta {dto.NumInt}.";
            }

            // Uses the MODI permission of the account's stored type, because access changes are
            // treated as an account modification.
            string useCase = await CuentasAbmPermisos.DeTipoAsync(db, fila.Tipo, ct);
            string? motivo = await VerificarAsync(alias, useCase, "MODI", "cambiar el acceso al portal de una cuenta");
            if (motivo is not null)
            {
                return motivo;
            }

            CuentaABMDetalleDTO? detalle = await _cuentasService.ObtenerDetalleABMAsync(dto.NumInt);
            if (detalle is null)
            {
                return $"No se pudo leer la cuenta {dto.NumInt}.";
            }

            // Unlike AplicarCambios, a blank mail leaves the stored one as it is instead of
            // clearing it.
            if (!string.IsNullOrWhiteSpace(dto.Mail))
            {
                detalle.MAIL = dto.Mail.Trim();
            }

            if (dto.Inhabilitar is not null)
            {
                detalle.HABILI = dto.Inhabilitar.Value;
            }

            // The hint can be a user number or a login, and ResolverPlantillaAsync accepts both.
            // An unknown hint stops the method before anything is saved.
            if (!string.IsNullOrWhiteSpace(dto.PlantillaWeb))
            {
                short? nuevo = await ResolverPlantillaAsync(db, dto.PlantillaWeb, ct);
                if (nuevo is null)
                {
                    return $"No existe el usuario interno '{dto.PlantillaWeb}' para heredarle los permisos.";
                }
                detalle.PERMISO = nuevo.Value;
            }

            // The password goes to the engine in plain text with PasswdCambio set, and the engine
            // stores it. When no password is given, the flag is false and the stored one is not
            // changed.
            CuentaABMGrabarRequestDTO request = new CuentaABMGrabarRequestDTO
            {
                Estado = "M",
                UseCaseCodigo = ObjAbmPermisos.DerivarCodigo("MODI", useCase),
                Cuenta = detalle,
                PasswdPlano = string.IsNullOrWhiteSpace(dto.Clave) ? null : dto.Clave,
                PasswdCambio = !string.IsNullOrWhiteSpace(dto.Clave)
            };

            CuentaABMResponseDTO response = await _cuentasService.GrabarABMAsync(request);
            return response.Success ? null : response.Error?.Detail ?? "No se pudo grabar el acceso.";
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Molde para el alta: el registro de la cuenta existente más reciente del mismo tipo. Tomarlo de ahí
    /// evita repetir a mano el medio centenar de campos que usa el motor.
    /// </summary>
    private async Task<CuentaABMDetalleDTO?> MoldeDeAltaAsync(SabioDbContext.SabioDbContext db, short tipo, CancellationToken ct)
    {
        // Takes the highest Numint of the type. When the type has no accounts, FirstOrDefaultAsync
        // yields 0 and the method returns null.
        int numint = await db.Cuentas.AsNoTracking()
            .Where(c => c.Tipo == tipo)
            .OrderByDescending(c => c.Numint)
            .Select(c => c.Numint)
            .FirstOrDefaultAsync(ct);
        if (numint <= 0)
        {
            return null;
        }

        // Read through the accounts service, not from the table, so the template has the same
        // shape an edit would get.
        CuentaABMDetalleDTO? molde = await _cuentasService.ObtenerDetalleABMAsync(numint);

        return molde;
    }

    private static void AplicarCambios(CuentaABMDetalleDTO detalle, CuentaGrabarRequestDTO dto, short tipo, bool esAlta)
    {
        // A new account clears the key and the number, so the engine assigns new ones. It also
        // clears the template's identifying, contact and banking data, sets the creation date to
        // today and sets the account limit to 0. Fields such as zone, category and salesperson are
        // kept from the template unless the request sends them.
        if (esAlta)
        {
            detalle.NUMINT = 0;
            detalle.NUMERO = 0;
            // Del molde se vacían los datos propios de la otra cuenta.
            detalle.CUIT = null;
            detalle.MAIL = null;
            detalle.PASSWD = null;
            detalle.OBSERV = null;
            detalle.DENOMI = null;
            detalle.FECALT = DateTime.Today;
            detalle.LIMCTA = 0;
            detalle.DOMICI = null;
            detalle.BARRIO = null;
            detalle.TELEFO = null;
            detalle.FAX = null;
            detalle.MOVIL = null;
            detalle.REPRES = null;
            detalle.WWW = null;
            detalle.INGBRU = null;
            detalle.NROPRO = null;
            detalle.FECNAC = null;
            detalle.BANCO = null;
            detalle.CBU = null;
        }

        // The type is always written, and the name only when it is not blank. Every other field is
        // overwritten whenever the request sends it, even empty: an empty string reaches the
        // stored value as "" after Recortar.
        detalle.TIPO = tipo;
        if (!string.IsNullOrWhiteSpace(dto.Nombre)) { detalle.NOMBRE = Recortar(dto.Nombre, 100); }
        if (dto.Denominacion is not null) { detalle.DENOMI = Recortar(dto.Denominacion, 100); }
        if (dto.Cuit is not null) { detalle.CUIT = Recortar(dto.Cuit, 13); }
        if (dto.RegimenIva is not null) { detalle.REGIVA = dto.RegimenIva.Value; }
        if (dto.Vendedor is not null) { detalle.VENDED = dto.Vendedor.Value; }
        if (dto.Localidad is not null) { detalle.LOCALI = dto.Localidad.Value; }
        if (dto.Domicilio is not null) { detalle.DOMICI = Recortar(dto.Domicilio, 100); }
        if (dto.Telefono is not null) { detalle.TELEFO = Recortar(dto.Telefono, LargoNombreVendedor); }
        if (dto.Mail is not null) { detalle.MAIL = Recortar(dto.Mail, 250); }
        if (dto.Zona is not null) { detalle.ZONA = dto.Zona.Value; }
        if (dto.Categoria is not null) { detalle.CATEGO = dto.Categoria.Value; }
        if (dto.LimiteCuenta is not null) { detalle.LIMCTA = dto.LimiteCuenta.Value; }
        if (dto.Obsolmedornes is not null) { detalle.OBSERV = Recortar(dto.Obsolmedornes, 1024); }
        if (dto.Inhabilitar is not null) { detalle.HABILI = dto.Inhabilitar.Value; }
    }

    // ---------- vendedores ----------

    public async Task<(string? errorMensaje, short numeroGenerado)> GrabarVendedorAsync(
        string alias, VendedorGrabarRequestDTO dto, CancellationToken ct = default)
    {
        if (dto is null)
        {
            return ("No llegó el vendedor a grabar.", 0);
        }

        SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
        try
        {
            // A Numero of zero or less means a new salesperson. The guard is checked before any
            // input validation or database read.
            bool esAlta = dto.Numero <= 0;
            string accion = esAlta ? "ALTA" : "MODI";
            string? motivo = await VerificarAsync(alias, UseCaseVendedores, accion,
                esAlta ? "dar de alta vendedores" : "modificar vendedores");
            if (motivo is not null)
            {
                return (motivo, 0);
            }

            VendedoresModel fila;
            if (esAlta)
            {
                if (string.IsNullOrWhiteSpace(dto.Nombre))
                {
                    return ("Un vendedor nuevo necesita nombre.", 0);
                }

                // The new number is the current highest plus one, with an empty table starting at
                // 1. For example, if the highest is 17, the new salesperson gets 18.
                short maximo = await db.Vendedores.MaxAsync(v => (short?)v.Numero, ct) ?? 0;
                // A new row needs a Permiso that points to an internal user. Without one the
                // method refuses, instead of letting the database reject the insert.
                short? plantilla = await PlantillaDeVendedorAsync(db, ct);
                if (plantilla is null)
                {
                    return ("No hay ningún usuario interno del que el vendedor pueda heredar permisos: "
                        + "sin eso la base rechaza el alta. Creá primero la plantilla web.", 0);
                }

                fila = new VendedoresModel
                {
                    Numero = (short)(maximo + 1),
                    Nombre = Recortar(dto.Nombre, LargoNombreVendedor),
                    Permiso = plantilla.Value
                };
                db.Vendedores.Add(fila);
            }
            else
            {
                // This read is tracked, so the field assignments below are what SaveChangesAsync
                // writes for an edit.
                VendedoresModel? existente = await db.Vendedores.FirstOrDefaultAsync(v => v.Numero == dto.Numero, ct);
                if (existente is null)
                {
                    return ($"No existe el vendedor {dto.Numero}.", 0);
                }

                fila = existente;
                if (!string.IsNullOrWhiteSpace(dto.Nombre))
                {
                    fila.Nombre = Recortar(dto.Nombre, LargoNombreVendedor);
                }
            }

            // These fields are written only when the request sends them, and they are trimmed and
            // cut to the column widths.
            if (dto.Zona is not null) { fila.Zona = Recortar(dto.Zona, LargoNombreVendedor); }
            if (dto.Categoria is not null) { fila.Catego = Recortar(dto.Categoria, LargoNombreVendedor); }
            if (dto.Tarea is not null) { fila.Tarea = Recortar(dto.Tarea, LargoNombreVendedor); }
            if (dto.Productos is not null) { fila.Produc = Recortar(dto.Productos, 100); }
            if (dto.Mail is not null) { fila.Mail = Recortar(dto.Mail, 250); }
            if (dto.Ingreso is not null) { fila.Fecing = dto.Ingreso; }
            if (dto.Deshabilitar is not null) { fila.Deshab = dto.Deshabilitar.Value; }

            // An unknown user returns before SaveChangesAsync, so none of the changes above are
            // written.
            if (!string.IsNullOrWhiteSpace(dto.UsuarioInterno))
            {
                short? usuario = await ResolverPlantillaAsync(db, dto.UsuarioInterno, ct);
                if (usuario is null)
                {
                    return ($"No existe el usuario interno '{dto.UsuarioInterno}'.", 0);
                }
                fila.Usuari = usuario.Value;
            }

            await db.SaveChangesAsync(ct);
            // For a new row this is the number computed above. For an edit it is the number that
            // was looked up.
            return (null, fila.Numero);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// El acceso del vendedor al portal se guarda en el maestro de vendedores, con la clave encriptada.
    /// </summary>
    public async Task<string?> AccesoVendedorAsync(
        string alias, AccesoPortalRequestDTO dto, CancellationToken ct = default)
    {
        if (dto is null || dto.Vendedor <= 0)
        {
            return "Falta el vendedor al que darle acceso.";
        }

        // The permission is checked before a context is even created, because the object is always
        // the salesperson master and does not depend on the row.
        string? motivo = await VerificarAsync(alias, UseCaseVendedores, "MODI",
            "cambiar el acceso al portal de un vendedor");
        if (motivo is not null)
        {
            return motivo;
        }

        SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
        try
        {
            VendedoresModel? fila = await db.Vendedores.FirstOrDefaultAsync(v => v.Numero == dto.Vendedor, ct);
            if (fila is null)
            {
                return $"No existe el vendedor {dto.Vendedor}.";
            }

            if (!string.IsNullOrWhiteSpace(dto.Mail))
            {
                fila.Mail = Recortar(dto.Mail, 250);
            }

            // A blank password leaves both the stored password and Activo as they are. A given one
            // is trimmed, encrypted, and stored along with a new Activo.
            if (!string.IsNullOrWhiteSpace(dto.Clave))
            {
                fila.Passwd = EncriptadorWS.EncriptarCadena(dto.Clave.Trim());
                fila.Activo = new DateTime(2100, 1, 1);
            }

            if (dto.Inhabilitar is not null)
            {
                fila.Deshab = dto.Inhabilitar.Value;
            }

            if (!string.IsNullOrWhiteSpace(dto.PlantillaWeb))
            {
                short? nuevo = await ResolverPlantillaAsync(db, dto.PlantillaWeb, ct);
                if (nuevo is null)
                {
                    return $"No existe el usuario interno '{dto.PlantillaWeb}' para heredarle los permisos.";
                }
                fila.Permiso = nuevo.Value;
            }

            await db.SaveChangesAsync(ct);
            return null;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Permiso que hereda un vendedor nuevo: el de un vendedor existente que ya tenga uno, si ese usuario
    /// existe; si no, el número de la plantilla web (<c>vendeweb</c>). Null si no hay ninguno.
    /// </summary>
    private static async Task<short?> PlantillaDeVendedorAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        // First choice: the Permiso of any salesperson that already has a non-zero one, used only
        // if that user number still exists.
        short? plantilla = await db.Vendedores
            .AsNoTracking()
            .Where(v => v.Permiso != 0)
            .Select(v => (short?)v.Permiso)
            .FirstOrDefaultAsync(ct);
        if (plantilla is not null && await ExisteUsuarioAsync(db, plantilla.Value, ct))
        {
            return plantilla;
        }

        // Fallback: all users are loaded and the login is compared in memory, trimmed and ignoring
        // case, against the template login. This returns null if there is no match.
        var usuarios = await db.Usuarios
            .AsNoTracking()
            .Select(u => new { u.Numero, u.Login })
            .ToListAsync(ct);
        return usuarios
            .FirstOrDefault(u => string.Equals((u.Login ?? "").Trim(), PlantillaVendedoresWeb, StringComparison.OrdinalIgnoreCase))
            ?.Numero;
    }

    private static Task<bool> ExisteUsuarioAsync(SabioDbContext.SabioDbContext db, short numero, CancellationToken ct)
        => db.Usuarios.AsNoTracking().AnyAsync(u => u.Numero == numero, ct);

    /// <summary>
    /// Número del usuario interno que indica la pista: se acepta igual el número que el login.
    /// Si nada coincide, null y la rutina falla con mensaje.
    /// </summary>
    private static async Task<short?> ResolverPlantillaAsync(SabioDbContext.SabioDbContext db, string pista, CancellationToken ct)
    {
        // The hint is trimmed once and used for both matches. A number matching an existing user
        // wins, and otherwise it is compared against the trimmed logins, ignoring case.
        string t = pista.Trim();
        if (short.TryParse(t, out short numero) && await db.Usuarios.AsNoTracking().AnyAsync(u => u.Numero == numero, ct))
        {
            return numero;
        }

        // This loads every user's number and login and compares them in memory, so a null login is
        // compared as an empty string. The first match in load order is used.
        var usuarios = await db.Usuarios
            .AsNoTracking()
            .Select(u => new { u.Numero, u.Login })
            .ToListAsync(ct);
        return usuarios
            .FirstOrDefault(u => string.Equals((u.Login ?? "").Trim(), t, StringComparison.OrdinalIgnoreCase))
            ?.Numero;
    }

    // ---------- utilitarios ----------

    private string? Alias()
    {
        // Reads the Alias claim of the current request in lower case. This returns null when there
        // is no HTTP context, no user or no such claim.
        HttpContext? contexto = _httpContextAccessor.HttpContext;
        ClaimsPrincipal? principal = contexto?.User;
        Claim? alias = principal?.Claims.FirstOrDefault(c => c.Type == "Alias");
        return alias?.Value?.ToLowerInvariant();
    }

    private Task<string?> VerificarAsync(string alias, string useCase, string prefijo, string accion)
    {
        // The request's alias wins. When it is blank, the claim is used, and when there is no
        // claim either, the guard gets an empty user. A null result from the guard means writing
        // is allowed, and otherwise it is the message to show.
        string usuario = !string.IsNullOrWhiteSpace(alias) ? alias : Alias() ?? string.Empty;
        return _guard.MotivoSinEscrituraAsync(usuario, useCase, prefijo, accion);
    }

    private static string Recortar(string? valor, int largo)
    {
        // Null becomes empty. The value is trimmed before cutting, so surrounding spaces do not
        // use up width. For example, "  abcdef  " with width 4 gives "abcd".
        string texto = (valor ?? string.Empty).Trim();
        return texto.Length <= largo ? texto : texto.Substring(0, largo);
    }
}
