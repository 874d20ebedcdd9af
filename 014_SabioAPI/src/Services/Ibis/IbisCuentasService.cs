using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Comunes;
using Comunes.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Interfaces;
using SabioAPI.Interfaces.CRM;
using SabioAPI.RalbeTia.Tools;
using SabioAPI.Services.CRM;
using QuataTia.DTOs;
using QuataTia.DTOs.CRM;
using QuataTia.DTOs.Ibis;
using QuataTia.DTOs.Mail;
using SabioDbContext;

namespace SabioAPI.Services.Ibis;

/// <summary>
/// Las cuentas de Ibis: el alta con confirmación por mail, la elección del alias, Mi cuenta (resumen,
/// facturación, baja y consultas al soporte) y el panel de cuentas. Cada cuenta es una fila de
/// Ibis_Cuentas con su contacto, su empresa, su prueba y el ticket del alta.
/// </summary>
public sealed partial class IbisCuentasService : ServiceErrorBase
{
    // El enlace de confirmación vale 48 horas.
    private static readonly TimeSpan VidaDelEnlace = TimeSpan.FromHours(48);

    // El aviso de respuesta no se manda si ya se mando en los ultimos diez minutos del mismo ticket:
    // si soporte contesta en rafaga, el cliente recibe un solo mail.
    private static readonly ConcurrentDictionary<int, DateTime> UltimoAviso = new();

    private const string EnlaceVencido = "Este enlace ya se usó o venció. Registrate de nuevo y te mandamos otro.";
    private const string SinCuenta = "No encontramos la cuenta de esta empresa.";
    private const string ConceptoDelPlan = "Ibis";

    public const string AsuntoDelAlta = "Sobre tu cuenta de Ibis";

    // Hasta este numero de consultas se leen en Mi cuenta.
    private const int TopeDeConsultas = 30;

    // El largo máximo de un mensaje.
    private const int LargoDeUnMensaje = 4000;

    private const string OrigenDeConsulta = "Consulta desde Mi cuenta de Ibis";
    private const string NoSePudoConsultar = "No pudimos guardar tu consulta. Probá de nuevo en un rato.";

    // Dominios de correo público: no sirven para sugerir el alias de la empresa.
    private static readonly HashSet<string> CorreosPublicos = new(StringComparer.OrdinalIgnoreCase)
    {
        "gmail", "hotmail", "outlook", "yahoo", "live", "icloud", "me", "msn", "proton", "protonmail", "gmx", "aol", "fibertel", "arnet", "speedy",
    };

    private enum Envio { Salio, Fallo, DePrueba }

    private readonly ISabioDbContextFactory dbFactory;
    private readonly IPkSequenceService pk;
    private readonly IConfiguration configuracion;
    private readonly IFenriTecSender correo;
    private readonly ICRMTicketsService tickets;

    public IbisCuentasService(
        ISabioDbContextFactory dbFactory,
        IPkSequenceService pk,
        IConfiguration configuracion,
        IFenriTecSender correo,
        ICRMTicketsService tickets)
    {
        this.dbFactory = dbFactory;
        this.pk = pk;
        this.configuracion = configuracion;
        this.correo = correo;
        this.tickets = tickets;
    }

    private IbisConfig Config => this.configuracion.GetSection("Settings:Ibis").Get<IbisConfig>() ?? new IbisConfig();

    // Las cuentas de Ibis viven siempre en la misma base.
    private static string Alias => "seldetia";

    /// <summary>El plan de Ibis. El precio viene de la configuración.</summary>
    public IbisPlanDTO Plan() => new()
    {
        Nombre = "Completo",
        Precio = this.Config.Precio,
        Iva = 21,
        Incluye = ["Comprobantes, clientes y artículos sin límite", "Usuarios sin límite", "Claudia, la inteligencia artificial", "Mercado Libre y Tiendanube", "Una empresa"],
    };

    /// <summary>
    /// El alta: busca o crea el contacto por su mail, la empresa por su CUIT, guarda la cuenta pendiente con
    /// la huella del enlace, abre el ticket del alta y manda el mail de confirmación. La confirmación sigue en
    /// <see cref="ConfirmacionAsync"/>.
    /// <para>
    /// Si el mismo contacto o el mismo CUIT ya tienen una cuenta confirmada, no se crea otra: se anota en su
    /// ticket, se le avisa al mail y el registro igual responde 202.
    /// </para>
    /// </summary>
    public async Task<IbisRespuesta> RegistrarAsync(IbisRegistroDTO pedido, string ip, CancellationToken ct)
    {
        // Name and mail are trimmed and the mail lowercased before anything else, so the contact
        // lookup, the duplicate check and the confirmation mail all see the same address. An
        // unknown role becomes null and the ticket then leaves it out.
        var nombre = (pedido.Nombre ?? "").Trim();
        var mail = (pedido.Mail ?? "").Trim().ToLowerInvariant();
        var cuit = IbisDatos.Cuit(pedido.Cuit);
        var rol = pedido.Rol?.Trim().ToLowerInvariant() switch
        {
            "dueno" => "Dueño",
            "administracion" => "Administración",
            "contador" => "Contador",
            "otro" => "Otro",
            _ => null,
        };

        // These checks run before any contact or company is created, so a rejected form leaves
        // nothing behind.
        if (nombre.Length is < 2 or > 80)
        {
            return IbisRespuesta.Falla(422, "Escribí tu nombre y apellido.", "nombre");
        }

        if (!IbisDatos.EsMail(mail))
        {
            return IbisRespuesta.Falla(422, "Revisá el mail: no parece una dirección válida.", "mail");
        }

        if (cuit is null)
        {
            return IbisRespuesta.Falla(422, "Revisá el CUIT: son once números y el último no coincide.", "cuit");
        }

        // El origen y los parámetros de campaña con que llegó al formulario.
        var campana = string.Join(" · ", new[] { pedido.Origen?.Trim() }
            .Concat((pedido.Campana ?? []).Select(p => $"{p.Key}={p.Value}"))
            .Where(t => !string.IsNullOrWhiteSpace(t)));

        // The contact is looked up or created first because its number is needed to find an
        // earlier account of the same person.
        var persona = await this.tickets.BuscarOCrearCuentaContactoPorMailAsync(Alias, mail, nombre);
        if (persona <= 0)
        {
            return IbisRespuesta.Falla(503, "No pudimos registrar tus datos. Probá de nuevo en un rato.", null);
        }

        await using var db = this.dbFactory.CreateDbContext(Alias);

        var empresaExistente = await EmpresaPorCuitAsync(db, cuit, ct);

        // La cuenta del mismo contacto o de la misma empresa: primero la confirmada, despues la mas nueva.
        var yaExiste = await db.Ibis_Cuentas
            .Where(i => i.Fecbaj == null && (i.Contac == persona || (empresaExistente != null && i.Ctacte == empresaExistente.Value)))
            .OrderByDescending(i => i.Feccon != null)
            .ThenByDescending(i => i.Numero)
            .FirstOrDefaultAsync(ct);
        // A confirmed account is never duplicated. The answer is the same 202 as a fresh sign-up,
        // so the form does not reveal whether the mail or CUIT is already registered; the
        // difference only reaches the mailbox.
        if (yaExiste is not null && yaExiste.Feccon.HasValue)
        {
            var mismo = yaExiste.Contac == persona;
            await this.AnotarAsync(yaExiste, mismo ? $"Quiso registrarse de nuevo ({mail})." : $"Otro mail ({mail}) quiso registrar el mismo CUIT.");
            await this.MandarAsync(
                mail,
                mismo ? "Ya tenés una cuenta en Ibis" : "Ese CUIT ya tiene una cuenta en Ibis",
                mismo
                    ? $"<p>Hola {Html(nombre)}:</p><p>Quisiste registrarte de nuevo, pero ya tenés una cuenta con este mail. Entrá desde acá.</p>{Boton("Ingresar a Mi cuenta", $"{this.Config.UrlMiCuenta}/ingresar")}<p>Si no fuiste vos, no hagas nada: tu cuenta sigue igual.</p>"
                    : $"<p>Hola {Html(nombre)}:</p><p>El CUIT {IbisDatos.CuitConGuiones(cuit)} ya tiene una cuenta en Ibis. Cada empresa tiene una sola: si es la tuya, pedile el acceso a quien la administra.</p>",
                ct);
            return IbisRespuesta.Bien(null, 202);
        }

        // Sin empresa con ese CUIT se crea una con el contacto, y se le completan el CUIT y el mail.
        var cuenta = empresaExistente ?? 0;
        if (cuenta == 0)
        {
            // The new company is created by linking the contact to account 0. Its number is then
            // read back as the contact's highest linked account.
            await this.tickets.VincularContactoAEmpresaAsync(persona, 0, null, nombre, nombre, Alias);
            cuenta = await db.Crm_Contactos.AsNoTracking()
                .Where(c => c.Contacto == persona)
                .OrderByDescending(c => c.Cuenta)
                .Select(c => c.Cuenta)
                .FirstOrDefaultAsync(ct);
            if (cuenta <= 0)
            {
                return IbisRespuesta.Falla(503, "No pudimos registrar tus datos. Probá de nuevo en un rato.", null);
            }

            // The company created above carries only the name, so the CUIT (with dashes) and the
            // mail are written straight to it.
            await db.Cuentas.Where(c => c.Numint == cuenta).ExecuteUpdateAsync(s => s
                .SetProperty(c => c.Cuit, IbisDatos.CuitConGuiones(cuit))
                .SetProperty(c => c.Mail, mail), ct);
        }
        else
        {
            await this.tickets.VincularContactoAEmpresaAsync(persona, cuenta, null, nombre, null, Alias);
        }

        // The token is 32 random bytes in URL-safe Base64 without padding, which gives 43
        // characters and fits the 100-character cap in PendienteAsync. Only its SHA-256 hex digest
        // (64 characters) is stored, so the link itself is never kept in the database.
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var fila = yaExiste;
        if (fila is null)
        {
            fila = new Ibis_CuentasModel { Numero = await this.pk.GetNextAsync<Ibis_CuentasModel>(db, ct), Fecalt = DateTime.Now };
            db.Ibis_Cuentas.Add(fila);
        }

        fila.Ctacte = cuenta;
        fila.Contac = persona;
        fila.Origen = Recortar(campana, 200);
        // Reusing a pending row overwrites its digest and expiry, so any earlier confirmation link
        // stops working and only the newest mail is valid.
        fila.Ficha = Huella(token);
        fila.Ficven = DateTime.Now.Add(VidaDelEnlace);
        // ??= keeps the ticket of an earlier pending attempt, so repeated sign-ups add notes to
        // one ticket. If opening the ticket fails it stays null and AnotarAsync then does nothing.
        fila.Ticket ??= await this.AbrirTicketAsync(cuenta, nombre, mail, cuit, rol, campana, ip);
        // The row is saved before the mail goes out, so the link in the mail already matches a
        // stored digest.
        await db.SaveChangesAsync(ct);

        var enlace = $"{this.Config.UrlMiCuenta}/confirmar?ficha={token}";
        var envio = await this.MandarAsync(mail, "Confirmá tu mail para empezar con Ibis", $"<p>Hola {Html(nombre)}:</p><p>Tocá el botón para confirmar tu mail y elegir tu contraseña. Con eso creamos tu empresa.</p>{Boton("Confirmar mi mail", enlace)}<p>El enlace vale 48 horas. Si no te registraste en Ibis, no hagas nada.</p>", ct);
        // For a test address the ticket note holds the real link. This is the only place it can be
        // read, because the stored digest cannot be turned back into it.
        await this.AnotarAsync(fila, envio switch
        {
            Envio.Fallo => "El mail de confirmación no salió.",
            Envio.DePrueba => $"Es una dirección de prueba: no se manda mail. Enlace de confirmación: {enlace}",
            _ => "Se le mandó el mail de confirmación.",
        });
        return IbisRespuesta.Bien(null, 202);
    }

    /// <summary>Lo que muestra la página de confirmación: quién se registró y un alias sugerido.</summary>
    public async Task<IbisRespuesta> ConfirmacionAsync(string ficha, CancellationToken ct)
    {
        await using var db = this.dbFactory.CreateDbContext(Alias);
        // An unknown, expired, already confirmed or cancelled link all give the same 404.
        var fila = await PendienteAsync(db, ficha, ct);
        if (fila is null)
        {
            return IbisRespuesta.Falla(404, EnlaceVencido, null);
        }

        var (titular, empresa) = await QuienesAsync(db, fila, ct);
        return IbisRespuesta.Bien(new IbisConfirmacionDTO
        {
            Nombre = titular.Item1,
            Mail = titular.Item2,
            Cuit = empresa.Item2,
            AliasSugerido = fila.Alias ?? await SugerirAliasAsync(db, fila, titular, ct),
        }, 200);
    }

    /// <summary>Dice si el alias sirve y está libre.</summary>
    public async Task<IbisRespuesta> AliasAsync(string alias, string ficha, CancellationToken ct)
    {
        alias = (alias ?? "").Trim().ToLowerInvariant();
        var invalido = IbisDatos.AliasInvalido(alias);
        if (invalido is not null)
        {
            return IbisRespuesta.Falla(422, invalido, "alias");
        }

        await using var db = this.dbFactory.CreateDbContext(Alias);
        var fila = await PendienteAsync(db, ficha, ct);
        // Without a valid link the row number is 0, so the alias is checked against every active
        // account. With a link, the account's own alias does not count as taken.
        return await AliasTomadoAsync(db, alias, fila?.Numero ?? 0, ct)
            ? IbisRespuesta.Falla(409, "Ese alias ya lo usa otra empresa. Probá con otro.", "alias")
            : IbisRespuesta.Bien(new { alias }, 200);
    }

    /// <summary>Confirma el mail: guarda el alias y el servidor, y devuelve los datos para crear la empresa.</summary>
    public async Task<IbisRespuesta> ConfirmarAsync(IbisConfirmarDTO pedido, string servidor, CancellationToken ct)
    {
        await using var db = this.dbFactory.CreateDbContext(Alias);
        var fila = await PendienteAsync(db, pedido.Ficha, ct);
        if (fila is null)
        {
            return IbisRespuesta.Falla(404, EnlaceVencido, null);
        }

        // The alias is normalised and checked the same way as in AliasAsync, because the earlier
        // check may be stale by the time the form is sent.
        var alias = (pedido.Alias ?? "").Trim().ToLowerInvariant();
        var invalido = IbisDatos.AliasInvalido(alias);
        if (invalido is not null)
        {
            return IbisRespuesta.Falla(422, invalido, "alias");
        }

        if (await AliasTomadoAsync(db, alias, fila.Numero, ct))
        {
            return IbisRespuesta.Falla(409, "Ese alias ya lo usa otra empresa. Probá con otro.", "alias");
        }

        // Feccon is not set here: the account stays pending and the link stays valid until
        // EmpresaCreadaAsync reports the company. This lets the creation be retried with the same
        // link.
        fila.Alias = alias;
        fila.Servid = Recortar(servidor, 60);
        await db.SaveChangesAsync(ct);

        var (titular, empresa) = await QuienesAsync(db, fila, ct);
        return IbisRespuesta.Bien(new IbisAltaDTO
        {
            Cuenta = fila.Numero,
            Nombre = titular.Item1,
            Mail = titular.Item2,
            Cuit = empresa.Item2,
            Empresa = empresa.Item1,
            Alias = alias,
        }, 200);
    }

    /// <summary>
    /// Aviso de que la empresa de la cuenta se creó (o no): la cuenta queda confirmada, empieza la prueba y
    /// el artículo de Ibis entra parado al plan de facturación.
    /// </summary>
    public async Task<IbisRespuesta> EmpresaCreadaAsync(int numero, IbisEmpresaCreadaDTO pedido, CancellationToken ct)
    {
        await using var db = this.dbFactory.CreateDbContext(Alias);
        var fila = await db.Ibis_Cuentas.FirstOrDefaultAsync(i => i.Numero == numero && i.Feccon == null && i.Fecbaj == null, ct);
        // The reported alias must match the one saved in ConfirmarAsync. Only a pending, active
        // row is accepted, so a second report for the same account gets a 404.
        if (fila is null || fila.Alias != pedido.Alias)
        {
            return IbisRespuesta.Falla(404, "No hay una cuenta esperando esa empresa.", null);
        }

        // A reported failure only leaves a note. The row stays pending with its link, so the
        // customer can try again until the link expires.
        if (!string.IsNullOrWhiteSpace(pedido.Falla))
        {
            await this.AnotarAsync(fila, $"No se pudo crear la empresa: {pedido.Falla}");
            return IbisRespuesta.Bien(null, 200);
        }

        fila.Feccon = DateTime.Now;
        // Clearing the digest and expiry makes the confirmation link unusable once the account is
        // confirmed.
        fila.Ficha = null;
        fila.Ficven = null;
        // Max(1, …) guarantees at least one trial day even if the setting is 0 or negative. With
        // 14 days, an account confirmed on the 3rd of a month gets a trial until the 17th.
        fila.Pruhas = DateTime.Today.AddDays(Math.Max(1, this.Config.DiasDePrueba));
        // The plan row is created stopped (Parado = 1) here, so the company shows up in billing
        // but is not charged until it subscribes.
        var plan = await this.RenglonDelPlanAsync(db, fila.Ctacte, true, ct);
        await db.SaveChangesAsync(ct);
        await this.AnotarAsync(fila, $"Confirmó el mail y se creó su empresa «{fila.Alias}» (usuario {pedido.Usuario}). Prueba gratis hasta el {fila.Pruhas:dd/MM/yyyy}."
            + (plan is null
                ? " No entró al plan de facturación: falta cargar el artículo de Ibis (Settings:Ibis:Articulo)."
                : " Quedó en el plan de facturación, parado hasta que contrate."));
        return IbisRespuesta.Bien(null, 200);
    }

    /// <summary>El resumen de Mi cuenta: titular, empresa, estado, prueba, plan y primeros pasos.</summary>
    public async Task<IbisRespuesta> ResumenAsync(string alias, CancellationToken ct)
    {
        await using var db = this.dbFactory.CreateDbContext(Alias);
        var fila = await DelAliasAsync(db, alias, ct);
        if (fila is null)
        {
            return IbisRespuesta.Falla(404, SinCuenta, null);
        }

        var (titular, empresa) = await QuienesAsync(db, fila, ct);
        var plan = await this.RenglonDelPlanAsync(db, fila.Ctacte, false, ct);
        // An account with no confirmation date counts its trial from the sign-up date, and one
        // with no trial end gets a zero-length trial.
        var desde = (fila.Feccon ?? fila.Fecalt).Date;
        var hasta = fila.Pruhas ?? desde;

        return IbisRespuesta.Bien(new IbisResumenDTO
        {
            Titular = new IbisTitularDTO { Nombre = titular.Item1, Mail = titular.Item2 },
            Empresa = new IbisEmpresaDTO { RazonSocial = empresa.Item1, Cuit = empresa.Item2, Domicilio = empresa.Item3 },
            Estado = Contrato(plan) ? "al_dia" : hasta < DateTime.Today ? "solo_lectura" : "en_prueba",
            Hoy = DateTime.Now,
            Prueba = new IbisPruebaDTO { Desde = desde, Hasta = hasta, DiasRestantes = Math.Max(0, (hasta - DateTime.Today).Days) },
            ClaudiaGratisHasta = hasta,
            Plan = this.Plan(),
            PrimerosPasos =
            [
                new IbisPrimerPasoDTO { Clave = "empresa", Titulo = "Los datos de tu empresa", Ayuda = "Razón social, condición frente al IVA y domicilio: salen en tus comprobantes." },
                new IbisPrimerPasoDTO { Clave = "doble", Titulo = "Doble factor activo", Ayuda = "Tu ingreso pide un código de tu celular.", Hecho = true },
                new IbisPrimerPasoDTO { Clave = "logo", Titulo = "Subí tu logo", Ayuda = "Sale en tus facturas y presupuestos." },
                new IbisPrimerPasoDTO { Clave = "cliente", Titulo = "Cargá tus clientes", Ayuda = "De a uno o todos juntos desde un Excel." },
                new IbisPrimerPasoDTO { Clave = "articulo", Titulo = "Cargá tus artículos", Ayuda = "Con su precio y su stock." },
                new IbisPrimerPasoDTO { Clave = "comprobante", Titulo = "Hacé tu primer comprobante", Ayuda = "Un presupuesto o una factura de prueba." },
                new IbisPrimerPasoDTO { Clave = "arca", Titulo = "Conectá ARCA", Ayuda = "Para que tus facturas salgan con CAE." },
            ],
        }, 200);
    }

    /// <summary>El plan de la cuenta; con <paramref name="contratar"/> su renglón del plan de facturación queda activo.</summary>
    public async Task<IbisRespuesta> FacturacionAsync(string alias, bool contratar, CancellationToken ct)
    {
        await using var db = this.dbFactory.CreateDbContext(Alias);
        var fila = await DelAliasAsync(db, alias, ct);
        if (fila is null)
        {
            return IbisRespuesta.Falla(404, SinCuenta, null);
        }

        // With contratar, a missing plan row is created (stopped) first and then activated below.
        // A null result means the Ibis article is not configured or does not exist.
        var plan = await this.RenglonDelPlanAsync(db, fila.Ctacte, contratar, ct);
        if (contratar && plan is null)
        {
            return IbisRespuesta.Falla(503, "Todavía no se puede contratar el plan desde acá. Escribinos desde Consultas y lo activamos.", null);
        }

        // Subscribing twice is a no-op: the row is changed and the note written only while the
        // plan is stopped.
        if (contratar && !Contrato(plan))
        {
            plan.Parado = 0;
            // The amount is reset to the price configured now, not the one stored when the row was
            // created.
            plan.Monto = this.Config.Precio;
            await db.SaveChangesAsync(ct);
            await this.AnotarAsync(fila, $"Contrató el plan: ${this.Config.Precio:N0} más IVA por mes. Su renglón del plan de facturación quedó activo.");
        }

        return IbisRespuesta.Bien(new IbisFacturacionDTO { Plan = this.Plan(), Contratado = Contrato(plan) }, 200);
    }

    /// <summary>Actualizar los datos de la empresa desde ARCA todavía no está disponible.</summary>
    public async Task<IbisRespuesta> ActualizarEmpresaAsync(string alias, CancellationToken ct)
    {
        await using var db = this.dbFactory.CreateDbContext(Alias);
        var fila = await DelAliasAsync(db, alias, ct);
        return fila is null
            ? IbisRespuesta.Falla(404, SinCuenta, null)
            : IbisRespuesta.Falla(503, "Todavía no pudimos consultar ARCA. Probá de nuevo más tarde.", null);
    }

    /// <summary>La baja desde Mi cuenta: pide la razón social y deja parado el renglón del plan.</summary>
    public async Task<IbisRespuesta> BajaAsync(string alias, IbisBajaDTO pedido, CancellationToken ct)
    {
        await using var db = this.dbFactory.CreateDbContext(Alias);
        var fila = await DelAliasAsync(db, alias, ct);
        if (fila is null)
        {
            return IbisRespuesta.Falla(404, SinCuenta, null);
        }

        var (_, empresa) = await QuienesAsync(db, fila, ct);
        // The typed company name must match the stored one, after trimming and ignoring case,
        // before the account is cancelled.
        if (!string.Equals((pedido.RazonSocial ?? "").Trim(), empresa.Item1, StringComparison.OrdinalIgnoreCase))
        {
            return IbisRespuesta.Falla(422, "El nombre no coincide con el de tu empresa.", "baja");
        }

        // Setting Fecbaj removes the account from every alias lookup, and its alias becomes free
        // for other companies.
        fila.Fecbaj = DateTime.Now;
        var plan = await this.RenglonDelPlanAsync(db, fila.Ctacte, false, ct);
        if (plan is not null)
        {
            plan.Parado = 1;
        }

        await db.SaveChangesAsync(ct);
        await this.AnotarAsync(fila, "El titular dio de baja la cuenta desde Mi cuenta. Su renglón del plan de facturación quedó parado.");
        return IbisRespuesta.Bien(null, 204);
    }

    /// <summary>
    /// Avisa al titular que soporte contestó una consulta y dónde leerla. Solo sale para cuentas confirmadas
    /// y que no están de baja, y no para el ticket del alta.
    /// </summary>
    public async Task AvisarRespuestaAsync(string alias, int ticket, CancellationToken ct = default)
    {
        // Only tickets of the database that holds Ibis accounts are considered. Without a Mi
        // cuenta URL the mail's button would have no address, so nothing is sent.
        if (!string.Equals(alias, Alias, StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(this.Config.UrlMiCuenta))
        {
            return;
        }

        // Una sola vez por ticket cada diez minutos.
        var ahora = DateTime.UtcNow;
        // The last-notice times live in a static dictionary, so the ten-minute window is per
        // process and does not survive a restart.
        if (UltimoAviso.TryGetValue(ticket, out var antes) && ahora - antes < TimeSpan.FromMinutes(10))
        {
            return;
        }

        await using var db = this.dbFactory.CreateDbContext(Alias);
        var cabecera = await db.Crm_Relaciones.AsNoTracking()
            .Where(r => r.Numero == ticket && r.Canal == "ibisgo")
            .Select(r => new { r.Cuenta, r.Titulo })
            .FirstOrDefaultAsync(ct);
        if (cabecera is null)
        {
            return;
        }

        var fila = await db.Ibis_Cuentas.AsNoTracking()
            .FirstOrDefaultAsync(i => i.Ctacte == cabecera.Cuenta && i.Feccon != null && i.Fecbaj == null && i.Ticket != ticket, ct);
        if (fila is null)
        {
            return;
        }

        var (persona, _) = await QuienesAsync(db, fila, ct);
        if (!IbisDatos.EsMail(persona.Item2))
        {
            return;
        }

        // The time is recorded before sending, so a failed send still silences notices for that
        // ticket for ten minutes.
        UltimoAviso[ticket] = ahora;
        await this.MandarAsync(persona.Item2, "Te respondimos tu consulta", $"<p>Hola {Html(persona.Item1)}:</p><p>Ya tenés una respuesta a tu consulta «{Html(cabecera.Titulo)}». Para leerla y contestar, entrá a Mi cuenta.</p>{Boton("Ver la respuesta", $"{this.Config.UrlMiCuenta}/consultas")}", ct);
    }

    /// <summary>
    /// Le escribe por mail al titular de la cuenta cuyo ticket de alta es <paramref name="ticket"/>.
    /// </summary>
    /// <returns>
    /// <c>null</c> si no hay texto o no hay cuenta de Ibis para ese ticket; si no, si se mandó y el motivo
    /// cuando no.
    /// </returns>
    public async Task<(bool Enviado, string Motivo)?> EscribirEnElAltaAsync(string alias, int ticket, string texto, string firma, CancellationToken ct = default)
    {
        // Blank text or a ticket that is not the sign-up ticket of any account returns null, so
        // the caller can handle the ticket some other way.
        if (string.IsNullOrWhiteSpace(texto) || await this.DestinoDelAltaAsync(alias, ticket, ct) is not { } destino)
        {
            return null;
        }

        if (!IbisDatos.EsMail(destino.Mail))
        {
            return (false, "La cuenta de Ibis no tiene un mail para escribirle.");
        }

        // The text is HTML-encoded before line breaks are turned into <br>, so only those breaks
        // become markup.
        var cuerpo = Html(texto.Trim()).Replace("\n", "<br>");
        if (!string.IsNullOrWhiteSpace(firma))
        {
            cuerpo += $"<br><br>{Html(firma.Trim())}";
        }

        return await this.MandarAsync(destino.Mail, AsuntoDelAlta, $"<p>Hola {Html(destino.Nombre)}:</p><p>{cuerpo}</p>", ct) switch
        {
            Envio.Salio => (true, null),
            Envio.DePrueba => (false, $"{destino.Mail} es una dirección de prueba: no se le manda nada."),
            _ => (false, "No se pudo mandar el mail."),
        };
    }

    /// <summary>
    /// El nombre y el mail del titular de la cuenta cuyo ticket de alta es <paramref name="ticket"/>, con la
    /// dirección de respuesta.
    /// </summary>
    public async Task<(string Nombre, string Mail, string Reply)?> DestinoDelAltaAsync(string alias, int ticket, CancellationToken ct = default)
    {
        if (!string.Equals(alias, Alias, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        await using var db = this.dbFactory.CreateDbContext(Alias);
        // Any account is matched here, whether pending, confirmed or cancelled, as long as this is
        // its sign-up ticket.
        var fila = await db.Ibis_Cuentas.AsNoTracking()
            .FirstOrDefaultAsync(i => i.Ticket == ticket, ct);
        if (fila is null)
        {
            return null;
        }

        var (persona, _) = await QuienesAsync(db, fila, ct);
        return (persona.Item1, persona.Item2, this.MailDeRespuesta());
    }

    /// <summary>
    /// The Ibis reply address takes priority. If it is not set, the general mail setting is used,
    /// and that may also be null.
    /// </summary>
    private string MailDeRespuesta() => string.IsNullOrEmpty(this.Config.MailRespuesta)
        ? this.configuracion["Settings:FenriTec:AvisoReplyTo"]
        : this.Config.MailRespuesta;

    /// <summary>
    /// Avisa la respuesta en segundo plano, con su propio ámbito de servicios: no demora al que lo llama.
    /// </summary>
    public static void AvisarRespuestaEnSegundoPlano(IServiceScopeFactory ambitos, string alias, int ticket)
        => _ = Task.Run(async () =>
              {
                  // A new scope is created because the caller's scope and its DbContext may
                  // already be gone when this runs. No cancellation token is passed, so the notice
                  // is not cut short by the end of a request.
                  try
                  {
                      await using var ambito = ambitos.CreateAsyncScope();
                      await ambito.ServiceProvider.GetRequiredService<IbisCuentasService>().AvisarRespuestaAsync(alias, ticket);
                  }
                  catch (Exception ex)
                  {
                      // Errors are logged and swallowed, because nothing awaits this task.
                      MyLogger.logger.Error(ex, "Ibis: no se pudo avisar la respuesta del ticket {Ticket}", ticket);
                  }
              });

    // ---------------------------------------------------------------------------
    // Mi cuenta
    // ---------------------------------------------------------------------------

    /// <summary>
    /// El resumen de las cuentas para el panel de soporte: las últimas mil altas, con su empresa, su titular,
    /// su abono y su estado.
    /// </summary>
    public async Task<IbisPanelListaDTO> ListarAsync(CancellationToken ct)
    {
        try
        {
            await using var db = this.dbFactory.CreateDbContext(Alias);

            // Only the newest 1000 rows by number are listed. Pending and cancelled rows are
            // included.
            var filas = await db.Ibis_Cuentas.AsNoTracking().OrderByDescending(f => f.Numero).Take(1000).ToListAsync(ct);

            // Contact numbers are looked up in Cuentas along with the companies, because the
            // titular's name and mail are read from the same table.
            var ids = filas.Select(f => f.Ctacte).Concat(filas.Where(f => f.Contac != null).Select(f => f.Contac!.Value)).Distinct().ToList();
            var cuentas = await db.Cuentas.AsNoTracking()
                .Where(c => ids.Contains(c.Numint))
                .Select(c => new { c.Numint, c.Nombre, c.Cuit, c.Mail })
                .ToDictionaryAsync(c => c.Numint, ct);

            // El abono de cada empresa: lo que suman sus renglones activos del artículo de Ibis.
            var empresas = filas.Select(f => f.Ctacte).Distinct().ToList();
            var articulo = this.Config.Articulo.Trim();
            // With no article configured, no account shows a fee, so every confirmed one appears
            // in trial or with an expired trial.
            var abonos = articulo.Length == 0
                ? new Dictionary<int, decimal>()
                : await db.Detplanesfac.AsNoTracking()
                    .Where(d => empresas.Contains(d.Ctacte) && d.Codart == articulo && (d.Parado == null || d.Parado == 0))
                    .GroupBy(d => d.Ctacte)
                    .Select(g => new { Cuenta = g.Key, Monto = g.Sum(d => (d.Monto ?? 0) * (d.Cantid ?? 1)) })
                    .ToDictionaryAsync(g => g.Cuenta, g => g.Monto, ct);

            return new IbisPanelListaDTO
            {
                Cuentas = filas.Select(f =>
                {
                    cuentas.TryGetValue(f.Ctacte, out var empresa);
                    var persona = f.Contac is { } contac && cuentas.TryGetValue(contac, out var titular) ? titular : null;
                    decimal? abono = abonos.TryGetValue(f.Ctacte, out var monto) ? monto : null;
                    return new IbisPanelCuentaDTO
                    {
                        Numero = f.Numero,
                        Alta = f.Fecalt,
                        Empresa = empresa?.Nombre ?? "",
                        Cuit = empresa?.Cuit ?? "",
                        Titular = persona?.Nombre ?? "",
                        Mail = persona?.Mail ?? empresa?.Mail ?? "",
                        Alias = f.Alias,
                        PruebaHasta = f.Pruhas,
                        Abono = abono,
                        Origen = f.Origen,
                        Cuenta = f.Ctacte,
                        Ticket = f.Ticket,
                        Servidor = f.Servid,
                        Estado = f.Fecbaj != null ? "De baja" : f.Feccon == null ? "Sin confirmar" : abono == null ? (f.Pruhas is { } p && p < DateTime.Today ? "Prueba vencida" : "En prueba") : "Con plan",
                    };
                }).ToList(),
            };
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Ibis: no se pudieron leer las cuentas");
            return new IbisPanelListaDTO { Success = false, Error = CreateGenericError("No se pudieron leer las cuentas de Ibis.", ex, 500) };
        }
    }

    /// <summary>
    /// Las consultas que la cuenta le hizo al soporte: sus tickets del canal de Ibis, salvo el del alta, los
    /// más nuevos primero y con sus mensajes.
    /// </summary>
    public async Task<IbisRespuesta> ConsultasAsync(string alias, CancellationToken ct)
    {
        await using var db = this.dbFactory.CreateDbContext(Alias);
        var fila = await DelAliasAsync(db, alias, ct);
        if (fila is null)
        {
            return IbisRespuesta.Falla(404, SinCuenta);
        }

        var (persona, _) = await QuienesAsync(db, fila, ct);

        // At most TopeDeConsultas (30) tickets are read, newest first. Each one is rebuilt by a
        // separate call, so this limit also caps the number of queries.
        var numeros = await DeLaCuenta(db, fila)
            .OrderByDescending(r => r.Numero)
            .Select(r => r.Numero)
            .Take(TopeDeConsultas)
            .ToListAsync(ct);

        var consultas = new List<IbisTicketDTO>();
        // Tickets that have disappeared since the list was read are skipped.
        foreach (var numero in numeros)
        {
            if (await this.ArmarConsultaAsync(db, numero, persona.Item1, ct) is { } lectura)
            {
                consultas.Add(lectura);
            }
        }

        return IbisRespuesta.Bien(consultas, 200);
    }

    /// <summary>
    /// Abre una consulta desde Mi cuenta: un ticket del CRM en el canal de Ibis, con la mesa de Ibis y el
    /// estado "nuevo" (o el primero que haya).
    /// </summary>
    public async Task<IbisRespuesta> AbrirConsultaAsync(string alias, IbisTicketNuevoDTO pedido, CancellationToken ct)
    {
        var asunto = (pedido.Asunto ?? "").Trim();
        var texto = (pedido.Texto ?? "").Trim();
        if (asunto.Length is < 3 or > 120)
        {
            return IbisRespuesta.Falla(422, "Contanos en pocas palabras de qué se trata.", "asunto");
        }

        if (texto.Length is < 1 or > LargoDeUnMensaje)
        {
            return IbisRespuesta.Falla(422, texto.Length == 0 ? "Escribí tu consulta." : "El mensaje es demasiado largo.", "texto");
        }

        await using var db = this.dbFactory.CreateDbContext(Alias);
        var fila = await DelAliasAsync(db, alias, ct);
        if (fila is null)
        {
            return IbisRespuesta.Falla(404, SinCuenta);
        }

        var (persona, empresa) = await QuienesAsync(db, fila, ct);
        try
        {
            var mesa = await this.MesaAsync();
            var estados = await this.tickets.ObtenerEstadosAsync(Alias, mesa.tipoRelacion);
            // Names are normalised before comparing. If no state is called "nuevo", the first
            // state of the desk is used, and state 1 is used if the desk has none.
            var estado = estados.FirstOrDefault(e => CrmTicketComun.Normalizar(e.Nombre) == "nuevo") ?? estados.FirstOrDefault();
            var numero = await this.tickets.CrearTicketConAliasAsync(new CrearTicketRequestDTO
            {
                Titulo = asunto,
                Descripcion = texto,
                Cuenta = fila.Ctacte,
                Tiporelacion = mesa.tipoRelacion,
                Motivo = mesa.motivo,
                Estado = estado?.Numero ?? 1,
                Agente = 0,
                MensajeInicial = texto,
                Apertura = new CrmAperturaTicketDTO
                {
                    Titulo = asunto,
                    Cuenta = empresa.Item1,
                    Tipo = mesa.nombreMotivo,
                    ArmadoPor = persona.Item1,
                    DeLaWeb = true,
                },
                SinAvisos = true,
                Canal = "ibisgo",
                Origen = OrigenDeConsulta,
            }, Alias);

            var lectura = await this.ArmarConsultaAsync(db, numero, persona.Item1, ct);
            return lectura is not null ? IbisRespuesta.Bien(lectura, 201) : IbisRespuesta.Falla(503, NoSePudoConsultar);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Ibis: no se pudo abrir la consulta de {Alias}", alias);
            return IbisRespuesta.Falla(503, NoSePudoConsultar);
        }
    }

    /// <summary>
    /// Suma un mensaje del titular a una de sus consultas, si sigue abierta.
    /// </summary>
    public async Task<IbisRespuesta> ResponderConsultaAsync(string alias, int numero, IbisTextoDTO pedido, CancellationToken ct)
    {
        var texto = (pedido.Texto ?? "").Trim();
        if (texto.Length is < 1 or > LargoDeUnMensaje)
        {
            return IbisRespuesta.Falla(422, texto.Length == 0 ? "Escribí tu mensaje." : "El mensaje es demasiado largo.", "texto");
        }

        await using var db = this.dbFactory.CreateDbContext(Alias);
        var fila = await DelAliasAsync(db, alias, ct);
        if (fila is null)
        {
            return IbisRespuesta.Falla(404, SinCuenta);
        }

        // Checking the ticket against DeLaCuenta makes sure a customer can only write to tickets
        // of their own company, and never to the sign-up ticket.
        if (!await DeLaCuenta(db, fila).AnyAsync(r => r.Numero == numero, ct))
        {
            return IbisRespuesta.Falla(404, "No encontramos esa consulta.");
        }

        // Solo se le escribe a un ticket que sigue abierto.
        if (!await this.tickets.TieneTicketAbiertoAsync(Alias, numero))
        {
            return IbisRespuesta.Falla(409, "Esta consulta ya está cerrada. Si necesitás algo más, abrí una nueva.");
        }

        var (persona, _) = await QuienesAsync(db, fila, ct);

        try
        {
            // The message is signed by the contact, or by the company when the account has no
            // contact.
            await this.tickets.AgregarMensajeClienteAsync(Alias, numero, texto, fila.Contac ?? fila.Ctacte);
            return await this.ArmarConsultaAsync(db, numero, persona.Item1, ct) is { } lectura
                ? IbisRespuesta.Bien(lectura, 200)
                : IbisRespuesta.Falla(503, NoSePudoConsultar);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Ibis: no se pudo sumar el mensaje a la consulta {Numero}", numero);
            return IbisRespuesta.Falla(503, NoSePudoConsultar);
        }
    }

    /// <summary>La mesa (tipo y motivo del CRM) de las consultas de Ibis.</summary>
    private async Task<(int tipoRelacion, int motivo, string nombreMotivo)> MesaAsync()
    {
        // The same "ibis" reason is used for sign-up tickets and enquiries.
        var (tipoRelacion, motivo, nombre, _) = await CrmTicketComun.MotivoAsync(this.tickets, Alias, "ibis");

        // Si el motivo no existe en Crm_Motivos, se asegura el motivo "Sin asignar".
        await using var db = this.dbFactory.CreateDbContext(Alias);
        // This check is not cancellable, so the fallback reason is always decided once it starts.
        if (!await db.Crm_Motivos.AsNoTracking().AnyAsync(m => m.Numero == motivo, CancellationToken.None))
        {
            motivo = await CRMTicketsService.AsegurarMotivoSinAsignarAsync(db, tipoRelacion);
        }

        return (tipoRelacion, motivo, nombre);
    }

    /// <summary>Los tickets de la cuenta en el canal de Ibis, salvo el del alta.</summary>
    private static IQueryable<Crm_RelacionesModel> DeLaCuenta(SabioDbContext.SabioDbContext db, Ibis_CuentasModel fila)
    {
        // Without a sign-up ticket, 0 is excluded, so every ticket on the Ibis channel for the
        // company is listed.
        var alta = fila.Ticket ?? 0;
        return db.Crm_Relaciones.AsNoTracking()
            .Where(r => r.Canal == "ibisgo" && r.Cuenta == fila.Ctacte && r.Numero != alta);
    }

    /// <summary>Un ticket en la forma de Mi cuenta: asunto, estado y los mensajes del cliente y de soporte.</summary>
    private async Task<IbisTicketDTO?> ArmarConsultaAsync(SabioDbContext.SabioDbContext db, int numero, string titular, CancellationToken ct)
    {
        // A left join keeps tickets whose state is missing from Crm_Estados. Their state name is
        // then null.
        var cabecera = await (
                from r in db.Crm_Relaciones.AsNoTracking().Where(r => r.Numero == numero)
                join e in db.Crm_Estados.AsNoTracking() on r.Estado equals e.Numero into ej
                from estado in ej.DefaultIfEmpty()
                select new { r.Titulo, r.Estado, Nombre = estado != null ? estado.Nombre : null })
            .FirstOrDefaultAsync(ct);
        if (cabecera is null)
        {
            return null;
        }

        var mensajes = (await this.tickets.ObtenerMensajesAsync(Alias, numero))
            .Where(m => !m.EsNotaInterna && !string.IsNullOrWhiteSpace(m.Texto))
            .Select(m => new IbisMensajeDTO
            {
                De = m.OrigenTipo == "cliente" ? "cliente" : "soporte",
                Autor = m.OrigenTipo == "cliente" ? titular : "Soporte de Ibis",
                Texto = m.Texto.Trim(),
                Fecha = m.FechaHora ?? DateTime.Now,
            })
            .ToList();

        // El cierre lo decide la configuración del servicio, no el nombre del estado.
        var cerrado = CrmServicioConfig.EsCierre(Alias, cabecera.Estado, cabecera.Nombre);

        // Si el último mensaje es de soporte, la consulta está respondida.
        return new IbisTicketDTO
        {
            Id = numero.ToString(),
            Asunto = cabecera.Titulo,
            Estado = cerrado ? "cerrado" : mensajes.LastOrDefault()?.De == "soporte" ? "respondido" : "abierto",
            Abierto = mensajes.FirstOrDefault()?.Fecha ?? DateTime.Now,
            Actualizado = mensajes.LastOrDefault()?.Fecha ?? DateTime.Now,
            Mensajes = mensajes,
        };
    }

    /// <summary>La empresa con ese CUIT, con o sin guiones.</summary>
    private static async Task<int?> EmpresaPorCuitAsync(SabioDbContext.SabioDbContext db, string cuit, CancellationToken ct)
    {
        var conGuiones = IbisDatos.CuitConGuiones(cuit);
        // Only accounts of type 1 are matched. The CUIT may be stored with or without dashes, and
        // when several match, the lowest account number wins.
        return await db.Cuentas.AsNoTracking()
            .Where(c => c.Tipo == 1 && (c.Cuit == cuit || c.Cuit == conGuiones))
            .OrderBy(c => c.Numint)
            .Select(c => (int?)c.Numint)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>La cuenta confirmada y activa con ese alias.</summary>
    private static async Task<Ibis_CuentasModel?> DelAliasAsync(SabioDbContext.SabioDbContext db, string alias, CancellationToken ct)
    {
        alias = (alias ?? "").Trim().ToLowerInvariant();
        if (alias.Length == 0)
        {
            return null;
        }

        // Only confirmed, active accounts are found by alias, so a pending sign-up cannot open Mi
        // cuenta.
        return await db.Ibis_Cuentas.FirstOrDefaultAsync(i => i.Alias == alias && i.Feccon != null && i.Fecbaj == null, ct);
    }

    /// <summary>La cuenta sin confirmar cuyo enlace vigente es <paramref name="ficha"/>.</summary>
    private static async Task<Ibis_CuentasModel?> PendienteAsync(SabioDbContext.SabioDbContext db, string ficha, CancellationToken ct)
    {
        // Blank links and links over 100 characters are rejected before hashing. A genuine link is
        // 43 characters.
        if (string.IsNullOrWhiteSpace(ficha) || ficha.Length > 100)
        {
            return null;
        }

        var huella = Huella(ficha.Trim());
        var ahora = DateTime.Now;
        // The expiry must still be in the future, so a link is dead exactly 48 hours after it was
        // issued.
        return await db.Ibis_Cuentas.FirstOrDefaultAsync(i => i.Ficha == huella && i.Feccon == null && i.Fecbaj == null && i.Ficven > ahora, ct);
    }

    /// <summary>Quién es la cuenta: el contacto que la registró (nombre y mail) y su empresa (razón social, CUIT y domicilio).</summary>
    private static async Task<((string, string) Titular, (string, string, string) Empresa)> QuienesAsync(SabioDbContext.SabioDbContext db, Ibis_CuentasModel fila, CancellationToken ct)
    {
        var titular = await db.Cuentas.AsNoTracking().Where(c => c.Numint == fila.Contac)
            .Select(c => new { c.Nombre, c.Mail }).FirstOrDefaultAsync(ct);
        var empresa = await db.Cuentas.AsNoTracking().Where(c => c.Numint == fila.Ctacte)
            .Select(c => new { c.Nombre, c.Cuit, c.Domici }).FirstOrDefaultAsync(ct);
        return (((titular?.Nombre ?? "").Trim(), (titular?.Mail ?? "").Trim()),
            ((empresa?.Nombre ?? "").Trim(), (empresa?.Cuit ?? "").Trim(), (empresa?.Domici ?? "").Trim()));
    }

    private static Task<bool> AliasTomadoAsync(SabioDbContext.SabioDbContext db, string alias, int salvo, CancellationToken ct)
        => db.Ibis_Cuentas.AsNoTracking().AnyAsync(i => i.Alias == alias && i.Numero != salvo && i.Fecbaj == null, ct);

    /// <summary>
    /// Un alias libre para sugerir: el dominio del mail (si no es de un correo público), el apellido o el
    /// nombre entero, con un número al final si ya está tomado.
    /// </summary>
    private static async Task<string> SugerirAliasAsync(SabioDbContext.SabioDbContext db, Ibis_CuentasModel fila, (string, string) titular, CancellationToken ct)
    {
        var dominio = titular.Item2.Contains('@')
            ? titular.Item2[(titular.Item2.IndexOf('@') + 1)..].Split('.')[0]
            : "";
        var palabras = titular.Item1.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var propio = CorreosPublicos.Contains(dominio) ? null : dominio;
        // Candidates in order: a company domain of up to 12 characters, the last word of the name,
        // the domain at any length, the whole name joined, and "miempresa". For example, "Ana
        // Pérez" at a longer domain tries the surname before the domain.
        var candidatos = new[] { propio != null && propio.Length <= 12 ? propio : null, palabras.LastOrDefault(), propio, string.Concat(palabras), "miempresa" };
        var raiz = candidatos.Select(IbisDatos.AliasDesde).FirstOrDefault(a => IbisDatos.AliasInvalido(a) == null) ?? "miempresa";

        // Numbers 2 to 199 are appended to the root: "perez", "perez2", "perez3"… The number 1 is
        // never written.
        for (var n = 1; n < 200; n++)
        {
            var alias = n == 1 ? raiz : raiz + n;
            if (IbisDatos.AliasInvalido(alias) == null && !await AliasTomadoAsync(db, alias, fila.Numero, ct))
            {
                return alias;
            }
        }

        // If every numbered alias is taken, the root itself is returned even though it is taken.
        // ConfirmarAsync still refuses a taken alias.
        return raiz;
    }

    /// <summary>
    /// El renglón del artículo de Ibis en el plan de facturación de la cuenta. Con <paramref name="crear"/>,
    /// si no existe y el artículo sí, se agrega parado.
    /// </summary>
    private async Task<DetplanesfacModel?> RenglonDelPlanAsync(SabioDbContext.SabioDbContext db, int cuenta, bool crear, CancellationToken ct)
    {
        var articulo = this.Config.Articulo.Trim();
        if (articulo.Length == 0)
        {
            return null;
        }

        var renglon = await db.Detplanesfac.FirstOrDefaultAsync(d => d.Ctacte == cuenta && d.Codart == articulo, ct);
        // A missing row is created only when asked to and when the article exists in Articulos.
        // Otherwise the existing row, or null, is returned.
        if (renglon is not null || !crear || !await db.Articulos.AsNoTracking().AnyAsync(a => a.Codigo == articulo, ct))
        {
            return renglon;
        }

        renglon = new DetplanesfacModel
        {
            Numint = (await db.Detplanesfac.MaxAsync(d => (int?)d.Numint, ct) ?? 0) + 1,
            Ctacte = cuenta,
            Codart = articulo,
            Concep = ConceptoDelPlan,
            Cantid = 1,
            Monto = this.Config.Precio,
            Parado = 1,
            Facsol = 0,
        };
        // The new row is only added to the context. It is saved by the caller's SaveChangesAsync.
        db.Detplanesfac.Add(renglon);
        return renglon;
    }

    /// <summary>
    /// A row with a null Parado counts as active.
    /// </summary>
    private static bool Contrato(DetplanesfacModel? renglon) => renglon is not null && (renglon.Parado ?? 0) == 0;

    /// <summary>Abre el ticket del alta con todo lo que se registró.</summary>
    private async Task<int?> AbrirTicketAsync(int cuenta, string nombre, string mail, string cuit, string rol, string origen, string ip)
    {
        try
        {
            var (tipoRelacion, motivo, nombreMotivo) = await this.MesaAsync();
            var estado = await CrmTicketComun.EstadoInicialAsync(this.tickets, Alias, tipoRelacion);
            var titulo = Recortar($"Alta de Ibis: {nombre} · CUIT {IbisDatos.CuitConGuiones(cuit)}", 200);

            // The same text is used as the description and as the first message of the ticket.
            var detalle = new StringBuilder($"Se registró en ibis.example.\nQuién: {nombre}");
            if (rol != null)
            {
                detalle.Append($" ({rol})");
            }

            detalle.Append($"\nMail: {mail}\nCUIT: {IbisDatos.CuitConGuiones(cuit)}");
            if (origen.Length > 0)
            {
                detalle.Append($"\nLlegó por: {origen}");
            }

            if (!string.IsNullOrWhiteSpace(ip))
            {
                detalle.Append($"\nDesde: {ip}");
            }

            return await this.tickets.CrearTicketConAliasAsync(new CrearTicketRequestDTO
            {
                Titulo = titulo,
                Descripcion = detalle.ToString(),
                Cuenta = cuenta,
                Tiporelacion = tipoRelacion,
                Motivo = motivo,
                Estado = estado,
                Agente = 0,
                MensajeInicial = detalle.ToString(),
                Apertura = new CrmAperturaTicketDTO
                {
                    Titulo = titulo,
                    Cuenta = nombre,
                    Tipo = nombreMotivo,
                    ArmadoPor = nombre,
                    DeLaWeb = true,
                },
                SinAvisos = true,
                Canal = "ibisgo",
                Origen = "Registro en ibis.example",
            }, Alias);
        }
        catch (Exception ex)
        {
            // A failure here returns null and does not stop the sign-up. The account is saved
            // without a ticket, and a later sign-up tries to open one again.
            MyLogger.logger.Error(ex, "Ibis: no se pudo abrir el ticket del alta de {Mail}", mail);
            return null;
        }
    }

    /// <summary>Deja una nota automática en el ticket del alta, si lo hay.</summary>
    private async Task AnotarAsync(Ibis_CuentasModel fila, string texto)
    {
        if (fila.Ticket is not { } ticket)
        {
            return;
        }

        try
        {
            // Failed notes are only logged, because a missing note must not undo what was already
            // saved.
            await this.tickets.EnviarMensajeAutomaticoAsync(Alias, ticket, texto, true);
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "Ibis: no se pudo anotar en el ticket {Ticket}", ticket);
        }
    }

    private static bool EsDePrueba(string mail)
    {
        // Everything after the first @ is the domain. Without an @, IndexOf gives -1, so the whole
        // string is checked.
        var dominio = mail[(mail.IndexOf('@') + 1)..];
        return dominio is "example.com" or "example.org" or "example.net" or "ejemplo.com" or "localhost"
            || dominio.EndsWith(".test", StringComparison.Ordinal)
            || dominio.EndsWith(".example", StringComparison.Ordinal)
            || dominio.EndsWith(".invalid", StringComparison.Ordinal)
            || dominio.EndsWith(".local", StringComparison.Ordinal);
    }

    /// <summary>
    /// Manda un mail de Ibis con el marco de la casa. A las direcciones de prueba no se manda nada.
    /// </summary>
    private async Task<Envio> MandarAsync(string para, string asunto, string cuerpo, CancellationToken ct)
    {
        // Test addresses are never sent, not even to the mail service. Callers tell this case
        // apart from a failed send.
        if (EsDePrueba(para))
        {
            return Envio.DePrueba;
        }

        try
        {
            var reply = this.MailDeRespuesta() ?? "";
            var respuesta = await this.correo.SendAsync(new FenriTecEnviarRequestDTO
            {
                Para = para,
                ReplyTo = reply,
                Empresa = ConceptoDelPlan,
                FromName = ConceptoDelPlan,
                EsHtml = true,
                Asunto = asunto,
                Cuerpo = $"<div style=\"max-width:560px;margin:auto;padding:28px 20px;font:16px/1.55 -apple-system,BlinkMacSystemFont,'Segoe UI',sans-serif;color:#26131a\"><p style=\"margin:0 0 18px;font-size:24px;font-weight:700;letter-spacing:.04em;color:#512736\">IBIS</p>{cuerpo}</div>",
            }, ct);

            if (!respuesta.Success)
            {
                // A failed send is logged and reported as Fallo instead of being thrown, so
                // callers can go on.
                MyLogger.logger.Warning("Ibis: no salió el mail «{Asunto}»: {Motivo}", asunto, respuesta.Error?.Detail ?? respuesta.Mensaje);
            }

            return respuesta.Success ? Envio.Salio : Envio.Fallo;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Ibis: no salió el mail «{Asunto}»", asunto);
            return Envio.Fallo;
        }
    }

    private static string Boton(string texto, string enlace) => $"<p><a href=\"{Html(enlace)}\" style=\"display:inline-block;padding:12px 22px;border-radius:999px;background:#2869af;color:#fff;font-weight:600;text-decoration:none\">{Html(texto)}</a></p>";
    /// <summary>
    /// Every text and link placed in a mail goes through this encoding, including the button's
    /// href.
    /// </summary>
    private static string Html(string texto) => WebUtility.HtmlEncode(texto);

    private static string Huella(string texto) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(texto)));

    /// <summary>
    /// Blank text becomes null. Otherwise the trimmed text is cut to at most largo characters.
    /// </summary>
    private static string? Recortar(string texto, int largo) => string.IsNullOrWhiteSpace(texto) ? null : texto.Trim().Length <= largo ? texto.Trim() : texto.Trim()[..largo];
}
