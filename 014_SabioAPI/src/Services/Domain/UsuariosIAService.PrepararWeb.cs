/*
 * Prepares an internal user's record so that person can log in on the web: it finds the person,
 * then checks the requested email, depot, enablement, password, Activo date and MFA reset against
 * the record, building a readable list of changes. When aplicarDirecto is false, the entity is
 * left unchanged and the list is stored as a preview through GuardarPrevia. When it is true, the
 * tracked entity is saved in one call, then the MFA exemption is applied, caches are invalidated
 * and an audit entry is written. Permission checks run before any database context is opened.
 */
using System.Linq;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Helpers;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

public sealed partial class UsuariosIAService : ServiceErrorBase, IUsuariosIAService
{
    /// <summary>
    /// Deja la ficha de un usuario lista para entrar por la web: correo, depósito,
    /// habilitación, clave, fecha de Activo y MFA. Sin <paramref name="aplicarDirecto"/>
    /// solo anota la previa.
    /// </summary>
    public async Task<UsuarioPrepararWebResultDTO> PrepararWebAsync(string alias,
        UsuarioPrepararWebRequestDTO request, UsuarioWriteSesion sesion, CancellationToken ct, bool aplicarDirecto)
    {
        // Reiniciar el MFA de otro usuario además pide supervisor.
        var falta = await FaltaPermisoAsync(alias, "MODIUSUARI");
        // The supervisor check runs only if the base permission passed, so the first missing
        // permission is the one reported.
        if (falta == null && request.ReiniciarMfa)
            falta = await SoloSupervisorAsync(alias, "Reiniciar el MFA");
        if (falta != null) return new UsuarioPrepararWebResultDTO { Success = false, Mensaje = falta };

        await using var db = _dbFactory.CreateDbContext(alias);

        // The person is looked up with tracking on, so edits made to the returned entity are
        // persisted by SaveChangesAsync further down.
        var hallada = await BuscarPersonaAsync(db, request.Login, request.Numero, trackear: true, ct);
        if (hallada.Interno == null)
        {
            // Exactly one external match explains whether it is a client or a vendor. Any other
            // non-zero total of matches is treated as ambiguous and lists every name. Zero matches
            // means not found.
            string msg = hallada.Externos.Count == 1
                ? hallada.Externos[0].Tipo == "cliente"
                    ? hallada.Externos[0].Etiqueta + " es cliente de la tienda: la clave del interno no es la de la cuenta."
                    : hallada.Externos[0].Etiqueta + " es vendedor de la tienda."
                : hallada.Internos.Count + hallada.Externos.Count > 0
                    ? "Hay varios. " + string.Join("; ", hallada.Internos.Select(Nombrar)
                        .Concat(hallada.Externos.Select(e => e.Etiqueta)))
                    : "No se encontró esa persona (interno, cliente o vendedor).";
            return new UsuarioPrepararWebResultDTO { Success = false, Mensaje = msg };
        }
        string aviso = AvisoDeHomonimos(hallada);

        UsuariosModel usuario = hallada.Interno;

        // A null ClavePlano becomes empty, so a length of zero means no password was requested.
        string clave = (request.ClavePlano ?? "").Trim();
        DateTime? activo = request.Activo?.Date;
        // A refresh is allowed only with no password and no explicit date. The password block and
        // the Activo block run before and after it and would otherwise compete with it for Activo.
        bool refrescarActivo = request.RefrescarActivo && clave.Length == 0 && !activo.HasValue;
        // soloClave is true when a password is the only substantive request: no email, no depot
        // and no enablement.
        bool soloClave = clave.Length > 0 && string.IsNullOrWhiteSpace(request.Email)
            && (request.Deposi ?? 0) == 0 && !request.HabiliLibre;

        var cambios = new List<string>();

        if (!string.IsNullOrWhiteSpace(request.Email))
        {
            string email = request.Email.Trim();
            // Both validators must accept the address. Either rejection aborts the call before
            // anything is touched.
            if (!EmailValido(email) || !FuncionesComunes.SonMailsValidos(email))
                return new UsuarioPrepararWebResultDTO { Success = false,
                    Mensaje = "El e-mail no es válido. El portal lo pide para dejarlo entrar." };
            // The comparison ignores case and treats a stored null as empty. Only a real
            // difference is recorded as a change.
            if (!string.Equals(usuario.Email ?? "", email, StringComparison.OrdinalIgnoreCase))
            {
                if (aplicarDirecto) usuario.Email = Left(email, 250);
                cambios.Add("mail → " + email);
            }
        }

        // A null or non-positive Deposi skips this block, because the lifted comparison with null
        // is false.
        if (request.Deposi > 0)
        {
            short deposi = request.Deposi.Value;
            string nombreDeposito = await db.Depositos.AsNoTracking()
                .Where(d => d.Numero == deposi)
                .Select(d => d.Nombre)
                .FirstOrDefaultAsync(ct);
            // A missing depot row gives a null name and aborts the call. When the row exists, its
            // trimmed name is used in the change text.
            if (nombreDeposito == null)
                return new UsuarioPrepararWebResultDTO { Success = false, Mensaje = "Ese depósito no existe." };
            if (usuario.Deposi != deposi)
            {
                if (aplicarDirecto) usuario.Deposi = deposi;
                cambios.Add("depósito → " + nombreDeposito.Trim());
            }
        }

        // This change is only recorded when the stored Habili is true. A null or false value is
        // left alone.
        if (request.HabiliLibre && usuario.Habili == true)
        {
            if (aplicarDirecto) usuario.Habili = false;
            cambios.Add("queda habilitada para entrar");
        }

        if (clave.Length > 0)
        {
            if (aplicarDirecto)
            {
                // Clave is set to a marker, and the encrypted password is stored in Url. Activo is
                // pushed to 2100-01-01 only when no explicit date was given, because the Activo
                // block below sets it otherwise.
                usuario.Clave = "*";
                usuario.Url = EncriptadorWS.EncriptarCadena(clave);
                if (!activo.HasValue) usuario.Activo = new DateTime(2100, 1, 1);
            }
            cambios.Add(TextoClaveNueva);
            if (!activo.HasValue)
                cambios.Add("puede entrar: Activo queda en 01/01/2100, así no dice clave vencida");
            if (string.IsNullOrWhiteSpace(usuario.Email) || !FuncionesComunes.SonMailsValidos(usuario.Email))
                cambios.Add("sin correo válido el portal igual dice «clave vencida»");
        }

        if (refrescarActivo)
        {
            // Activo is set to the current UTC time. The change text states the resulting 90-day
            // window.
            if (aplicarDirecto) usuario.Activo = DateTime.UtcNow;
            cambios.Add("la clave deja de figurar vencida: vuelve a contar 90 días desde hoy");
        }

        if (activo.HasValue)
        {
            DateTime fecha = activo.Value;
            // Only the date part is compared. The expiry shown is the date plus 90 days. For
            // example, a date 100 days ago gives an expiry 10 days ago, so the "already expired"
            // note is appended.
            if (!usuario.Activo.HasValue || usuario.Activo.Value.Date != fecha)
            {
                if (aplicarDirecto) usuario.Activo = fecha;
                DateTime vence = fecha.AddDays(90);
                cambios.Add("Activo → " + fecha.ToString("dd/MM/yyyy") + ": la clave vence el " + vence.ToString("dd/MM/yyyy")
                    + (vence < DateTime.Today ? " (con esa fecha ya figura vencida)" : ""));
            }
        }

        if (request.ReiniciarMfa)
        {
            if (aplicarDirecto)
            {
                // The secret is cleared, MFA is disabled and re-enrolment is forced, so the next
                // login starts with a fresh QR code.
                usuario.Mfa_Secret = null;
                usuario.Mfa_Habilitado = false;
                usuario.Mfa_Forzar_Reenrol = true;
            }
            cambios.Add("MFA reiniciado: vuelve a escanear el QR al entrar");
        }

        // The exemption is only listed here. It is applied after the save by
        // AplicarExencionMfaAsync.
        if (request.ExentoMfa.HasValue)
            cambios.Add(request.ExentoMfa.Value ? "queda exento de MFA" : "deja de estar exento de MFA");

        // Sin clave para la web no hay forma de entrar: se pide, no se inventa.
        if (!soloClave && clave.Length == 0 && string.IsNullOrWhiteSpace(usuario.Url) && !aplicarDirecto)
        {
            string nombre = (usuario.Nombre ?? usuario.Login ?? "").Trim();
            // This stop happens only in preview mode. With aplicarDirecto, the call goes on even
            // when there is no web password.
            return new UsuarioPrepararWebResultDTO
            {
                Success = false,
                Mensaje = request.ReiniciarMfa
                    ? nombre + " todavía no tiene clave para la web, así que no hay doble factor que reiniciar. Si hace falta, se le pone una clave, que no se inventa: ¿cuál le ponemos?"
                    : nombre + " no tiene clave para la web y sin clave no puede entrar. Se le pone una, que no se inventa: ¿cuál le ponemos?"
            };
        }

        string quien = (usuario.Nombre ?? usuario.Login ?? "").Trim();

        // When nothing differs from the stored record, the call reports success with no save and
        // no preview.
        if (cambios.Count == 0)
            return new UsuarioPrepararWebResultDTO
            {
                Success = true,
                Aplicado = false,
                Numero = usuario.Numero,
                Login = usuario.Login,
                Mensaje = quien + " ya tenía eso. No hay nada que grabar."
            };

        // The detail string joins the user number and each change with pipes, for example
        // "preparar|12|mail → x".
        string detalle = "preparar|" + usuario.Numero + "|" + string.Join("|", cambios);

        if (!aplicarDirecto)
        {
            // The change tracker is cleared so the tracked entity from the lookup is not carried
            // along with the preview.
            db.ChangeTracker.Clear();
            GuardarPrevia(sesion, alias, "preparar", usuario.Numero.ToString(), detalle,
                Unir(aviso, quien + ": " + string.Join("; ", cambios)), request);
            return new UsuarioPrepararWebResultDTO
            {
                Success = true,
                Aplicado = false,
                Numero = usuario.Numero,
                Login = usuario.Login,
                Cambios = cambios,
                HayBorrador = true,
                Mensaje = _previa.Texto(sesion, alias)
            };
        }

        try
        {
            // All entity edits are persisted together. A structure mismatch during an MFA reset
            // returns an error with nothing saved, and any other exception propagates.
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (request.ReiniciarMfa && FirebirdEstructuraHelper.EsDesajusteEstructura(ex))
        {
            MyLogger.logger.Warning(ex, "[MFA] USUARIOS sin columnas MFA en {Alias}", alias);
            return new UsuarioPrepararWebResultDTO
            {
                Success = false,
                Numero = usuario.Numero,
                Login = usuario.Login,
                Mensaje = "Esta base todavía no tiene las columnas de MFA, así que no hay enrolamiento que reiniciar. El resto de los cambios tampoco se grabó: repetí sin el MFA."
            };
        }

        if (request.ExentoMfa.HasValue)
            await AplicarExencionMfaAsync(alias, usuario.Numero, request.ExentoMfa.Value, ct);

        // Caches are invalidated only after the save and the exemption have succeeded, and before
        // the audit entry is written.
        await InvalidarCachesAsync(alias);
        await AuditarAsync(alias, "IA usuarios: cambia la ficha de " + Nombrar(usuario) + " — " + string.Join("; ", cambios),
            usuario.Numero, ct);

        return new UsuarioPrepararWebResultDTO
        {
            Success = true,
            Aplicado = true,
            Numero = usuario.Numero,
            Login = usuario.Login,
            Cambios = cambios,
            Mensaje = "Listo. " + quien + ": " + string.Join("; ", cambios) + "."
        };
    }
}
