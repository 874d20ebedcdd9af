using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Agenda;
using SabioDbContext;

namespace SabioAPI.Services.Agenda.Automatizaciones;

/// <summary>
/// Avisa de los cumpleaños de clientes, con su teléfono, para saludarlos.
///
/// El año de nacimiento se ignora: el cumple es el próximo, con los nacidos el 29 de febrero llevados a 28
/// cuando el año no es bisiesto.
/// </summary>
public sealed class AccionAvisoCumpleanos : AccionAvisoListado
{
    private const short Clientes = 1;

    /// <summary>
    /// Fecha de relleno de las cuentas sin fecha de nacimiento cargada: se excluye.
    /// </summary>
    private static readonly DateTime FechaDeRelleno = new(1901, 1, 1);

    public AccionAvisoCumpleanos(ISabioDbContextFactory dbFactory) : base(dbFactory) { }

    public override string Plantilla => "CUMPLE";
    protected override string Nombre => "Cumpleaños de clientes";
    protected override string Descripcion => "Te avisa qué clientes cumplen años hoy o en los próximos días, con su teléfono, para saludarlos.";
    protected override string Icono => "gift";
    protected override string[] Formularios => ["ABMCtas", "frmABMCtas", "FRMABMCTAS", "CuentaCorriente", "frmCtaCte", "FrmCtaCte", "CtaCte", "ConsultaSaldosPanel"];
    protected override string NombrePantallas => "las cuentas de los clientes";
    protected override string EtiquetaHorizonte => "Hoy y en los próximos (días)";

    protected override string Detalle(AutomatizacionConfigDTO config) => config.Horizonte > 0
        ? $"Clientes que cumplen años hoy o en los próximos {config.Horizonte} días"
        : "Clientes que cumplen años hoy";

    /// <summary>
    /// The action is offered only if at least one client has a real birth date, past the filler
    /// date.
    /// </summary>
    protected override async Task<string?> NoAplicaEnEmpresaAsync(string alias)
    {
        using var db = Db(alias);
        bool algunaConFecha = await db.Cuentas.AsNoTracking()
            .AnyAsync(c => c.Tipo == Clientes && c.Fecnac != null && c.Fecnac > FechaDeRelleno);
        return algunaConFecha ? null : "Ningún cliente tiene cargada la fecha de nacimiento.";
    }

    protected override async Task<AvisoListado> ConsultarAsync(string alias, AutomatizacionConfigDTO config,
        DateTime hoy, CancellationToken ct)
    {
        using var db = Db(alias);

        // '!= true' y no '== false': Habili es bool? y con '== false' las cuentas que no lo tienen cargado
        // quedarían afuera, porque en SQL NULL = 0 no da verdadero.
        var crudos = await db.Cuentas.AsNoTracking()
            .Where(c => c.Tipo == Clientes && c.Habili != true
                     && c.Fecnac != null && c.Fecnac > FechaDeRelleno)
            .Select(c => new { c.Numero, c.Nombre, Nacio = c.Fecnac!.Value, c.Telefo })
            .ToListAsync(ct);

        // El próximo cumple se calcula en memoria.
        var conCumple = crudos.Select(c => new { c.Numero, c.Nombre, c.Nacio, c.Telefo,
            Cumple = ProximoCumple(c.Nacio, hoy) }).ToList();

        // A negative horizon is treated as zero, which leaves only today's birthdays.
        DateTime hasta = hoy.AddDays(Math.Max(config.Horizonte, 0));
        // Ties on the same day are ordered by name.
        var proximos = conCumple.Where(c => c.Cumple <= hasta).OrderBy(c => c.Cumple).ThenBy(c => c.Nombre).ToList();

        var columnas = new List<AvisoColumna>
        {
            new("Cumple", AvisoTipoColumna.Fecha),
            new("Cliente", AvisoTipoColumna.Texto),
            new("Cuenta", AvisoTipoColumna.Numero),
            new("Años", AvisoTipoColumna.Numero),
            new("Teléfono", AvisoTipoColumna.Texto),
        };

        // Años: los que va a cumplir.
        var filas = proximos.Select(c => new object[]
        {
            c.Cumple,
            c.Nombre?.Trim(),
            c.Numero,
            c.Cumple.Year - c.Nacio.Year,
            c.Telefo?.Trim(),
        }).ToList();

        // Compares full DateTime values, so this relies on hoy carrying no time of day, the same
        // as the cumple < hoy test in ProximoCumple.
        int hoyCumplen = proximos.Count(c => c.Cumple == hoy);
        // When everything falls today, or there is no horizon, the shorter "today" wording is used
        // even with a horizon set.
        string resumen = config.Horizonte > 0 && hoyCumplen != proximos.Count
            ? $"{proximos.Count} cumpleaños en los próximos {config.Horizonte} días ({hoyCumplen} hoy)"
            : $"{proximos.Count} cliente{(proximos.Count == 1 ? " cumple" : "s cumplen")} años hoy";

        return new AvisoListado(columnas, filas, resumen);
    }

    /// <summary>
    /// El cumple de este año o, si ya pasó, el del que viene, con el 29 de febrero llevado a 28 cuando el año
    /// no es bisiesto.
    /// </summary>
    private static DateTime ProximoCumple(DateTime nacio, DateTime hoy)
    {
        // Clamping the day to the month's length turns 29 February into 28 February in non-leap
        // years.
        static DateTime En(int anio, DateTime nacio) => new(anio, nacio.Month, Math.Min(nacio.Day, DateTime.DaysInMonth(anio, nacio.Month)));
        DateTime cumple = En(hoy.Year, nacio);
        // A birthday falling today counts as upcoming; only dates strictly before today roll over
        // to next year.
        return cumple < hoy ? En(hoy.Year + 1, nacio) : cumple;
    }
}
