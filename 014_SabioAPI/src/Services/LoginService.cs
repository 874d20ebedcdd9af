/*
 * Authenticates users against the database of the company chosen by alias and issues JWTs signed
 * with HMAC-SHA256. LoginModerno first checks the request and the company configuration.
 * LoginEnBaseAsync then opens a context for that alias and branches on the user type: client,
 * internal, seller or supplier. Each branch checks enablement, password, password age and
 * permissions before MapModerno builds the token through BuildToken and fills in the response. An
 * internal user who must use a second factor gets a short-lived pending token instead, and
 * BuildInternoJwtAfterMfaAsync issues the real one afterwards. Database exceptions become
 * user-facing messages through DescribirFallaDeBase, and internal logins, good or bad, are
 * recorded through EventosEnLogs.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using SabioAPI.GlobalUsings;
using SabioAPI.Interfaces;
using SabioAPI.Services.BuhoV2;
using SabioAPI.Services.Diagnostics;
using SabioAPI.Services.Mfa;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Login;
using QuataTia.Piezas;
using SabioDbContext;
using FormLogin = QuataTia.DTOs.Login.LoginDTO;
using FormLoginResponse = QuataTia.DTOs.Login.AuthenticationResponseDTO;

namespace SabioAPI.Services;

/// <summary>
/// Each call works on its own context created for the alias. The only value written outside the
/// response is the static FuncionesComunes.Version, set whenever a response is filled.
/// </summary>
public class LoginService : ILoginService
{
    // Escribe en EVENTOSLOGS de cada base.
    private EventosEnLogs _eventos;
    /// <summary>
    /// Supplies the company entries under Settings:Empresas, the signing key Settings:Llave and the
    /// MFA options under Settings:Mfa.
    /// </summary>
    private readonly IConfiguration _configuration;
    /// <summary>
    /// Gives access to the current request. BuildToken adds the claims to its principal, and the
    /// request also decides the channel and the origin written to the event log.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;
    /// <summary>
    /// Creates a context for the lowercased company alias. Every path that uses one disposes it
    /// through a using declaration.
    /// </summary>
    private readonly ISabioDbContextFactory _sabioDbContextFactory;
    /// <summary>
    /// Returns the EmpresaConfig for an alias. A null result means the alias has no database
    /// configuration, and the login is refused with 404.
    /// </summary>
    private readonly IConfiguracionEmpresasService _configuracionEmpresasService;

    /// <summary>
    /// Claim type for role claims. An internal root user carries it twice, once with Interno and
    /// once with InternoRoot.
    /// </summary>
    private const string JwtRoleClaimType = "role";

    // Mismo texto para «la cuenta no existe» y «la cuenta existe pero la clave está mal»:
    // así nadie puede saber qué cuentas están dadas de alta.
    private const string DatosIncorrectos = "Datos incorrectos. Revisá el usuario, la clave y el tipo de ingreso.";
    /// <summary>
    /// Returned with 403 only after the typed password matched a disabled account. A wrong password
    /// on a disabled account still gets DatosIncorrectos.
    /// </summary>
    private const string CuentaInhabilitada = "Tu cuenta está inhabilitada para ingresar. Comunicate con la empresa para que la habiliten.";
    /// <summary>
    /// Returned with 403 when a client or supplier account points at a Permiso number that has no
    /// row in Usuarios.
    /// </summary>
    private const string SinPerfilDePermisos = "Tu cuenta no tiene un perfil de permisos asignado. Pedile a la empresa que te asigne uno para poder entrar.";

    public LoginService(IConfiguration configuration, IHttpContextAccessor httpContextAccessor, ISabioDbContextFactory sabioDbContextFactory, IConfiguracionEmpresasService configuracionEmpresasService, EventosEnLogs eventos)
    {
        _eventos = eventos;
        _configuration = configuration;
        _httpContextAccessor = httpContextAccessor;
        _sabioDbContextFactory = sabioDbContextFactory;
        _configuracionEmpresasService = configuracionEmpresasService;
    }

    // Sin mail válido devuelve VALIDAR_MAIL; con la clave sin fecha de activación o más vieja que `diasVal` días, VALIDAR; si está al día, null.
    private static string CodigoVigenciaClave(
        DateTime? activo,
        string? mail,
        int diasVal)
    {
        // The mail check runs first, so an account with no valid mail gets VALIDAR_MAIL even when
        // its password has also expired. A null mail is checked as an empty string.
        if (!FuncionesComunes.SonMailsValidos(mail ?? "")) {
            return "VALIDAR_MAIL";
        }
        // TimeSpan.Days counts whole days and the comparison is strict. With diasVal 90, a
        // password activated 90 days and some hours ago passes, while one activated 91 days ago
        // gives 91 > 90 and returns VALIDAR. A missing activation date always counts as expired.
        if (!activo.HasValue || (DateTime.UtcNow - activo.Value).Days > diasVal) {
            return "VALIDAR";
        }
        return null;
    }

    // Devuelve true (y arma la respuesta 404) si falta un mail válido o la clave está vencida.
    private static bool RechazarSiClaveVencida(
        FormLoginResponse response,
        DateTime? activo,
        string? mail,
        int diasVal,
        string usuarioLog)
    {
        // Every caller runs this only after the password has matched, so this 404 never tells
        // someone without the password whether the account exists.
        string codigo = CodigoVigenciaClave(activo, mail, diasVal);
        if (codigo == null) {
            return false;
        }
        bool faltaMail = codigo == "VALIDAR_MAIL";
        response.Success = false;
        response.Error = new ErrorModelDTO
        {
            StatusCode = 404,
            ErrorTitle = "https://httpstatuses.com/404",
            Detail = faltaMail
                ? "No podés entrar: falta un e-mail válido. Un administrador tiene que cargarlo en Gestión de usuarios. Cambiar la clave no alcanza."
                : "La clave está vencida. Debe actualizarla para continuar."
        };
        // Both outcomes come back as 404, so this code is what lets the client tell a missing mail
        // from an expired password.
        response.StringStatusMessage = codigo;
        if (faltaMail) {
            Comunes.MyLogger.logger.Warning("El usuario {usuario} no tiene mail válido (VALIDAR_MAIL)", usuarioLog);
        } else {
            Comunes.MyLogger.logger.Warning("El usuario {usuario} tiene la clave vencida (VALIDAR)", usuarioLog);
        }
        return true;
    }

    /// <summary>
    /// Compares the trimmed login, ignoring case, with the entries of Settings:Mfa:UsuariosExentos;
    /// blank entries are skipped. A missing or empty list exempts nobody. Example: an entry " Admin
    /// " exempts the login "admin".
    /// </summary>
    private bool EstaExentoDeMfa(string login)
    {
        if (string.IsNullOrWhiteSpace(login)) {
            return false;
        }
        string[] exentos = _configuration.GetSection("Settings:Mfa:UsuariosExentos").Get<string[]>();
        if (exentos is not { Length: > 0 }) {
            return false;
        }
        string clave = login.Trim();
        return exentos.Any(x => !string.IsNullOrWhiteSpace(x) && string.Equals(x.Trim(), clave, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Maps the numeric user type to the role claim value. Any number outside the four TipoUsuario
    /// cases falls back to Interno.
    /// </summary>
    private static string GetJwtRoleName(int tipoUsuario)
    {
        return (TipoUsuario)tipoUsuario switch {
            TipoUsuario.Interno => "Interno",
            TipoUsuario.Cliente => "Cliente",
            TipoUsuario.Vendedor => "Vendedor",
            TipoUsuario.Proveedor => "Proveedor",
            _ => "Interno",
        };
    }

    // `vitrina` lleva el rubro y la sesión de la vitrina; ese token dura `minutos` (entre 5 y 720).
    private FormLoginResponse BuildToken(string alias, string nombre, int tipoUsuario, int userId,
        bool internoEsRoot = false, bool soloBuho = false,
        (string Rubro, string Sesion)? vitrina = null, int minutos = 0)
    {
        // Different claims to save for user on token
        List<Claim> claims = new()
        {
            new Claim("Alias", alias),
            new Claim("User", nombre),
            new Claim("TipoUsuario", tipoUsuario.ToString(), ClaimValueTypes.Integer32),
            new Claim("UserId", userId.ToString(), ClaimValueTypes.Integer32),
            new Claim(JwtRoleClaimType, GetJwtRoleName(tipoUsuario)),
        };

        // The root role is honoured only for type 0. A root flag passed with any other type adds
        // no extra role.
        if (tipoUsuario == 0 && internoEsRoot)
        {
            claims.Add(new Claim(JwtRoleClaimType, "InternoRoot"));
        }

        // La sesión sólo para la app Búho lleva la marca `alcance: buho`.
        if (soloBuho) {
            claims.Add(new Claim("alcance", "buho"));
        }

        // El que entra por la vitrina trae además dónde mira.
        if (vitrina.HasValue) {
            // Rubro and session go into the token exactly as given. Only SesionDeVitrina and
            // SesionDeVitrinaCliente pass a vitrina value, and they are the only callers whose
            // token lifetime comes from minutos.
            claims.Add(new Claim("Vitrina", vitrina.Value.Rubro));
            claims.Add(new Claim("VitrinaSesion", vitrina.Value.Sesion));
        }

        // Adds the same claims to the principal of the current request, so code that runs later in
        // this request sees the user who just signed in.
        _httpContextAccessor.HttpContext.User.AddIdentity(new ClaimsIdentity(claims));
        // JWT Key
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_configuration["Settings:Llave"]));
        var creds = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);

        // A showcase token lasts the requested minutes clamped to 5..720, so 0 gives 5 minutes and
        // 1000 gives 720. Otherwise internal users get one calendar month and every other type
        // seven days, counted from local time.
        DateTime expirationDate = vitrina != null
            ? DateTime.Now.AddMinutes(Math.Clamp(minutos, 5, 720))
            : tipoUsuario == 0 ? DateTime.Now.AddMonths(1) : DateTime.Now.AddDays(7);
        // No issuer, audience or not-before is set, so the token holds only the claims, the expiry
        // and the signature.
        JwtSecurityToken token = new JwtSecurityToken(// Issuer URL, Audience URL, claims, not before, expires, credentials
            claims: claims,
            expires: expirationDate,
            signingCredentials: creds);

        // The response carries only the token and its expiry. Callers fill in every other field
        // and set Success themselves.
        return new FormLoginResponse()
        {
            Token = new JwtSecurityTokenHandler().WriteToken(token),
            Expiration = expirationDate
        };
    }

    public async Task<FormLoginResponse> LoginModerno(FormLogin dto)
    {
        // A null dto also stops here through the null-conditional access, before any other field
        // is read.
        if (string.IsNullOrWhiteSpace(dto?.ALIAS))
        {
            return Rechazo(400, "Falta el alias de la empresa. Ingresalo para entrar.");
        }

        // The password is tested with IsNullOrEmpty rather than IsNullOrWhiteSpace, so a password
        // made only of spaces goes on to be compared.
        if (string.IsNullOrWhiteSpace(dto.NOMBRE) || string.IsNullOrEmpty(dto.CLAVE))
        {
            return Rechazo(400, "Completá el usuario y la clave para entrar.");
        }

        // IBIS entra siempre como Interno.
        if (SabioAPI.Configuration.Edicion.EsIbis) { dto.TIPOUSUARIO = 0; }

        // Lookups use the alias lowercased but not trimmed; only the messages show the trimmed
        // alias.
        string? nombreEmpresa =
            _configuration.GetValue<string>($"Settings:Empresas:{dto.ALIAS.ToLower()}:Nombre");

        if (string.IsNullOrEmpty(nombreEmpresa))
        {
            Comunes.MyLogger.logger.Warning("El alias {alias} no existe", dto.ALIAS);
            return Rechazo(404, $"La empresa «{dto.ALIAS.Trim()}» no está dada de alta en este servidor. Revisá el alias o consultá con quien te dio el acceso.");
        }

        EmpresaConfig? config = _configuracionEmpresasService.ObtenerConfigPorAlias(dto.ALIAS.ToLower());
        if (config == null)
        {
            Comunes.MyLogger.logger.Warning("El entorno no fue encontrado para el alias {alias}", dto.ALIAS);
            return Rechazo(404, $"La empresa «{dto.ALIAS.Trim()}» existe pero le falta la configuración de su base de datos en el servidor. Avisá a soporte.");
        }

        // The alias, configuration, console-only and showcase checks all run before a database
        // connection is opened, so none of them can raise a database failure.
        if (config.SoloConsola)
        {
            Comunes.MyLogger.logger.Warning("Login rechazado: alias {alias} es SoloConsola", dto.ALIAS);
            return Rechazo(403, "Esta conexión está habilitada solo para Consola SQL (no admite login en el portal).");
        }

        // Showcase aliases are served through SesionDeVitrina and SesionDeVitrinaCliente instead,
        // never by user and password.
        if (CatalogoPiezas.EsAliasVitrina(dto.ALIAS))
        {
            Comunes.MyLogger.logger.Warning("Login rechazado: alias {alias} es una vitrina", dto.ALIAS);
            return Rechazo(403, "Esta base es la vitrina de tienda.example: se abre desde la página, no tiene ingreso con usuario.");
        }

        try
        {
            // Only exceptions thrown inside LoginEnBaseAsync reach the catch below. Every
            // rejection it decides on comes back as a normal response.
            return await LoginEnBaseAsync(dto, config);
        }
        catch (Exception ex)
        {
            // Una falla de la base no es un problema de la clave: se explica qué pasó.
            (int fallaStatus, string fallaDetalle) = DescribirFallaDeBase(ex);
            // The log receives the whole exception, while the caller gets only the translated
            // message and status.
            Comunes.MyLogger.logger.Error(ex, "[Login] No se pudo validar el ingreso de {Usuario} en el alias {Alias}", dto.NOMBRE, dto.ALIAS);
            return Rechazo(fallaStatus, fallaDetalle);
        }
    }

    // Dice si la clave coincide con la de alguna de las cuentas dadas (se usa con las inhabilitadas).
    private static bool ClaveCoincideConAlguna(IEnumerable<string?> encriptadas, string clave)
    {
        // Decrypts each stored value with EncriptadorWS and compares it exactly with the typed
        // password. Null or empty entries are skipped, and an empty list gives false.
        return encriptadas.Any(c => !string.IsNullOrEmpty(c) && EncriptadorWS.DesEncriptarCadena(c) == clave);
    }

    /// <summary>
    /// Builds a failed response whose title URL ends in the status number. The codigo value goes
    /// into StringStatusMessage for the client to act on and stays null for plain rejections.
    /// </summary>
    private static FormLoginResponse Rechazo(int status, string detalle, string? codigo = null)
    {
        return new FormLoginResponse
        {
            Success = false,
            StringStatusMessage = codigo,
            Error = new ErrorModelDTO
            {
                StatusCode = status,
                ErrorTitle = $"https://httpstatuses.com/{status}",
                Detail = detalle
            }
        };
    }

    // Traduce la falla de la base a un mensaje para quien intenta entrar.
    private static (int Status, string Detalle) DescribirFallaDeBase(Exception ex)
    {
        // Flattens the exception and all its inner exceptions, so each test below sees every
        // message in the chain and not only the outermost one.
        var cadena = new List<Exception>();
        // Dice is true when any message in the chain contains the text, ignoring case. It reads
        // cadena only when called, which happens after the loop below has filled it.
        bool Dice(string texto) => cadena.Any(e => e.Message.Contains(texto, StringComparison.OrdinalIgnoreCase));
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            cadena.Add(e);
        }

        // La estructura de la base no coincide con la que espera esta versión del sistema.
        if (SabioAPI.Helpers.FirebirdEstructuraHelper.EsDesajusteEstructura(ex))
        {
            return (StatusCodes.Status503ServiceUnavailable, "La base de datos de la empresa no está actualizada para esta versión del sistema. Avisá a soporte para que la actualicen.");
        }

        // La base está apagada (por ejemplo, por un backup o una restauración).
        if (Dice("shutdown"))
        {
            return (StatusCodes.Status503ServiceUnavailable, "La base de datos de la empresa está en mantenimiento y no acepta conexiones. Probá de nuevo cuando termine.");
        }

        // El usuario o la clave de la conexión están mal para esa base: la clave de quien entra no tiene nada que ver.
        if (Dice("user name and password are not defined") || Dice("login failed"))
        {
            return (StatusCodes.Status503ServiceUnavailable, "El servidor no pudo entrar a la base de datos de la empresa: la conexión tiene mal el usuario o la clave de la base. Es un tema de configuración: avisá a soporte.");
        }

        // El archivo de la base no está en el servidor o no se puede abrir.
        if (Dice("I/O error") || Dice("open failed") || Dice("No such file") || Dice("Error while trying to open file"))
        {
            return (StatusCodes.Status503ServiceUnavailable, "No encontramos la base de datos de la empresa en el servidor (el archivo no está o no se puede abrir). Avisá a soporte.");
        }

        // El servidor tarda en contestar (red saturada, firewall o servidor muy ocupado).
        if (cadena.Any(e => e is TimeoutException) || Dice("timeout") || Dice("timed out"))
        {
            // Tested before the socket rule below, so a timeout whose inner exception is a
            // SocketException ends here with 504 rather than 503.
            return (StatusCodes.Status504GatewayTimeout, "La base de datos de la empresa tardó demasiado en responder. Puede estar muy ocupada: reintentá en un minuto.");
        }

        // El servidor no contesta: está apagado, reiniciándose o el camino de red está cortado. La clave puede estar perfecta.
        if (cadena.Any(e => e is System.Net.Sockets.SocketException)
            || Dice("Unable to complete network request")
            || Dice("Connection refused")
            || Dice("Error reading data from the connection"))
        {
            return (StatusCodes.Status503ServiceUnavailable, "No pudimos conectarnos con la base de datos de la empresa: el servidor de datos no responde. Puede estar apagado o reiniciándose. Reintentá en unos minutos y, si sigue, avisá a soporte.");
        }

        // Cualquier otra cosa: no se inventa una causa.
        return (StatusCodes.Status500InternalServerError, "No pudimos validar tu ingreso por un error inesperado del servidor. Ya quedó registrado: reintentá en un rato y, si sigue, avisá a soporte.");
    }

    // Valida el ingreso en la base de la empresa según el tipo de usuario (1 cliente, 0 interno, 2 vendedor, 3 proveedor).
    private async Task<FormLoginResponse> LoginEnBaseAsync(FormLogin dto, EmpresaConfig config)
    {
        // Rejections built by Rechazo are new objects. This instance is written only by the 404
        // paths, and the success paths replace it through MapModerno or the MFA shell.
        FormLoginResponse response = new();
        using SabioDbContext.SabioDbContext _context = _sabioDbContextFactory.CreateDbContext(dto.ALIAS.ToLower());

        // Días de validez de la clave: 90, salvo que el parámetro VALDEFACTI diga otra cosa.
        async Task<int> DiasDeValidezAsync()
        {
            // Only the VALDEFACTI row of company 1 is read. A Numer1 of 45 gives 45 days, while a
            // missing row, null, zero or a negative value keeps 90. The cast truncates, so 30.9
            // becomes 30.
            int dias = 90;
            decimal? valor = await _context.Parametros.AsNoTracking()
                .Where(p => p.Empres == 1 && p.Codigo == "VALDEFACTI")
                .Select(p => p.Numer1)
                .FirstOrDefaultAsync();
            if (valor.HasValue && valor.Value > decimal.Zero) {
                dias = (int)valor.Value;
            }
            return dias;
        }

        // A client account must have a mail that starts with the typed name, Habili null or false,
        // and an account type with Esdeud true.
        if (dto.TIPOUSUARIO == 1)
        {
            // StartsWith is a prefix match, so the name "ana" finds mails that start with "ana"
            // and with "anabel" alike. That is how more than one account can come back.
            var cuentas = await _context.Cuentas.AsNoTracking()
                .Join(_context.Tipocuenta, c => c.Tipo, tc => tc.Numero, (c, tc) => new { c, tc })
                .Where(x => x.c.Mail != null && x.c.Mail.StartsWith(dto.NOMBRE)
                    && (x.c.Habili == null || x.c.Habili == false)
                    && x.tc.Esdeud == true)
                .Select(x => new { x.c.Numint, x.c.Numero, x.c.Nombre, x.c.Cuit, x.c.Regiva, x.c.Passwd, x.c.Activo, x.c.Permiso, x.c.Mail })
                .ToListAsync();

            // With no enabled match, disabled accounts are read only to tell a right password on a
            // disabled account (403) from an unknown name or wrong password, which both get
            // DatosIncorrectos.
            if (cuentas.Count == 0)
            {
                List<string> clavesInhabilitadas = await _context.Cuentas.AsNoTracking()
                    .Join(_context.Tipocuenta, c => c.Tipo, tc => tc.Numero, (c, tc) => new { c, tc })
                    .Where(x => x.c.Mail != null && x.c.Mail.StartsWith(dto.NOMBRE)
                        && x.c.Habili == true
                        && x.tc.Esdeud == true)
                    .Select(x => x.c.Passwd)
                    .ToListAsync();
                if (ClaveCoincideConAlguna(clavesInhabilitadas, dto.CLAVE))
                {
                    Comunes.MyLogger.logger.Warning("El cliente {usuario} intentó ingresar con cuenta inhabilitada", dto.NOMBRE);
                    return Rechazo(403, CuentaInhabilitada, "Su cuenta está inhabilitada para ingresar");
                }
                Comunes.MyLogger.logger.Warning("El cliente {usuario} no existe", dto.NOMBRE);
                return Rechazo(401, DatosIncorrectos);
            }

            // Duplicates are disclosed only to someone whose password matches one of them; anyone
            // else gets the generic 401. The code is the count plus DUPLICADOS, for example "2
            // DUPLICADOS".
            if (cuentas.Count > 1)
            {
                if (!ClaveCoincideConAlguna(cuentas.Select(c => c.Passwd), dto.CLAVE))
                {
                    Comunes.MyLogger.logger.Warning("Login cliente: clave incorrecta para {usuario}", dto.NOMBRE);
                    return Rechazo(401, DatosIncorrectos);
                }
                Comunes.MyLogger.logger.Warning("El cliente {usuario} esta duplicado", dto.NOMBRE);
                return Rechazo(409, $"Hay {cuentas.Count} cuentas de cliente con ese e-mail y no podemos saber cuál es la tuya. Pedile a la empresa que deje el e-mail en una sola cuenta.", $"{cuentas.Count} DUPLICADOS");
            }

            var cuenta = cuentas[0];
            // An account with no stored password gets 404 with PIDE_CLAVE before any comparison,
            // so the client can offer to set a password.
            if (string.IsNullOrEmpty(cuenta.Passwd))
            {
                response.Success = false;
                response.Error = new ErrorModelDTO { StatusCode = 404, ErrorTitle = "https://httpstatuses.com/404", Detail = "El cliente necesita tener una clave" };
                Comunes.MyLogger.logger.Warning("El cliente {usuario} necesita cambiar la clave", dto.NOMBRE);
                response.StringStatusMessage = "PIDE_CLAVE";
                return response;
            }

            if (EncriptadorWS.DesEncriptarCadena(cuenta.Passwd) != dto.CLAVE)
            {
                Comunes.MyLogger.logger.Warning("Login cliente: clave incorrecta para {usuario}", dto.NOMBRE);
                return Rechazo(401, DatosIncorrectos);
            }

            // Password age is checked only after the password matched, using the day count from
            // VALDEFACTI.
            int diasVal = await DiasDeValidezAsync();
            if (RechazarSiClaveVencida(response, cuenta.Activo, cuenta.Mail, diasVal, dto.NOMBRE))
            {
                return response;
            }

            // Permiso points at a row in Usuarios, and that row's Deposi becomes the client's
            // deposit in the response.
            var permiso = await _context.Usuarios.AsNoTracking()
                .Where(u => u.Numero == cuenta.Permiso)
                .Select(u => new { u.Numero, u.Nombre, u.Deposi })
                .FirstOrDefaultAsync();
            if (permiso == null)
            {
                Comunes.MyLogger.logger.Warning("No se encontro el permiso del cliente: {emailuser}", dto.NOMBRE);
                return Rechazo(403, SinPerfilDePermisos);
            }

            string? empresaNombre = await _context.Empresas.AsNoTracking()
                .Where(e => e.Numero == 1)
                .Select(e => e.Nombre)
                .FirstOrDefaultAsync();

            // For clients, userId and clientId are both Numint, CuentaNumero is the account
            // Numero, and the User claim holds the mail rather than the account name.
            MapModerno(ref response, dto.ALIAS, cuenta.Nombre, 1, cuenta.Numint, permiso.Deposi,
                empresaNombre ?? config.Database,
                cuenta.Numint,
                userClaimValue: cuenta.Mail,
                cuentaNumeroCliente: cuenta.Numero);
            return response;
        }

        if (dto.TIPOUSUARIO == 0)
        {
            // "login:otro" entra como `login` con la clave de `otro`, si `otro` es root.
            string[] partes = dto.NOMBRE.Split(':');
            // Example: "ana:root1" gives loginPrincipal "ana" and loginSuplantar "root1", and a
            // name without ':' leaves loginSuplantar null. Parts after the second are ignored.
            string loginPrincipal = partes.Length != 0 ? partes[0].Trim() : dto.NOMBRE;
            string? loginSuplantar = partes.Length > 1 ? partes[1].Trim() : null;
            // Search by e-mail happens only in the IBIS edition and only when the name contains
            // '@', with the name lowercased. The login search compares the name as typed.
            bool porMail = SabioAPI.Configuration.Edicion.EsIbis && loginPrincipal.Contains('@');
            string mailBuscado = loginPrincipal.ToLowerInvariant();

            var usuario = await _context.Usuarios.AsNoTracking()
                .Where(u => (porMail ? u.Email == mailBuscado : u.Login == loginPrincipal)
                    && (u.Habili == null || u.Habili == false))
                .Select(u => new { u.Numero, u.Login, u.Nombre, u.Url, u.Email, u.Activo, u.Deposi, u.Esroot })
                .FirstOrDefaultAsync();

            // The disabled lookup always goes by Login, even when the search above went by e-mail.
            if (usuario == null)
            {
                var deshabilitados = await _context.Usuarios.AsNoTracking()
                    .Where(u => u.Login == loginPrincipal && u.Habili == true)
                    .Select(u => new { u.Numero, u.Url })
                    .ToListAsync();
                // A password that matches a disabled user records an INGRESOMAL event against the
                // first disabled row read, then returns 403. Any other case gets the generic 401.
                if (ClaveCoincideConAlguna(deshabilitados.Select(u => u.Url).ToList(), dto.CLAVE))
                {
                    Comunes.MyLogger.logger.Warning("El usuario {usuario} intentó ingresar estando deshabilitado", dto.NOMBRE);
                    _eventos.Anotar(dto.ALIAS.ToLower(), deshabilitados[0].Numero, "INGRESOMAL",
                        $"Intentó entrar estando deshabilitado. {EventosEnLogs.Origen(_httpContextAccessor.HttpContext)}.", Canal());
                    return Rechazo(403, "Tu usuario está deshabilitado. Pedile a un administrador que lo habilite en Gestión de usuarios.");
                }
                Comunes.MyLogger.logger.Warning("El usuario {usuario} no existe", dto.NOMBRE);
                return Rechazo(401, DatosIncorrectos);
            }

            // Internal passwords are stored encrypted in Url. An empty value asks for a new one
            // with PIDE_CLAVE.
            if (string.IsNullOrEmpty(usuario.Url))
            {
                response.Success = false;
                response.Error = new ErrorModelDTO { StatusCode = 404, ErrorTitle = "https://httpstatuses.com/404", Detail = "El usuario necesita tener una clave" };
                Comunes.MyLogger.logger.Warning("El usuario {usuario} necesita tener una clave", dto.NOMBRE);
                response.StringStatusMessage = "PIDE_CLAVE";
                return response;
            }

            string claveGuardada = usuario.Url;
            // The second login's password replaces the user's own only when that login exists, is
            // enabled and is root. In every other case the user's own password is compared, and
            // the token is always issued for the principal user.
            if (!string.IsNullOrEmpty(loginSuplantar))
            {
                var suplantado = await _context.Usuarios.AsNoTracking()
                    .Where(u => u.Login == loginSuplantar && (u.Habili == null || u.Habili == false))
                    .Select(u => new { u.Url, u.Esroot })
                    .FirstOrDefaultAsync();
                if (suplantado != null && suplantado.Esroot.GetValueOrDefault())
                {
                    claveGuardada = suplantado.Url ?? usuario.Url;
                }
            }

            // A wrong password on an existing internal user is recorded as INGRESOMAL, with the
            // request origin and channel, before the generic 401.
            if (EncriptadorWS.DesEncriptarCadena(claveGuardada) != dto.CLAVE)
            {
                Comunes.MyLogger.logger.Warning("Login interno: clave incorrecta para {usuario}", dto.NOMBRE);
                _eventos.Anotar(dto.ALIAS.ToLower(), usuario.Numero, "INGRESOMAL",
                    $"Clave incorrecta. {EventosEnLogs.Origen(_httpContextAccessor.HttpContext)}.", Canal());
                return Rechazo(401, DatosIncorrectos);
            }

            // Internal users are checked against a fixed 90 days, not the VALDEFACTI value used
            // for the other types.
            if (RechazarSiClaveVencida(response, usuario.Activo, usuario.Email, 90, dto.NOMBRE))
            {
                return response;
            }

            var empresa = await _context.Empresas.AsNoTracking()
                .Where(e => e.Numero == 1)
                .Select(e => new { e.Nombre, e.Cuit })
                .FirstOrDefaultAsync();

            // && binds tighter than ||, so the IBIS edition always requires MFA. Elsewhere MFA is
            // required only when Settings:Mfa:Obligatorio is true and neither the stored login nor
            // the typed name is exempt, and the typed name may still carry the ':' suffix.
            bool exigeMfa = SabioAPI.Configuration.Edicion.EsIbis
                || _configuration.GetValue<bool>("Settings:Mfa:Obligatorio", false)
                    && !EstaExentoDeMfa(usuario.Login)
                    && !EstaExentoDeMfa(dto.NOMBRE);
            // La app Búho entra sin doble factor, con una sesión que sólo le sirve a la app.
            bool soloApp = exigeMfa && BuhoSoloApp.EsLaApp(_httpContextAccessor.HttpContext?.Request);
            if (soloApp)
            {
                Comunes.MyLogger.logger.Warning("[MFA] {usuario} entra a Búho sin doble factor, con sesión sólo para la app", dto.NOMBRE);
            }

            if (exigeMfa && !soloApp)
            {
                bool mfaConfigurado = false;
                bool forzarReenrol = false;
                try
                {
                    short num = usuario.Numero;
                    var mfa = await _context.Usuarios.AsNoTracking()
                        .Where(u => u.Numero == num)
                        .Select(u => new { u.Mfa_Habilitado, u.Mfa_Forzar_Reenrol, u.Mfa_Secret })
                        .FirstOrDefaultAsync();
                    // MFA counts as configured only when the flag is on and the secret is not
                    // empty. A missing row leaves both flags false, which leads to enrolment.
                    if (mfa != null)
                    {
                        mfaConfigurado = mfa.Mfa_Habilitado.GetValueOrDefault() && !string.IsNullOrEmpty(mfa.Mfa_Secret);
                        forzarReenrol = mfa.Mfa_Forzar_Reenrol.GetValueOrDefault();
                    }
                }
                catch (Exception ex) when (SabioAPI.Helpers.FirebirdEstructuraHelper.EsDesajusteEstructura(ex))
                {
                    // A tenant whose Usuarios table lacks the MFA columns is sent to enrolment
                    // instead of failing the login. Any other exception still reaches the catch in
                    // LoginModerno.
                    Comunes.MyLogger.logger.Warning(ex, "[MFA] Tabla USUARIOS sin columnas MFA en este tenant; se trata como sin MFA configurado.");
                    mfaConfigurado = false;
                    forzarReenrol = false;
                }

                // Sin doble factor configurado (o con reenrolamiento forzado) hay que darlo de alta; si no, verificarlo.
                bool enrolar = !mfaConfigurado || forzarReenrol;
                // The response is replaced, so fields set earlier cannot carry over. The shell
                // holds the user and company data but no JWT.
                response = new FormLoginResponse { Success = true };
                FillInternoShell(ref response, dto.ALIAS, usuario.Nombre, usuario.Numero, usuario.Deposi,
                    empresa?.Nombre ?? config.Database, usuario.Esroot.GetValueOrDefault(), empresa?.Cuit);
                response.MfaPending = enrolar ? MfaPendingTipo.Enroll : MfaPendingTipo.Verify;
                string? loginMfa = string.IsNullOrWhiteSpace(usuario.Login) ? dto.NOMBRE?.Trim() : usuario.Login.Trim();
                // The pending token lasts five minutes and names the alias, the user number, the
                // purpose (enroll or verify) and the login. The real JWT comes from
                // BuildInternoJwtAfterMfaAsync once the second factor is done.
                response.MfaTempToken = MfaPendingTokenService.CreateMfaTempToken(_configuration, dto.ALIAS.ToLower(), usuario.Numero,
                    enrolar ? "enroll" : "verify", null, TimeSpan.FromMinutes(5), loginMfa);
                response.Token = null;
                return response;
            }

            // Reached when MFA is not required or the Búho app is calling; in the second case the
            // token carries alcance buho. Because the type is 0, clientId is 0 and the response
            // includes the CUIT and the root flag.
            MapModerno(ref response, dto.ALIAS, usuario.Nombre, 0, usuario.Numero, usuario.Deposi,
                empresa?.Nombre ?? config.Database,
                0,
                userClaimValue: usuario.Login,
                esroot: usuario.Esroot.GetValueOrDefault(),
                empresaCuit: empresa?.Cuit,
                soloBuho: soloApp);
            // The login event names the second login whenever the ':' suffix was given.
            AnotarIngreso(dto.ALIAS, usuario.Numero, string.IsNullOrEmpty(loginSuplantar) ? null : $"con la clave de {loginSuplantar}");
            return response;
        }

        // Sellers have no enabled or disabled check. Every seller whose mail starts with the typed
        // name is a candidate, and no match gets the generic 401.
        if (dto.TIPOUSUARIO == 2)
        {
            var vendedores = await _context.Vendedores.AsNoTracking()
                .Where(v => v.Mail != null && v.Mail.StartsWith(dto.NOMBRE))
                .Select(v => new { v.Numero, v.Nombre, v.Passwd, v.Activo, v.Permiso, v.Mail })
                .ToListAsync();

            if (vendedores.Count == 0)
            {
                Comunes.MyLogger.logger.Warning("Login vendedor: no hay registro para {usuario}", dto.NOMBRE);
                return Rechazo(401, DatosIncorrectos);
            }

            if (vendedores.Count > 1)
            {
                if (!ClaveCoincideConAlguna(vendedores.Select(v => v.Passwd), dto.CLAVE))
                {
                    Comunes.MyLogger.logger.Warning("Login vendedor: clave incorrecta para {usuario}", dto.NOMBRE);
                    return Rechazo(401, DatosIncorrectos);
                }
                Comunes.MyLogger.logger.Warning("El vendedor {usuario} esta duplicado", dto.NOMBRE);
                return Rechazo(409, $"Hay {vendedores.Count} vendedores con ese e-mail y no podemos saber cuál sos. Pedile a la empresa que deje el e-mail en un solo vendedor.", $"{vendedores.Count} DUPLICADOS");
            }

            var vendedor = vendedores[0];
            if (string.IsNullOrEmpty(vendedor.Passwd))
            {
                response.Success = false;
                response.Error = new ErrorModelDTO { StatusCode = 404, ErrorTitle = "https://httpstatuses.com/404", Detail = "El vendedor necesita tener una clave" };
                Comunes.MyLogger.logger.Warning("El vendedor {usuario} necesita tener una clave", dto.NOMBRE);
                response.StringStatusMessage = "PIDE_CLAVE";
                return response;
            }

            if (EncriptadorWS.DesEncriptarCadena(vendedor.Passwd) != dto.CLAVE)
            {
                Comunes.MyLogger.logger.Warning("Login vendedor: clave incorrecta para {usuario}", dto.NOMBRE);
                return Rechazo(401, DatosIncorrectos);
            }

            int diasVal = await DiasDeValidezAsync();
            if (RechazarSiClaveVencida(response, vendedor.Activo, vendedor.Mail, diasVal, dto.NOMBRE))
            {
                return response;
            }

            // Permiso selects a row in Usuarios for its Deposi. Without such a row the default 0
            // is used and the login still succeeds, unlike clients and suppliers.
            short deposito = await _context.Usuarios.AsNoTracking()
                .Where(u => u.Numero == vendedor.Permiso)
                .Select(u => u.Deposi)
                .FirstOrDefaultAsync();

            string? empresaNombre = await _context.Empresas.AsNoTracking()
                .Where(e => e.Numero == 1)
                .Select(e => e.Nombre)
                .FirstOrDefaultAsync();

            // A seller token carries type 2 with the seller Numero as userId, clientId 0 and the
            // mail as the User claim.
            MapModerno(ref response, dto.ALIAS, vendedor.Nombre, 2, vendedor.Numero, deposito,
                empresaNombre ?? config.Database,
                0,
                userClaimValue: vendedor.Mail);
            return response;
        }

        // Suppliers go through the same steps as clients, but over accounts whose type has Esdeud
        // false or null.
        if (dto.TIPOUSUARIO == 3)
        {
            var cuentasProv = await _context.Cuentas.AsNoTracking()
                .Join(_context.Tipocuenta, c => c.Tipo, tc => tc.Numero, (c, tc) => new { c, tc })
                .Where(x => x.c.Mail != null && x.c.Mail.StartsWith(dto.NOMBRE)
                    && (x.c.Habili == null || x.c.Habili == false)
                    && x.tc.Esdeud != true)
                .Select(x => new { x.c.Numint, x.c.Nombre, x.c.Cuit, x.c.Regiva, x.c.Passwd, x.c.Activo, x.c.Permiso, x.c.Mail })
                .ToListAsync();

            if (cuentasProv.Count == 0)
            {
                List<string> clavesInhabilitadas = await _context.Cuentas.AsNoTracking()
                    .Join(_context.Tipocuenta, c => c.Tipo, tc => tc.Numero, (c, tc) => new { c, tc })
                    .Where(x => x.c.Mail != null && x.c.Mail.StartsWith(dto.NOMBRE)
                        && x.c.Habili == true
                        && x.tc.Esdeud != true)
                    .Select(x => x.c.Passwd)
                    .ToListAsync();
                if (ClaveCoincideConAlguna(clavesInhabilitadas, dto.CLAVE))
                {
                    Comunes.MyLogger.logger.Warning("El proveedor {usuario} intentó ingresar con cuenta inhabilitada", dto.NOMBRE);
                    return Rechazo(403, CuentaInhabilitada, "Su cuenta está inhabilitada para ingresar");
                }
                Comunes.MyLogger.logger.Warning("El proveedor {usuario} no existe", dto.NOMBRE);
                return Rechazo(401, DatosIncorrectos);
            }

            if (cuentasProv.Count > 1)
            {
                if (!ClaveCoincideConAlguna(cuentasProv.Select(c => c.Passwd), dto.CLAVE))
                {
                    Comunes.MyLogger.logger.Warning("Login proveedor: clave incorrecta para {usuario}", dto.NOMBRE);
                    return Rechazo(401, DatosIncorrectos);
                }
                Comunes.MyLogger.logger.Warning("El proveedor {usuario} esta duplicado", dto.NOMBRE);
                return Rechazo(409, $"Hay {cuentasProv.Count} cuentas de proveedor con ese e-mail y no podemos saber cuál es la tuya. Pedile a la empresa que deje el e-mail en una sola cuenta.", $"{cuentasProv.Count} DUPLICADOS");
            }

            var cuentaProv = cuentasProv[0];
            if (string.IsNullOrEmpty(cuentaProv.Passwd))
            {
                response.Success = false;
                response.Error = new ErrorModelDTO { StatusCode = 404, ErrorTitle = "https://httpstatuses.com/404", Detail = "El proveedor necesita tener una clave" };
                Comunes.MyLogger.logger.Warning("El proveedor {usuario} necesita cambiar la clave", dto.NOMBRE);
                response.StringStatusMessage = "PIDE_CLAVE";
                return response;
            }

            if (EncriptadorWS.DesEncriptarCadena(cuentaProv.Passwd) != dto.CLAVE)
            {
                Comunes.MyLogger.logger.Warning("Login proveedor: clave incorrecta para {usuario}", dto.NOMBRE);
                return Rechazo(401, DatosIncorrectos);
            }

            int diasVal = await DiasDeValidezAsync();
            if (RechazarSiClaveVencida(response, cuentaProv.Activo, cuentaProv.Mail, diasVal, dto.NOMBRE))
            {
                return response;
            }

            var permiso = await _context.Usuarios.AsNoTracking()
                .Where(u => u.Numero == cuentaProv.Permiso)
                .Select(u => new { u.Numero, u.Nombre, u.Deposi })
                .FirstOrDefaultAsync();
            if (permiso == null)
            {
                Comunes.MyLogger.logger.Warning("No se encontro el permiso del proveedor: {emailuser}", dto.NOMBRE);
                return Rechazo(403, SinPerfilDePermisos);
            }

            string? empresaNombre = await _context.Empresas.AsNoTracking()
                .Where(e => e.Numero == 1)
                .Select(e => e.Nombre)
                .FirstOrDefaultAsync();

            // A supplier response uses Numint for both userId and clientId. CuentaNumero stays
            // null because MapModerno fills it only for type 1.
            MapModerno(ref response, dto.ALIAS, cuentaProv.Nombre, 3, cuentaProv.Numint, permiso.Deposi,
                empresaNombre ?? config.Database,
                cuentaProv.Numint,
                userClaimValue: cuentaProv.Mail);
            return response;
        }

        // Any type other than 0 to 3 ends here, after the context was opened but before any query.
        return Rechazo(400, "El tipo de ingreso no es válido. Elegí Cliente, Vendedor o Interno.");
    }

    /// Tras el doble factor del login moderno: arma el JWT interno y anota el ingreso.
    public async Task<FormLoginResponse> BuildInternoJwtAfterMfaAsync(string alias, int userNumero)
    {
        FormLoginResponse response = new();
        // Repeats the configuration, console-only and showcase checks, so an alias that turned
        // into one of those between the two steps is refused.
        EmpresaConfig? config = _configuracionEmpresasService.ObtenerConfigPorAlias(alias.ToLower());
        if (config == null) {
            response.Success = false;
            response.Error = new ErrorModelDTO { StatusCode = 404, ErrorTitle = "https://httpstatuses.com/404", Detail = "El entorno no fue encontrado" };
            return response;
        }

        if (config.SoloConsola) {
            response.Success = false;
            response.Error = new ErrorModelDTO { StatusCode = 403, ErrorTitle = "https://httpstatuses.com/403", Detail = "Esta conexión está habilitada solo para Consola SQL." };
            return response;
        }

        if (CatalogoPiezas.EsAliasVitrina(alias)) {
            response.Success = false;
            response.Error = new ErrorModelDTO { StatusCode = 403, ErrorTitle = "https://httpstatuses.com/403", Detail = "Esta base es la vitrina de tienda.example: se abre desde la página, no tiene ingreso con usuario." };
            return response;
        }

        using SabioDbContext.SabioDbContext _context = _sabioDbContextFactory.CreateDbContext(alias.ToLower());

        // The cast is unchecked by default, so a number outside the short range wraps instead of
        // failing.
        short usuarioNumero = (short)userNumero;
        // Only an enabled user is accepted, so a user disabled after the first step gets 404 here.
        var usuarioInfo = await _context.Usuarios.AsNoTracking()
            .Where(u => u.Numero == usuarioNumero && (u.Habili == null || u.Habili == false))
            .Select(u => new { u.Nombre, u.Login, u.Deposi, u.Esroot })
            .FirstOrDefaultAsync();
        if (usuarioInfo == null) {
            response.Success = false;
            response.Error = new ErrorModelDTO { StatusCode = 404, ErrorTitle = "https://httpstatuses.com/404", Detail = "El usuario no existe" };
            return response;
        }

        var empresaInfo = await _context.Empresas.AsNoTracking()
            .Where(e => e.Numero == 1)
            .Select(e => new { e.Nombre, e.Cuit })
            .FirstOrDefaultAsync();

        // soloBuho is left false here, so this token never carries the app-only scope. Root comes
        // from the stored Esroot flag.
        MapModerno(ref response, alias, usuarioInfo.Nombre, 0, userNumero, usuarioInfo.Deposi,
            empresaInfo?.Nombre ?? config.Database,
            0,
            userClaimValue: usuarioInfo.Login,
            esroot: usuarioInfo.Esroot ?? false,
            empresaCuit: empresaInfo?.Cuit);

        AnotarIngreso(alias, usuarioNumero, "con doble factor");
        return response;
    }

    /// <summary>Deja en EVENTOSLOGS que el usuario entró, con el origen del pedido y el canal.</summary>
    private void AnotarIngreso(string alias, short usuario, string? como)
    {
        // Example: como "con doble factor" gives "Entró con doble factor." followed by the request
        // origin. A null como leaves just "Entró." and the origin.
        _eventos.Anotar(alias.ToLower(), usuario, "INGRESO",
            $"Entró{(como == null ? string.Empty : $" {como}")}. {EventosEnLogs.Origen(_httpContextAccessor.HttpContext)}.", Canal());
    }

    // El ingreso anota si llegó por el portal o por la app Búho.
    private string Canal() => BuhoSoloApp.EsLaApp(_httpContextAccessor.HttpContext?.Request) ? "app Búho" : "portal";

    // Completa la respuesta del usuario interno sin token, mientras falta el doble factor.
    private void FillInternoShell(ref FormLoginResponse response, string alias, string nombreUsuario, int userNumero, short deposi, string empresaNombre, bool esroot, string? empresaCuit)
    {
        // The version of the entry assembly, or null when it cannot be read.
        string? apiVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
        // businessId is fixed at 1, the same company number whose row supplies the name and CUIT
        // in the login paths.
        response.businessId = 1;
        response.userId = userNumero;
        response.depositId = deposi;
        response.clientId = 0;
        response.apiVersion = apiVersion;
        response.empresa = empresaNombre;
        response.empresaCuit = empresaCuit;
        response.nombreUsuario = nombreUsuario;
        // basedatos comes from Settings:Empresas:{alias}:database and is empty when the key is
        // missing.
        response.basedatos = _configuration.GetValue<string>($"Settings:Empresas:{alias.ToLower()}:database") ?? "";
        response.Esroot = esroot;
        // CuentaNumero is null because this shell serves only internal users.
        response.CuentaNumero = null;
        // Track API Version
        FuncionesComunes.Version = apiVersion;
    }

    // Sesión de vitrina para un usuario interno.
    public FormLoginResponse SesionDeVitrina(string alias, string rubro, string sesion, short usuario, string login,
        string nombre, short deposito, string empresa, int minutos)
    {
        string? apiVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
        // Issues a showcase token for an internal user: type 0, never root and no Búho scope, with
        // the rubro and session as extra claims and the clamped lifetime.
        FormLoginResponse response = BuildToken(alias.ToLower(), login, 0, usuario, false, false, ( rubro, sesion ), minutos);
        response.Success = true;
        response.businessId = 1;
        response.depositId = deposito;
        response.userId = usuario;
        response.apiVersion = apiVersion;
        response.empresa = empresa;
        response.nombreUsuario = nombre;
        response.clientId = 0;
        response.Esroot = false;
        return response;
    }

    // Sesión de vitrina para una cuenta de cliente.
    public FormLoginResponse SesionDeVitrinaCliente(string alias, string rubro, string sesion, int cuenta, string mail,
        string nombre, short deposito, string empresa, int? numeroDeCuenta, int minutos)
    {
        string? apiVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
        // The client variant: type 1, the mail as the User claim, and the account number as both
        // userId and clientId.
        FormLoginResponse response = BuildToken(alias.ToLower(), mail, 1, cuenta, false, false, ( rubro, sesion ), minutos);
        response.Success = true;
        response.businessId = 1;
        response.depositId = deposito;
        response.userId = cuenta;
        response.apiVersion = apiVersion;
        response.empresa = empresa;
        response.nombreUsuario = nombre;
        response.clientId = cuenta;
        response.CuentaNumero = numeroDeCuenta;
        response.Esroot = null;
        return response;
    }

    /// Token y respuesta comunes a los logins modernos: varían identificador y depósito, más la identidad de la cuenta de cliente.
    private void MapModerno(ref FormLoginResponse response, string alias, string nombreUsuario, int tipoUsuario, int userId,
        short depositId, string empresaNombre, int clientId, string? userClaimValue = null, bool esroot = false, string? empresaCuit = null,
        int? cuentaNumeroCliente = null, bool soloBuho = false)
    {
        string? apiVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
        // The response object is replaced by the one from BuildToken, which holds only the token
        // and expiry, and the fields below are filled in afterwards. The User claim takes
        // userClaimValue and falls back to the display name.
        response = BuildToken(
            alias, userClaimValue ?? nombreUsuario, tipoUsuario, userId, tipoUsuario == 0 && esroot, soloBuho);
        response.businessId = 1;
        response.depositId = depositId;
        response.userId = userId;
        response.apiVersion = apiVersion;
        response.empresa = empresaNombre;
        // El CUIT de la empresa sólo va en la respuesta del usuario interno.
        response.empresaCuit = tipoUsuario == 0 ? empresaCuit : null;
        response.nombreUsuario = nombreUsuario;
        response.basedatos = _configuration.GetValue<string>($"Settings:Empresas:{alias.ToLower()}:database") ?? "";
        response.clientId = clientId;
        // CuentaNumero is set only for clients and Esroot only for internal users; every other
        // type gets null in both.
        response.CuentaNumero = tipoUsuario == 1 ? cuentaNumeroCliente : null;
        response.Esroot = tipoUsuario == 0 ? esroot : null;

        // Track API Version & Back version
        FuncionesComunes.Version = apiVersion;

        // Diagnóstico del rol que lleva el token.
        string roleName = GetJwtRoleName(tipoUsuario);
        // The diagnostic derives the Interno role from the type alone, not from the request
        // principal.
        bool isInRoleInterno = tipoUsuario == 0;
        // Both lines are written at Warning level on every successful login that reaches this
        // method.
        Comunes.MyLogger.logger.Warning("[Login] Autenticación correcta: alias {Alias}, tipoUsuario {TipoUsuario}, userId {UserId}, identificador {Identificador}", alias, tipoUsuario, userId, userClaimValue ?? nombreUsuario);
        Comunes.MyLogger.logger.Warning("[JwtDiag] token validado path={Path} TipoUsuario={Tipo} role=[{Roles}] IsInRole(Interno)={Interno}", "/cuenta/login", tipoUsuario.ToString(), roleName, isInRoleInterno);
    }
}
