using SabioAPI.Services.Domain;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Services.Afip;
using SabioAPI.Services.Mail;
using QuataTia.DTOs.ComprobantesCon;
using SabioDbContext;
using MyLogger = Comunes.MyLogger;

namespace SabioAPI.Services.Comprobantes;

/// <summary>
/// El envío por mail después de grabar un comprobante: el PDF del comprobante se manda, sólo si el
/// talonario tiene CAE, a la casilla de la cuenta y a la del vendedor, con asunto formado por el nombre
/// de la empresa, el título del comprobante y su número. Lo decide el parámetro ENVIAR-PDF: Boole1 = si se
/// mandan, Boole2 = mandar sin preguntar, Numer1 = si incluye al vendedor (1), Numer2 = si incluye a la
/// cuenta (cualquier valor que no sea 1 la incluye). Si falta una casilla y se pregunta, la que se tipea
/// queda guardada en la ficha. Si no se puede mandar, el comprobante ya quedó grabado: la respuesta dice
/// por qué. En el ambiente de pruebas los mails van a la casilla de pruebas
/// (FenriTecPruebasHelper.CasillaPruebas).
/// </summary>
public sealed class ComprobanteMailTrasGrabarService : ServiceErrorBase, IComprobanteMailTrasGrabarService
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ISabioDbContextFactory _sabioDbContextFactory;
    private readonly ISistemaConfigService _sistemaConfigService;
    private readonly IReportesConDbContextService _reportesService;

    private const short TipnumGenerado = 2;
    private const short TipimpFiscalHasar = 1;

    /// <summary>El envío automático es para el comprobante recién grabado.</summary>
    private const int DiasRecienGrabado = 1;

    public ComprobanteMailTrasGrabarService(
        IHttpContextAccessor httpContextAccessor,
        ISabioDbContextFactory sabioDbContextFactory,
        ISistemaConfigService sistemaConfigService,
        IReportesConDbContextService reportesService)
    {
        _httpContextAccessor = httpContextAccessor;
        _sabioDbContextFactory = sabioDbContextFactory;
        _sistemaConfigService = sistemaConfigService;
        _reportesService = reportesService;
    }

    /// <summary>Qué mails corresponden y si hay que preguntar por alguno que falte.</summary>
    public async Task<ComprobanteMailDestinosDTO> ObtenerDestinosAsync(int asiento)
    {
        // The company alias from the claims chooses which database is opened. Without it, nothing
        // is read.
        var alias = ApiUseCaseAuthorization.GetAliasFromClaims(_httpContextAccessor.HttpContext);
        if (string.IsNullOrEmpty(alias))
            return new ComprobanteMailDestinosDTO
            {
                Success = false,
                Error = CreateUnauthorizedError("No se pudo identificar la empresa.")
            };

        try
        {
            await using var db = _sabioDbContextFactory.CreateDbContext(alias);
            var ctx = await ArmarContextoAsync(db, alias, asiento);
            if (ctx.Error != null)
                return new ComprobanteMailDestinosDTO { Success = false, Error = CreateParameterError(ctx.Error) };
            return ctx.Destinos;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "ComprobanteMailTrasGrabarService.ObtenerDestinosAsync asiento {Asiento}", asiento);
            return new ComprobanteMailDestinosDTO
            {
                Success = false,
                Error = CreateGenericError("No se pudo revisar el envío por mail del comprobante.", ex)
            };
        }
    }

    /// <summary>Manda el PDF del comprobante a los destinos y, si la ficha no tenía casilla, se la guarda.</summary>
    public async Task<ComprobanteMailEnviarResponse> EnviarAsync(ComprobanteMailEnviarRequest request)
    {
        var alias = ApiUseCaseAuthorization.GetAliasFromClaims(_httpContextAccessor.HttpContext);
        if (string.IsNullOrEmpty(alias))
            return Fallo("No se pudo identificar la empresa.");
        if (request == null || request.Asiento <= 0)
            return Fallo("Falta el comprobante a enviar.");

        try
        {
            await using var db = _sabioDbContextFactory.CreateDbContext(alias);
            var ctx = await ArmarContextoAsync(db, alias, request.Asiento);
            if (ctx.Error != null)
                return Fallo(ctx.Error);

            var destinos = ctx.Destinos;
            if (!destinos.Corresponde)
                return Fallo("Este comprobante no se manda por mail: revisá el parámetro ENVIAR-PDF y que el talonario tenga CAE.");

            // Primero la cuenta, después el vendedor: así la casilla de la cuenta queda primera.
            var casillas = new List<string>();
            if (destinos.IncluyeCuenta)
            {
                var cuenta = await ResolverMailAsync(destinos.MailCuenta, request.MailCuenta, destinos.NoPregunta,
                    async nuevo =>
                    {
                        var cuentaModel = await db.Cuentas.FirstOrDefaultAsync(c => c.Numint == ctx.CuentaTitular);
                        if (cuentaModel != null)
                        {
                            // The stored value is cut to 250 characters, but the untruncated typed
                            // address is what the mail goes to.
                            cuentaModel.Mail = nuevo.Length > 250 ? nuevo[..250] : nuevo;
                            // The address is saved before the PDF is built and the mail is sent.
                            // It stays saved even if the send then fails.
                            await db.SaveChangesAsync();
                        }
                    });
                if (cuenta != null)
                    casillas.Add(cuenta);
            }
            if (destinos.IncluyeVendedor)
            {
                var vendedor = await ResolverMailAsync(destinos.MailVendedor, request.MailVendedor, destinos.NoPregunta,
                    async nuevo =>
                    {
                        var vendedorModel = await db.Vendedores.FirstOrDefaultAsync(v => v.Numero == ctx.Vendedor);
                        if (vendedorModel != null)
                        {
                            vendedorModel.Mail = nuevo.Length > 250 ? nuevo[..250] : nuevo;
                            await db.SaveChangesAsync();
                        }
                    });
                // When the salesperson shares the account's address (ignoring case), only one copy
                // is sent. The comparison matches the one in ArmarContextoAsync.
                if (vendedor != null && !casillas.Contains(vendedor, StringComparer.OrdinalIgnoreCase))
                    casillas.Add(vendedor);
            }

            // Nothing was usable: the stored address was invalid, and either no address was typed
            // or NoPregunta skips asking.
            if (casillas.Count == 0)
                return Fallo(destinos.IncluyeCuenta
                    ? "No se mandó el mail: " + NombreONada(destinos.NombreCuenta, "la cuenta") + " no tiene un correo válido."
                    : "No se mandó el mail: el vendedor de la cuenta no tiene un correo válido.");
            var casilla = string.Join(";", casillas);

            var pdf = await _reportesService.ImprimirComprobante(alias, request.Asiento, true, ctx.Talonario);
            // A null or empty PDF means the series has no print layout. In that case the mail is
            // not attempted.
            if (pdf == null || pdf.Length == 0)
                return Fallo("No se mandó el mail: el comprobante no tiene diseño de impresión en su talonario.");

            var arrayParm = await _sistemaConfigService.GetParametrosAsync(alias);
            // A missing SMTPSERVER leaves smtp null. ResolverReplyTo then decides the reply
            // address, and a blank result stops the send.
            arrayParm!.TryGetValue("SMTPSERVER", out var smtp);
            var replyTo = FenriTecRemitenteHelper.ResolverReplyTo(smtp);
            if (string.IsNullOrWhiteSpace(replyTo))
                return Fallo("No se mandó el mail: falta la dirección de respuesta de Sabio Mail (parámetro SMTPSERVER).");

            // The company name comes from the row with Numero 1. When it is missing, the subject
            // and signature simply lose it.
            var nomEmpresa = (await db.Empresas.AsNoTracking().Where(e => e.Numero == 1).Select(e => e.Nombre)
                .FirstOrDefaultAsync())?.Trim() ?? string.Empty;

            var mail = $"{nomEmpresa} {ctx.Titulo} {ctx.NroMostrar}".Trim();
            var cs = "Atención: " + destinos.NombreCuenta + " se adjunta comprobante " + ctx.NroMostrar + Environment.NewLine
                     + "Saludos cordiales." + (string.IsNullOrEmpty(nomEmpresa) ? string.Empty : Environment.NewLine + nomEmpresa);
            // Slashes are replaced because they are not allowed in file names.
            var pdfNombre = (ctx.Titulo + " " + ctx.NroMostrar).Trim().Replace('/', '-') + ".pdf";

            // Ambiente de pruebas: el mail se manda a la casilla de pruebas (FenriTecPruebasHelper).
            var esPruebas = AfipAmbienteHelper.EsTesting(db);
            // In testing this may change the recipient and the subject and body. The success
            // message then reports both the real recipients and the redirected ones.
            var (para, asuntoFinal, cuerpoFinal) = FenriTecPruebasHelper.Resolver(esPruebas, casilla, mail, cs, null, false);

            var ph = new FenriTecParametrosHelper(replyTo, FenriTecRemitenteHelper.ResolverFromName(smtp));

            await using var pdfStream = new MemoryStream(pdf);
            // SendFenriTec is synchronous, so it runs on the thread pool to keep this request
            // from blocking. Any reply other than "OK" counts as a failure.
            var res = await Task.Run(() => Comunes.FuncionesComunes.SendFenriTec(ph, para, "", "", asuntoFinal,
                cuerpoFinal, "", pdfStream, pdfNombre)).ConfigureAwait(false);

            if (!string.Equals(res, "OK", StringComparison.OrdinalIgnoreCase))
            {
                // Error replies may start with '-', which is stripped before showing the reason.
                var motivo = string.IsNullOrWhiteSpace(res) ? "el servidor de correo no respondió" : res.TrimStart('-');
                MyLogger.logger.Warning("VenCom: el mail del asiento {Asiento} a {Destino} no salió. {Motivo}",
                    request.Asiento, casilla, motivo);
                return Fallo($"No se pudo mandar el mail a {casilla}: {motivo}. El comprobante quedó grabado; reenvialo desde la consulta.");
            }

            return new ComprobanteMailEnviarResponse
            {
                Success = true,
                Mensaje = esPruebas
                    ? $"Ambiente de pruebas: el mail salió a {para} en vez de {casilla}."
                    : "Mail enviado a " + casilla + "."
            };
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "ComprobanteMailTrasGrabarService.EnviarAsync asiento {Asiento}", request.Asiento);
            // Any exception after the save reports that the voucher was still stored, so it can be
            // resent from the query screen.
            return Fallo("No se pudo mandar el mail del comprobante. Quedó grabado; reenvialo desde la consulta.");
        }
    }

    /// <summary>
    /// Arma todo lo que hace falta para decidir: referencias del comprobante (recién grabado), talonario,
    /// cuenta, vendedor y el ENVIAR-PDF.
    /// </summary>
    private async Task<Contexto> ArmarContextoAsync(SabioDbContext.SabioDbContext db, string alias, int asiento)
    {
        var destinos = new ComprobanteMailDestinosDTO { Corresponde = false };
        if (asiento <= 0)
            return new Contexto(destinos, 0, 0, 0, string.Empty, string.Empty, "Falta el comprobante.");

        // Las referencias del comprobante, en una sola consulta.
        var mov = await db.Movcontables
            .AsNoTracking()
            .Where(m => m.Asient == asiento)
            .Select(m => new { m.Compro, m.Nrocom, m.Ctacte, m.Numtit })
            .FirstOrDefaultAsync();
        if (mov == null)
            return new Contexto(destinos, 0, 0, 0, string.Empty, string.Empty, "No encontramos el comprobante.");

        // El envío es para el comprobante que se acaba de grabar: uno anterior se manda desde la consulta.
        var fecing = await db.Asientos
            .AsNoTracking()
            .Where(a => a.Numero == asiento)
            .Select(a => (DateTime?)a.Fecing)
            .FirstOrDefaultAsync();
        // Only an entry dated yesterday or today qualifies. A missing entry is rejected the same
        // way as an older one.
        if (fecing == null || fecing.Value.Date < DateTime.Today.AddDays(-DiasRecienGrabado))
            return new Contexto(destinos, 0, 0, 0, string.Empty, string.Empty,
                "Este envío es sólo para el comprobante recién grabado. Para mandar uno anterior usá la consulta de comprobantes.");

        var compro = (mov.Compro ?? string.Empty).Trim();
        var nroComp = (mov.Nrocom ?? string.Empty).Trim(); // 'NNNN' + 8 dígitos + letra
        // Characters 0-3 are the series, 4-11 the number and 12 the letter. A code shorter than 13
        // leaves the letter empty, and one shorter than 4 leaves the series at 0.
        var letra = nroComp.Length >= 13 ? nroComp.Substring(12, 1) : string.Empty;
        short talonario = nroComp.Length >= 4 && short.TryParse(nroComp.Substring(0, 4), out var tmp) ? tmp : (short)0;
        var nroNum = nroComp.Length >= 12 && int.TryParse(nroComp.Substring(4, 8), out var n) ? n : 0;
        // For example, letter A, series 3 and number 1234 give "A-0003-00001234". A number that
        // does not parse shows as zeros.
        var nroMostrar = $"{letra}-{talonario:0000}-{nroNum:00000000}";

        var tipo = await db.Comprobantes
            .AsNoTracking()
            .Where(c => c.Codigo == compro)
            .Select(c => new { c.Tipnum, c.Tipo, c.Titulo, c.Descri })
            .FirstOrDefaultAsync();
        if (tipo == null)
            return new Contexto(destinos, 0, 0, 0, string.Empty, string.Empty, "No encontramos el tipo de comprobante.");
        var titulo = string.IsNullOrWhiteSpace(tipo.Titulo) ? tipo.Descri : tipo.Titulo;
        titulo = titulo?.Trim() ?? compro;

        var tal = await ComprobanteLetraTalonarioHelper.ResolverTalonarioAsync(db, compro, letra, talonario);
        var talConfig = tal != null
            ? await db.Talonarios
                .AsNoTracking()
                .Where(t => t.Numero == (int)tal.Value.Talonario)
                .Select(t => new { t.Concae, t.Tipimp })
                .FirstOrDefaultAsync()
            : null;

        var arrayParm = await _sistemaConfigService.GetParametrosAsync(alias);
        arrayParm!.TryGetValue("ENVIAR-PDF", out var parm);

        // Se manda si el parámetro lo habilita, el comprobante es generado y el talonario tiene CAE;
        // un comprobante fiscal en un talonario de impresora fiscal no se manda.
        var esFiscal = tipo.Tipo == TipimpFiscalHasar;
        // Sending needs all four conditions. A missing ENVIAR-PDF, an unresolved series, or a
        // series without its configuration row all leave conCae false.
        var conCae = parm?.Boole1 == true && tipo.Tipnum == TipnumGenerado
                     && !(esFiscal && talConfig?.Tipimp == TipimpFiscalHasar)
                     && talConfig?.Concae == true;
        // When sending does not apply, the context has no error but Corresponde stays false.
        // EnviarAsync turns that into its own message, and ObtenerDestinosAsync returns it as a
        // success.
        if (!conCae)
            return new Contexto(destinos, 0, 0, tal?.Talonario ?? 0, nroMostrar, titulo, null);

        // Numtit wins when it is non-zero. The salesperson is still read from Ctacte, so the two
        // can come from different accounts.
        var cuentaTitular = mov.Numtit != 0 ? mov.Numtit : mov.Ctacte;
        var cuenta = await db.Cuentas
            .AsNoTracking()
            .Where(c => c.Numint == cuentaTitular)
            .Select(c => new { c.Nombre, c.Mail })
            .FirstOrDefaultAsync();

        var vendedor = await db.Cuentas
            .AsNoTracking()
            .Where(c => c.Numint == mov.Ctacte)
            .Select(c => c.Vended)
            .FirstOrDefaultAsync();

        var datosVendedor = vendedor > 0
            ? await db.Vendedores
                .AsNoTracking()
                .Where(v => v.Numero == (int)vendedor)
                .Select(v => new { v.Nombre, v.Mail })
                .FirstOrDefaultAsync()
            : null;

        destinos = new ComprobanteMailDestinosDTO
        {
            Corresponde = true,
            NoPregunta = parm?.Boole2 == true,
            // Numer2: mandar a la cuenta. Cualquier valor que no sea 1 la incluye.
            IncluyeCuenta = parm?.Numer2 != 1,
            NombreCuenta = cuenta?.Nombre?.Trim() ?? string.Empty,
            MailCuenta = cuenta?.Mail?.Trim() ?? string.Empty,
            // Numer1: mandar al vendedor.
            IncluyeVendedor = parm?.Numer1 == 1 && datosVendedor != null,
            NombreVendedor = datosVendedor?.Nombre?.Trim() ?? string.Empty,
            MailVendedor = datosVendedor?.Mail?.Trim() ?? string.Empty,
            // Ambiente de pruebas: la pantalla avisa a qué casilla va el mail.
            RedirigidoA = AfipAmbienteHelper.EsTesting(db) ? FenriTecPruebasHelper.CasillaPruebas : string.Empty
        };

        // This is only the preview of recipients for the screen, using just the stored addresses.
        // EnviarAsync rebuilds the list with the typed ones.
        var destino = new List<string>();
        if (destinos.IncluyeCuenta && EsMailValido(destinos.MailCuenta))
            destino.Add(destinos.MailCuenta);
        if (destinos.IncluyeVendedor && EsMailValido(destinos.MailVendedor) &&
            !destino.Contains(destinos.MailVendedor, StringComparer.OrdinalIgnoreCase))
            destino.Add(destinos.MailVendedor);
        destinos.Destino = string.Join(";", destino);

        return new Contexto(destinos, cuentaTitular, vendedor, tal?.Talonario ?? 0, nroMostrar, titulo, null);
    }

    /// <summary>
    /// El mail de una casilla: el de la ficha, o el que se tipeó si la ficha no lo tiene. Cuando viene
    /// tipeado (y "mandar sin preguntar" está apagado), se guarda en la ficha. Null si no hay mail válido:
    /// el comprobante no se manda a esa casilla.
    /// </summary>
    private static async Task<string> ResolverMailAsync(string fichaMail, string tipeado, bool noPregunta,
        Func<string, Task> guardar)
    {
        // A valid stored address always wins over a typed one.
        if (EsMailValido(fichaMail))
            return fichaMail.Trim();

        // With NoPregunta on, a typed address is ignored and never saved, because the screen does
        // not ask for one.
        if (noPregunta || !EsMailValido(tipeado))
            return null;

        var nuevo = tipeado.Trim();
        await guardar(nuevo);
        return nuevo;
    }

    /// <summary>Validación mínima: un único mail sin espacios, punto y coma ni coma adentro.</summary>
    private static bool EsMailValido(string mail)
    {
        var m = (mail ?? string.Empty).Trim();
        var arroba = m.IndexOf('@');
        // The '@' must not be the first or last character. Only one address is accepted, since
        // lists separated by ';' or ',' are rejected.
        return arroba > 0 && arroba < m.Length - 1 && !m.Contains(' ') && !m.Contains(';') && !m.Contains(',');
    }

    private static string NombreONada(string nombre, string alternativo)
        => string.IsNullOrWhiteSpace(nombre) ? alternativo : nombre;

    private static ComprobanteMailEnviarResponse Fallo(string mensaje)
        => new()
        {
            Success = false,
            Mensaje = mensaje,
            Error = CreateParameterError(mensaje)
        };

    private sealed record Contexto(ComprobanteMailDestinosDTO Destinos, int CuentaTitular, short Vendedor,
        short Talonario, string NroMostrar, string Titulo, string Error);
}
