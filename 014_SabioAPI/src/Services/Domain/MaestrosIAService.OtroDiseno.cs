using System.Text;
using Comunes;
using Dapper;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

// Another design of three MaestrosIAService members, moved here from MaestrosIAService.Radiografia.cs (FichasAsync,
// ListarVendedoresAsync) and MaestrosIAService.cs (CatalogoCuentasAsync); kept out of the build (see SabioAPI.csproj).
public sealed partial class MaestrosIAService
{
    /// <summary>
    /// Arma las fichas a partir de una consulta de cuentas: las rangueadas primero (los rangos
    /// azules son la política comercial), después por número, que es el orden en el que el
    /// operador piensa la cuenta y el mismo en el que recorre el maestro del ERP. Cuando el
    /// tope corta, la respuesta lo delata con <c>TotalVisto</c> para no mentir.
    /// </summary>
    private static async Task<List<CuentaRadiografiaDTO>> FichasAsync(
        SabioDbContext.SabioDbContext db, IQueryable<CuentasModel> consulta, int tope, CancellationToken ct)
    {
        // The count runs on the filtered query before Take, so TotalVisto holds every match. With
        // 250 matches and a cap of 50, each of the 50 cards says 250, which shows the list was
        // cut.
        var totalVisto = await consulta.CountAsync(ct);

        var filas = await consulta
            .Include(c => c.Vendedor)
            .OrderByDescending(c => c.ClienteRango.HasValue)
            .ThenBy(c => c.Numint)
            .Take(tope)
            .ToListAsync(ct);

        var cuentas = filas.Select(c => CuentaRadiografiaPublica.Ficha(c, mail =>
            EjecucionTests.CopiaPortal(mail, Usuario))).ToList();

        await MarcarChoquesAsync(db, cuentas, ct);

        // Every card carries the same total. When nothing matches, the list is empty and no card
        // holds the count.
        foreach (var cuenta in cuentas)
        {
            cuenta.TotalVisto = totalVisto;
        }

        return cuentas;
    }

    /// <summary>
    /// Los vendedores del tenant por el alias de la sesión, con su <b>ÚLTIMA LIQUIDACIÓN</b>
    /// para que el operador la mire, como el ERP, antes de decidir.
    /// </summary>
    public async Task<(List<VendedorRadiografiaDTO> Vendedores, string? Error)> ListarVendedoresAsync(
        string alias, CancellationToken ct = default, bool operadorSupervisor = false)
    {
        if (!await PuedeVerCuentasAsync(alias, operadorSupervisor))
        {
            return ([], SinLectura(PermisoVerClientes, "el maestro de vendedores"));
        }

        await using var db = _db.CreateDbContext(alias);

        // Los vendedores DADOS DE BAJA no existen para el operador: el soft delete de
        // <c>ModernMaster</c> los manda fuera —el maestro del ERP en web también los oculta, es el
        // mismo criterio—.
        var vendedores = await db.Vendedores.AsNoTracking()
            .Where(v => v.ModernMaster == true)
            // La ÚLTIMA LIQUIDACIÓN del ERP, en la misma pasada que el vendedor.
            .OrderBy(v => v.Numero)
            .Select(v => new
            {
                v.Numero,
                v.Apellido,
                v.Nombre,
                v.Email,
                v.DesdeFec,
                CC10 = v.Cc10,
                v.Eliminado,
                v.Comenelim,
                UltFecBase = v.Liquifecha.Max(l => (DateTime?)l.Fec),
                UltFecCc1 = v.Liquifecha.Max(l => (DateTime?)l.Fec1)
            })
            .ToListAsync(ct);

        // UltimaLiquidacion is evaluated twice with the same inputs: once for the displayed date
        // and once for the cut-off.
        return (vendedores.Select(v => VendedorRadiografiaPublica.Ficha(
            v.Numero, v.Apellido, v.Nombre, v.Email, v.DesdeFec, v.CC10,
            v.Eliminado, v.Comenelim,
            VendedorRadiografiaPublica.UltimaLiquidacion(
                v.UltFecBase, v.UltFecCc1, v.DesdeFec)?.ToShortDateString(),
            VendedorRadiografiaPublica.LiquidacionCorteEn(
                VendedorRadiografiaPublica.UltimaLiquidacion(
                    v.UltFecBase, v.UltFecCc1, v.DesdeFec)))).ToList(), null);
    }

    public async Task<CuentaCatalogoDTO> CatalogoCuentasAsync(string alias, CancellationToken ct = default, bool operadorSupervisor = false)
    {
        if (!await PuedeVerCuentasAsync(alias, operadorSupervisor))
            return new CuentaCatalogoDTO { Success = false, Error = SinLectura("ABMCUENTAS", "las cuentas") };
        var dbContext = await _config.GetConfiguracionAsync(alias);
        // Without a loaded configuration the process id defaults to 1.
        int idProcesos = dbContext?.LastIdProceso ?? 1;
        using var cn = _db.CreateConnection(alias);
        int total = 0;
        await using var reader = await cn.ExecuteReaderAsyncEnBD(new CommandDefinition("\"ConsultasIa_COBREBVE\"",
            new { Usuario = alias, IdProcesos = idProcesos, GetCantidadTotalRows = true, IdDireccionamiento = -1 },
            commandType: System.Data.CommandType.StoredProcedure, cancellationToken: ct));
        var lector = new DbDataReaderLector(reader);
        var filas = new List<CuentaRadiografiaDTO>();
        while (await reader.ReadAsync(ct))
        {
            // Every row carries the grand total, so the last row read sets it. With no rows it
            // stays 0.
            total = lector.Int32("CantidadTotalRows");
            var nombre = lector.TrimmedString("Nombre");
            var fantasia = lector.TrimmedString("Fantasia");
            // The trade name goes in front and the nickname in parentheses, each only when it
            // is not blank and differs from the name ignoring case. For example "Acme / ACME
            // SA (acme)".
            if (fantasia != "" && !fantasia.Equals(nombre, StringComparison.OrdinalIgnoreCase))
                nombre = fantasia + " / " + nombre;
            var apodo = lector.TrimmedString("Apodo");
            if (apodo != "" && !apodo.Equals(nombre, StringComparison.OrdinalIgnoreCase))
                nombre += " (" + apodo + ")";
            filas.Add(new CuentaRadiografiaDTO
            {
                NumInt = lector.Int32("NumInt"), Nombre = nombre, Cuit = lector.TrimmedString("CUITCUIL"),
                Vendedor = lector.Int32Nullable("Vendedor")?.ToString(), Tipo = TipoDeCuenta(lector)
            });
        }
        var catalogo = new CuentaCatalogoDTO { Success = true, Total = total, Cuentas = filas };
        if (filas.Count > 0)
            catalogo.Mensaje = "Así se escribe cada ficha en el ABM (es lo que graba CANIABMC). Copiala textual y cambiá solo lo que corresponda:\n"
                + string.Join("\n", filas.Take(40).Select(f => $"#{f.NumInt} {f.Nombre}" + (string.IsNullOrWhiteSpace(f.Cuit) ? "" : " · " + f.Cuit) + " · vendedor " + (f.Vendedor?.ToString() ?? "—") + " · " + f.Tipo));
        return catalogo;
    }
}
