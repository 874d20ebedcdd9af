using System.Security.Cryptography.X509Certificates;
using BE_Ws_Afip;
using BE_Ws_Afip.WSAFIPFE;
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// Avisa cuando el certificado con el que la empresa se autentica ante ARCA (AFIP) está
/// por vencer: si no se renueva a tiempo, no pueden generarse más CAE y la empresa deja
/// de facturar hasta conseguir uno nuevo.
///
/// <para>No consulta una tabla de datos sino un dato puntual: la fecha de vencimiento del
/// certificado. Por eso presenta UN solo item, y el <b>Horizonte</b> se compara contra
/// los días que faltan al vencimiento.</para>
/// </summary>
public sealed class AccionAvisoCertificado : AccionAvisoListado
{
    /// <summary>
    /// Parameter code shared by the existence check and the lookup; both must use the same value or
    /// the alert applies to a company whose certificate it can never read.
    /// </summary>
    private const string CodigoCertificado = "CAECERT";

    public AccionAvisoCertificado(ISabioDbContextFactory dbFactory) : base(dbFactory) { }

    public override string Plantilla => "CERTARCA";

    protected override string Nombre => "Certificado de ARCA por vencer";

    protected override string Descripcion => "Te avisa antes de que venza el certificado con que se piden los CAE, para renovarlo a tiempo y no quedarte sin facturar.";

    protected override string Icono => "shield";

    /// <summary>Facturación y comprobantes: de ahí cuelga el certificado con el que se piden los CAE.</summary>
    protected override string[] Formularios => ["ABMComprobantes", "frmComprobantes", "FRMCOMPROBANTES"];

    protected override string NombrePantallas => "la configuración de comprobantes";

    protected override string EtiquetaHorizonte => "Avisar desde (días antes de que venza)";

    protected override string Detalle(AutomatizacionConfigDTO config)
        => $"El certificado de ARCA, si vence en los próximos {config.Horizonte} días o ya venció";

    /// <summary>No vale para empresas que no facturan electrónico, ni para las que no pidieron CAE últimamente.</summary>
    protected override async Task<string?> NoAplicaEnEmpresaAsync(string alias)
    {
        using var db = Db(alias);
        var tieneCertificado = await db.Parametros.AsNoTracking()
            .AnyAsync(p => p.Codigo == CodigoCertificado && p.Memo1 != null);
        // The certificate counts as loaded only when the PFX field is filled; a row with an empty
        // Memo1 is treated as no electronic invoicing.
        if (!tieneCertificado) return "La empresa no tiene cargado el certificado de ARCA (no factura electrónico).";

        var pidioRecientemente = await PidioCaeRecienteAsync(db);
        return pidioRecientemente
            ? null
            : $"La empresa no pidió CAE en los últimos {DiasFacturacionReciente} días.";
    }

    /// <summary>
    /// Si se pidieron CAE en los últimos tres meses, este aviso importa. Si en ese lapso no
    /// se emitió ningún comprobante con CAE, el aviso no aplica a la empresa.
    /// </summary>
    internal const int DiasFacturacionReciente = 90;

    /// <summary>
    /// Internal and static so other code can reuse the same "recent CAE" test; an empty CAE number
    /// counts as not requested, same as null.
    /// </summary>
    internal static Task<bool> PidioCaeRecienteAsync(SabioDbContext.SabioDbContext db)
    {
        // Uses the machine's local date, not the hoy passed to ConsultarAsync; with 90 days and
        // today 1 June, only movements from 3 March on count.
        var desde = DateTime.Today.AddDays(-DiasFacturacionReciente);
        return db.Movcontables.AsNoTracking().AnyAsync(m => m.Fecha >= desde && m.Nrocae != null && m.Nrocae != "");
    }

    protected override async Task<AvisoListado> ConsultarAsync(
        string alias, AutomatizacionConfigDTO config, DateTime hoy, CancellationToken ct)
    {
        var columnas = new List<AvisoColumna>
        {
            new("Certificado", AvisoTipoColumna.Texto),
            new("Vence", AvisoTipoColumna.Fecha),
            new("Días", AvisoTipoColumna.Numero)
        };

        using var db = Db(alias);
        // Several companies can hold the parameter; ordering by Empres makes the chosen row
        // stable, always the lowest one with a date or a PFX loaded.
        var parametro = await db.Parametros.AsNoTracking()
            .Where(p => p.Codigo == CodigoCertificado && (p.Fecha2 != null || p.Memo1 != null))
            .OrderBy(p => p.Empres)
            .Select(p => new { p.Texto1, p.Fecha2, p.Memo1 })
            .FirstOrDefaultAsync(ct);

        // Vencimiento del certificado: el campo de fecha del parámetro, y si no está el
        // NotAfter del PFX cargado — que es el mismo dato, leído en su origen.
        var vence = parametro?.Fecha2 ?? VencimientoDelPfx(parametro?.Memo1, alias);

        // Anything at or past the horizon edge is shown, including certificates already expired;
        // with Horizonte 30 and hoy 1 March, a certificate expiring on 31 March is listed and one
        // on 1 April is not. An unreadable date yields an empty listing, not an error.
        if (vence is null || vence.Value.Date > hoy.AddDays(config.Horizonte))
            return new AvisoListado(columnas, [], string.Empty);

        // Both sides are whole dates, so the division is exact: expiring yesterday gives -1, today
        // 0. Negative values drive the "venció" wording.
        var diasRestantes = (int)(vence.Value.Date - hoy).TotalDays;
        var resumen = diasRestantes < 0
            ? $"venció el {vence.Value:dd/MM/yyyy}: no se pueden pedir CAE hasta renovarlo"
            : diasRestantes == 0 ? "vence hoy" : $"vence en {diasRestantes} día{(diasRestantes == 1 ? string.Empty : "s")} ({vence.Value:dd/MM/yyyy})";

        // Exactly one row, since this alert reports a single value rather than a table.
        var filas = new[] { new object[] { Sujeto(parametro?.Texto1), (object)vence.Value.Date, diasRestantes } };
        return new AvisoListado(columnas, filas, resumen);
    }

    /// <summary>
    /// El vencimiento del certificado, leído del propio PFX cuando el parámetro no lo
    /// trae, mediante <see cref="CertificadosX509Lib.ObtieneCertificado"/>.
    /// </summary>
    private static DateTime? VencimientoDelPfx(string? base64, string alias)
    {
        if (string.IsNullOrWhiteSpace(base64)) return null;
        try
        {
            // The empty password assumes the stored PFX is not protected; a protected or corrupt
            // one lands in the catch.
            using var certificado = CertificadosX509Lib.ObtieneCertificado(Convert.FromBase64String(base64), string.Empty);
            return certificado.NotAfter;
        }
        catch (Exception ex)
        {
            // A bad PFX is logged and treated as an unknown date, so one company's broken
            // certificate does not stop the whole run.
            MyLogger.logger.Warning(ex, "Agenda · automatizaciones: no se pudo leer el vencimiento del certificado de ARCA (empresa {Alias})", alias);
            return null;
        }
    }

    /// <summary>Quita los prefijos CN= y SERIALNUMBER= del sujeto del certificado.</summary>
    private static string Sujeto(string? sujeto)
        => string.IsNullOrWhiteSpace(sujeto)
            ? "Certificado de ARCA"
            : sujeto.Replace("CN=", string.Empty).Replace("SERIALNUMBER=", string.Empty).Trim();
}
