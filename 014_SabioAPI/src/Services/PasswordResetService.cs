/*
 * Runs a three-step password recovery: send a one-time numeric code by email, validate it, then
 * store a new encrypted password. Pending codes live in a static in-process dictionary shared by
 * every instance, keyed by alias, normalised email and user type, so all three public methods must
 * rebuild the same key and are lost on restart. Each step re-checks expiry, and the password
 * change also requires the validated flag and the same code. Database work goes through a
 * per-alias context, and mail is sent through a shared helper whose "OK" result string marks
 * success.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Login;
using SabioDbContext;
using SabioAPI.Services.Mail;

namespace SabioAPI.Services;

/// <summary>
/// Recuperación de contraseña en memoria: código aleatorio 5 min, máximo 5 intentos de validación y cooldown entre solicitudes.
/// </summary>
public class PasswordResetService : IPasswordResetService
{
    /// <summary>
    /// One entry per alias/email/type key. A new request overwrites the previous entry, so an
    /// earlier code stops working and its attempt count and validated flag start over.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ResetCodeEntry> _codesCache = new();

    /// <summary>
    /// Creates a separate context for each call from the lowercased alias, which selects the
    /// database that lookups, updates and mail settings read from.
    /// </summary>
    private readonly ISabioDbContextFactory _dbContextFactory;
    private readonly IConfiguracionEmpresasService _configService;

    /// <summary>
    /// Counted from CreatedAt only. Validating a code does not extend it, so the whole flow must
    /// finish within five minutes of the send.
    /// </summary>
    private const int CODE_TTL_MINUTES = 5;
    private const int MAX_VALIDATION_ATTEMPTS = 5;
    private const int COOLDOWN_SECONDS = 30;

    public PasswordResetService(ISabioDbContextFactory dbContextFactory, IConfiguracionEmpresasService configService)
    {
        _dbContextFactory = dbContextFactory;
        _configService = configService;
    }

    public async Task<RecuperarClaveResponseDTO> EnviarCodigoAsync(RecuperarClaveEnviarCodigoDTO dto)
    {
        MyLogger.logger.Warning("[PasswordReset] Inicio EnviarCodigo: alias={Alias}, email={Email}, tipo={Tipo}", dto.Alias, dto.Email, dto.TipoUsuario);

        // These checks run before the cooldown test, so incomplete requests never touch the cache.
        if (string.IsNullOrWhiteSpace(dto.Alias) || string.IsNullOrWhiteSpace(dto.Email))
        {
            MyLogger.logger.Warning("[PasswordReset] Datos incompletos: alias='{Alias}', email='{Email}'", dto.Alias, dto.Email);
            return new RecuperarClaveResponseDTO { Success = false, Message = "Datos incompletos." };
        }

        // The email is trimmed and lowercased once here. Validation and password change apply the
        // same normalisation so they hit the same cache key.
        var email = dto.Email.Trim().ToLowerInvariant();
        var cacheKey = BuildCacheKey(dto.Alias, email, dto.TipoUsuario);

        // Verificar cooldown
        if (_codesCache.TryGetValue(cacheKey, out var existing) && !existing.IsExpired())
        {
            // The cooldown applies only while the previous entry is still unexpired. For example,
            // an entry created 12.4 s ago gives elapsed 12.4, and the message says 30 - 12 = 18
            // seconds.
            var elapsed = (DateTime.UtcNow - existing.CreatedAt).TotalSeconds;
            if (elapsed < COOLDOWN_SECONDS)
            {
                return new RecuperarClaveResponseDTO { Success = false, Message = $"Esperá {COOLDOWN_SECONDS - (int)elapsed} segundos para reenviar." };
            }
        }

        // Solo CUENTAUSUARIOS (tipo 3), VENDEDORES (tipo 2) y CONECTOR (tipo 1)
        if (dto.TipoUsuario == 0)
        {
            // Type 0 is turned away before any database query, so no cache entry is ever created
            // for it.
            return new RecuperarClaveResponseDTO { Success = false, Message = "La recuperación de contraseña no está disponible para usuarios internos. Contactá a tu administrador." };
        }

        // Verificar que el email exista
        var existeUsuario = await VerificarEmailExisteAsync(dto.Alias, email, dto.TipoUsuario);
        // Unknown emails return an explicit failure here, before a code is generated or cached.
        MyLogger.logger.Warning("[PasswordReset] existeUsuario={Existe} para email={Email} alias={Alias} tipo={Tipo}", existeUsuario, email, dto.Alias, dto.TipoUsuario);
        if (!existeUsuario)
        {
            return new RecuperarClaveResponseDTO { Success = false, Message = "No se encontró una cuenta registrada con ese email." };
        }

        // Generar código
        var code = GenerateSecureCode();

        // Guardar en caché con TTL
        _codesCache[cacheKey] = new ResetCodeEntry
        {
            Code = code,
            CreatedAt = DateTime.UtcNow,
            Attempts = 0
        };

        // The entry is cached before sending, so it exists by the time the user receives the code.
        try
        {
            MyLogger.logger.Warning("[PasswordReset] Enviando mail a {Email} con alias={Alias}...", email, dto.Alias);
            await SendResetEmailAsync(dto.Alias, email, code);
            MyLogger.logger.Warning("[PasswordReset] Mail enviado OK a {Email}", email);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "PasswordResetService: Error al enviar email de recuperación a {Email}", email);
            // Removing the entry on a failed send keeps the cooldown from blocking an immediate
            // retry.
            _codesCache.TryRemove(cacheKey, out _);
            return new RecuperarClaveResponseDTO { Success = false, Message = "No se pudo enviar el correo. Reintentá en unos minutos." };
        }

        return new RecuperarClaveResponseDTO { Success = true, Message = "Te enviamos un código de verificación a tu email." };
    }

    public async Task<RecuperarClaveResponseDTO> ValidarCodigoAsync(RecuperarClaveValidarCodigoDTO dto)
    {
        // Only the code is checked for blank. Email and alias are used directly to build the key.
        if (string.IsNullOrWhiteSpace(dto.Codigo))
        {
            return new RecuperarClaveResponseDTO { Success = false, Message = "Ingresá el código." };
        }

        var email = dto.Email.Trim().ToLowerInvariant();
        var cacheKey = BuildCacheKey(dto.Alias, email, dto.TipoUsuario);

        // A missing key covers never-requested, purged, already-used and removed-after-failure
        // cases alike.
        if (!_codesCache.TryGetValue(cacheKey, out var entry))
        {
            return new RecuperarClaveResponseDTO { Success = false, Message = "No hay código pendiente. Solicitá uno nuevo." };
        }

        if (entry.IsExpired())
        {
            _codesCache.TryRemove(cacheKey, out _);
            return new RecuperarClaveResponseDTO { Success = false, Message = "El código expiró. Solicitá uno nuevo." };
        }

        // The counter rises before the comparison. Five wrong guesses bring Attempts to 5, and the
        // sixth call removes the entry without comparing. A correct code on the fifth try still
        // succeeds.
        if (entry.Attempts >= MAX_VALIDATION_ATTEMPTS)
        {
            _codesCache.TryRemove(cacheKey, out _);
            return new RecuperarClaveResponseDTO { Success = false, Message = "Demasiados intentos. Solicitá un código nuevo." };
        }

        entry.Attempts++;

        // Ordinal comparison after trimming the input. Leading zeros cannot occur because codes
        // are always six digits.
        if (!string.Equals(entry.Code, dto.Codigo.Trim(), StringComparison.Ordinal))
        {
            return new RecuperarClaveResponseDTO { Success = false, Message = "Código incorrecto." };
        }

        // The entry stays cached with Validated set so CambiarClaveAsync can find it. Repeat
        // validations keep counting attempts.
        entry.Validated = true;
        return new RecuperarClaveResponseDTO { Success = true, Message = "Código verificado." };
    }

    public async Task<RecuperarClaveResponseDTO> CambiarClaveAsync(RecuperarClaveCambiarDTO dto)
    {
        // Length is counted in UTF-16 chars of the untrimmed string.
        if (string.IsNullOrWhiteSpace(dto.NuevaClave) || dto.NuevaClave.Length < 3)
        {
            return new RecuperarClaveResponseDTO { Success = false, Message = "La contraseña debe tener al menos 3 caracteres." };
        }

        var email = dto.Email.Trim().ToLowerInvariant();
        var cacheKey = BuildCacheKey(dto.Alias, email, dto.TipoUsuario);

        // All recovery state lives in the cache entry, so this step fails if the key differs from
        // the one used to send and validate.
        if (!_codesCache.TryGetValue(cacheKey, out var entry))
        {
            return new RecuperarClaveResponseDTO { Success = false, Message = "Sesión de recuperación inválida. Empezá de nuevo." };
        }

        if (entry.IsExpired())
        {
            _codesCache.TryRemove(cacheKey, out _);
            return new RecuperarClaveResponseDTO { Success = false, Message = "La sesión expiró. Empezá de nuevo." };
        }

        // The flag alone is not enough. The caller must also resend the same code, checked next.
        if (!entry.Validated)
        {
            return new RecuperarClaveResponseDTO { Success = false, Message = "Primero debés validar el código." };
        }

        // dto.Codigo is trimmed without a blank check here. An empty value simply fails the
        // ordinal comparison.
        if (!string.Equals(entry.Code, dto.Codigo.Trim(), StringComparison.Ordinal))
        {
            return new RecuperarClaveResponseDTO { Success = false, Message = "Código inválido." };
        }

        try
        {
            // Exceptions from the database step are caught below. On any failure the entry stays
            // cached, so the user can retry until it expires.
            var updated = await CambiarClaveEnDbAsync(dto.Alias, email, dto.TipoUsuario, dto.NuevaClave);

            if (!updated)
            {
                return new RecuperarClaveResponseDTO { Success = false, Message = "No se pudo cambiar la contraseña. Contactá a soporte." };
            }
        }
        catch (Exception ex)
        {
            // Only a successful update reaches the removal after this block, which makes each
            // validated code single-use.
            MyLogger.logger.Error(ex, "PasswordResetService: Error al cambiar clave para {Email}", email);
            return new RecuperarClaveResponseDTO { Success = false, Message = "Error interno. Reintentá en unos minutos." };
        }

        // Limpiar caché
        _codesCache.TryRemove(cacheKey, out _);

        return new RecuperarClaveResponseDTO { Success = true, Message = "Contraseña cambiada exitosamente." };
    }

    // ─── Helpers ────────────────────────────────────────────────────────

    private static string BuildCacheKey(string alias, string email, int tipoUsuario)
    {
        // Alias is lowercased here, while email arrives already normalised. For example, alias
        // "Demo" with type 2 gives "demo|<email>|2".
        return $"{alias.ToLowerInvariant()}|{email}|{tipoUsuario}";
    }

    /// <summary>
    /// Uses the cryptographic random generator. The lower bound of 100000 keeps every result at six
    /// digits without padding.
    /// </summary>
    private static string GenerateSecureCode()
    {
        // 6 dígitos numéricos, fácil de transcribir
        return RandomNumberGenerator.GetInt32(100000, 999999).ToString();
    }

    /// <summary>
    /// Any database error is logged and treated as "not found", so EnviarCodigoAsync reports a
    /// missing account rather than throwing.
    /// </summary>
    private async Task<bool> VerificarEmailExisteAsync(string alias, string email, int tipoUsuario)
    {
        try
        {
            using var db = _dbContextFactory.CreateDbContext(alias.ToLowerInvariant());

            // Types 1 and 3 both search Cuentas joined to Tipocuenta by Tipo = Numero and require
            // Habili null or false. They differ only in Esdeud: type 1 needs true, and type 3
            // takes false or null.
            if (tipoUsuario == 1) // CONECTOR
            {
                return await db.Cuentas
                    .AsNoTracking()
                    .Join(db.Tipocuenta, c => c.Tipo, tc => tc.Numero, (c, tc) => new { c, tc })
                    .Where(x => x.c.Mail != null && x.c.Mail.Trim() == email
                             && (x.c.Habili == null || x.c.Habili == false)
                             && x.tc.Esdeud == true)
                    .AnyAsync();
            }
            else if (tipoUsuario == 2) // VENDEDORES
            {
                return await db.Vendedores
                    .AsNoTracking()
                    .Where(v => v.Mail != null && v.Mail.Trim() == email)
                    .AnyAsync();
            }
            else if (tipoUsuario == 3) // CUENTAUSUARIOS
            {
                return await db.Cuentas
                    .AsNoTracking()
                    .Join(db.Tipocuenta, c => c.Tipo, tc => tc.Numero, (c, tc) => new { c, tc })
                    .Where(x => x.c.Mail != null && x.c.Mail.Trim() == email
                             && (x.c.Habili == null || x.c.Habili == false)
                             && x.tc.Esdeud != true)
                    .AnyAsync();
            }

            // Any other type value counts as not found.
            return false;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "PasswordResetService: Error verificando email {Email} alias {Alias}", email, alias);
            return false;
        }
    }


    /// <summary>
    /// Unlike the existence check, this method lets exceptions propagate to CambiarClaveAsync.
    /// Queries stay tracked so that the assignments below are saved by SaveChangesAsync.
    /// </summary>
    private async Task<bool> CambiarClaveEnDbAsync(string alias, string email, int tipoUsuario, string nuevaClave)
    {
        using var db = _dbContextFactory.CreateDbContext(alias.ToLowerInvariant());

        // Encriptar la nueva clave antes de guardar
        var claveEncriptada = EncriptadorWS.EncriptarCadena(nuevaClave);

        // Each branch repeats the existence-check filter and updates the first match. It sets
        // Passwd to the encrypted value and stamps Activo with the UTC time.
        if (tipoUsuario == 1) // CONECTOR
        {
            var cuenta = await db.Cuentas
                .Join(db.Tipocuenta, c => c.Tipo, tc => tc.Numero, (c, tc) => new { c, tc })
                .Where(x => x.c.Mail != null && x.c.Mail.Trim() == email
                         && (x.c.Habili == null || x.c.Habili == false)
                         && x.tc.Esdeud == true)
                .Select(x => x.c)
                .FirstOrDefaultAsync();
            // The row can disappear between the code request and this call. That case returns
            // false instead of throwing.
            if (cuenta is null) return false;
            cuenta.Passwd = claveEncriptada;
            cuenta.Activo = DateTime.UtcNow;
            await db.SaveChangesAsync();
            return true;
        }
        else if (tipoUsuario == 2) // VENDEDORES
        {
            var vendedor = await db.Vendedores
                .Where(v => v.Mail != null && v.Mail.Trim() == email)
                .FirstOrDefaultAsync();
            if (vendedor is null) return false;
            vendedor.Passwd = claveEncriptada;
            vendedor.Activo = DateTime.UtcNow;
            await db.SaveChangesAsync();
            return true;
        }
        else if (tipoUsuario == 3) // CUENTAUSUARIOS
        {
            var cuenta = await db.Cuentas
                .Join(db.Tipocuenta, c => c.Tipo, tc => tc.Numero, (c, tc) => new { c, tc })
                .Where(x => x.c.Mail != null && x.c.Mail.Trim() == email
                         && (x.c.Habili == null || x.c.Habili == false)
                         && x.tc.Esdeud != true)
                .Select(x => x.c)
                .FirstOrDefaultAsync();
            if (cuenta is null) return false;
            cuenta.Passwd = claveEncriptada;
            cuenta.Activo = DateTime.UtcNow;
            await db.SaveChangesAsync();
            return true;
        }
        else // USUARIOS
        {
            var usuario = await db.Usuarios
                .Where(u => u.Email != null && u.Email == email
                         && (u.Habili == null || u.Habili == false))
                .FirstOrDefaultAsync();
            if (usuario is null) return false;
            usuario.Url = claveEncriptada;
            usuario.Activo = DateTime.UtcNow;
            await db.SaveChangesAsync();
            return true;
        }
    }

    /// <summary>
    /// The body and subject carry the code in plain text. The "5 minutes" wording is fixed text and
    /// does not follow CODE_TTL_MINUTES.
    /// </summary>
    private async Task SendResetEmailAsync(string alias, string destinatario, string codigo)
    {
        var htmlBody = @"
<div style='font-family: -apple-system, BlinkMacSystemFont, ""Segoe UI"", Roboto, sans-serif; max-width: 480px; margin: 0 auto; padding: 32px 24px;'>
  <h2 style='color: #1a1a1a; margin-bottom: 8px;'>Recuperar contraseña</h2>
  <p style='color: #555; font-size: 15px; line-height: 1.5;'>
    Recibimos tu solicitud para restablecer la contraseña. Usá el siguiente código:
  </p>
  <div style='background: #f4f4f5; border-radius: 12px; padding: 20px; text-align: center; margin: 24px 0;'>
    <span style='font-size: 32px; font-weight: 700; letter-spacing: 6px; color: #111;'>" + codigo + @"</span>
  </div>
  <p style='color: #555; font-size: 14px; line-height: 1.5;'>
    Este código expira en <strong>5 minutos</strong>. Si no solicitaste esto, ignorá este correo.
  </p>
  <hr style='border: none; border-top: 1px solid #e5e5e5; margin: 24px 0;' />
  <p style='color: #999; font-size: 12px;'>No respondas a este correo.</p>
</div>";

        // Putting the code in the subject lets users read it without opening the mail.
        var subject = "Tu código de verificación: " + codigo;

        var (replyTo, senderName) = await LoadReplyToAsync(alias);
        var ph = new FenriTecParametrosHelper(replyTo, senderName);
        // The send call is synchronous and is moved to the thread pool. ConfigureAwait(false)
        // drops the captured context for the rest of this method.
        var result = await Task.Run(() => FuncionesComunes.SendFenriTec(ph,
            destinatario,
            "",
            "",
            subject,
            htmlBody,
            "",
            null,
            "",
            true)).ConfigureAwait(false);

        // Any result other than "OK" becomes an exception carrying that text. EnviarCodigoAsync
        // catches it and discards the cached code.
        if (result != "OK")
        {
            throw new InvalidOperationException(result);
        }
    }

    /// <summary>
    /// Reads the mail parameters row for the alias to get reply-to and sender name. Any failure
    /// falls back to fixed defaults so sending still goes ahead.
    /// </summary>
    private async Task<(string replyTo, string senderName)> LoadReplyToAsync(string alias)
    {
        try
        {
            using var db = _dbContextFactory.CreateDbContext(alias.ToLowerInvariant());
            // Codigo is trimmed before matching, so padded stored values still match.
            var p = await db.Parametros.AsNoTracking().FirstOrDefaultAsync(p => p.Codigo.Trim() == "SMTPSERVER");
            // Reply-To: Memo2 (actual) o Texto1 (legacy).
            var replyTo = "";
            // Memo2 wins over Texto1. A field counts only if it is non-blank and contains '@'.
            if (p != null)
            {
                if (!string.IsNullOrWhiteSpace(p.Memo2) && p.Memo2.Contains('@'))
                    replyTo = p.Memo2!.Trim();
                else if (!string.IsNullOrWhiteSpace(p.Texto1) && p.Texto1.Contains('@'))
                    replyTo = p.Texto1!.Trim();
            }
            // If neither field qualifies, or no row exists, a fixed fallback address is used.
            if (string.IsNullOrWhiteSpace(replyTo)) replyTo = "soporte@portal.example";
            // The sender name comes from the row's Descri when present and non-blank. Otherwise a
            // fixed portal name is used.
            var senderName = string.IsNullOrWhiteSpace(p?.Descri) ? "Portal MelvaZa" : p.Descri!.Trim();
            return (replyTo, senderName);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "PasswordResetService: Error al leer SMTPSERVER para alias {Alias}", alias);
            return ("soporte@portal.example", "Portal MelvaZa");
        }
    }

    /// <summary>
    /// Limpieza de códigos expirados.
    /// </summary>
    internal static void PurgeExpired()
    {
        // Keys are copied to a list before removal, so the dictionary is never changed while this
        // query is reading it.
        var keysToRemove = _codesCache.Where(kv => kv.Value.IsExpired()).Select(kv => kv.Key).ToList();
        foreach (var key in keysToRemove)
        {
            _codesCache.TryRemove(key, out _);
        }
    }

    // ─── Nested types ───────────────────────────────────────────────────

    private class ResetCodeEntry
    {
        /// <summary>
        /// The six-digit code as sent, compared ordinally on validation and change.
        /// </summary>
        public string Code { get; set; } = "";
        public DateTime CreatedAt { get; set; }
        public int Attempts { get; set; }
        public bool Validated { get; set; }

        /// <summary>
        /// Strictly greater than the TTL, so an entry exactly five minutes old still counts as
        /// valid.
        /// </summary>
        public bool IsExpired() => (DateTime.UtcNow - CreatedAt).TotalMinutes > CODE_TTL_MINUTES;
    }
}
