/*
 * Sets the credit limit of every debtor-type account in the alias's database, or of one chosen
 * customer. The limit can be a fixed amount, zero (no limit), or "auto", which splits customers
 * into tiers by their movement count over the past year. Each group of accounts is written through
 * PonerLimiteAsync. Afterwards, the store catalog formulas found by FormulasQueColgamAsync get
 * MostrarResumenFinanciero set to true through ParametrosAsync, and the returned text describes
 * both steps.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Playground;
using SabioDbContext;

namespace SabioAPI.Services.Playground
{
  public sealed partial class PlaygroundAjustes
  {
    /// <summary>
    /// Pone el límite de crédito (LIMCTA) de los clientes deudores de la demo. <c>Valor</c> admite un monto,
    /// 0 / "sin limite", o "auto" (reparte a los clientes entre <c>EscalonesCredito</c> según cuánto compraron en
    /// el último año). <c>Codigo</c> acota el ajuste a un solo cliente. Después prende el resumen financiero en
    /// los catálogos de la tienda.
    /// </summary>
    public async Task<string> AjustarLimiteAsync(string @alias, PlaygroundAjusteDTO c, CancellationToken ct = default)
    {
      string f = (c.Valor ?? "").Trim();
      string normal = Normal(f);
      bool auto = normal == "AUTO" || normal == "AUTOMATICO";
      bool sinLimite = normal == "SIN LIMITE";
      decimal limite = 0;
      // Only non-keyword values are parsed, with "$" removed. The es-AR culture is tried first, so
      // "500.000" reads as 500000; invariant culture is the fallback for inputs like "500000.50".
      if (!auto && !sinLimite
        && !decimal.TryParse(f.Replace("$", "").Trim(), NumberStyles.Number, CultureInfo.GetCultureInfo("es-AR"), out limite)
        && !decimal.TryParse(f.Replace("$", "").Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out limite))
        throw new ArgumentException(
          "`valor`: un monto (500000), 0 o \"sin limite\" (sin límite: no frena por crédito) o \"auto\". "
          + "Si pidió que no les fíen, no hay un valor para eso: preguntale el monto.");
      // A "sin limite" value skips parsing and keeps limite at 0, so it reaches the same zero
      // branch as a typed 0.
      if (!auto && limite < 0)
        throw new ArgumentException("El límite no puede ser negativo.");
      await using SabioDbContext.SabioDbContext db = dbFactory.CreateDbContext(@alias);
      // This query is left unmaterialized, so the Contains below is translated into the SQL of the
      // accounts query rather than loading the debtor type numbers first.
      IQueryable<short> deudores = db.Tipocuenta.Where(t => t.Esdeud == true).Select(t => t.Numero);
      var clientes = await db.Cuentas
        .AsNoTracking().Where(x => x.Numint > 0 && deudores.Contains(x.Tipo))
        .Select(x => new { x.Numint, x.Numero, x.Nombre, x.Mail })
        .ToListAsync(ct);
      string codigoTexto = (c.Codigo ?? "").Trim();
      if (codigoTexto.Length > 0)
      {
        // Un solo cliente: el de la demo, por número o por parte del nombre.
        string buscado = Normal(codigoTexto);
        // The words TIENDA or DEMO select the demo customer by its mail instead of by number or
        // name.
        bool tienda = buscado is "TIENDA" or "DEMO";
        var hit = tienda
          ? clientes.Where(x => x.Mail == "demo.cliente@melvaza.test").ToList()
          : int.TryParse(codigoTexto, out int codigo)
            ? clientes.Where(x => x.Numero == codigo).ToList()
            : clientes.Where(x => Normal(x.Nombre ?? "").Contains(buscado, StringComparison.Ordinal)).ToList();
        if (hit.Count == 0)
          throw new InvalidOperationException($"No hay un cliente «{codigoTexto}» en la demo.");
        // An ambiguous name lists up to five matches so the caller can retry with a number.
        if (hit.Count > 1)
          throw new InvalidOperationException($"«{codigoTexto}» coincide con {hit.Count} clientes: "
            + string.Join(", ", hit.Take(5).Select(x => $"{x.Numero} {x.Nombre?.Trim()}")) + ". Decí el número.");
        clientes = hit;
      }
      // This only fires when no code was given, because a code with no match already threw above.
      if (clientes.Count == 0)
        throw new InvalidOperationException("La demo no tiene clientes.");

      // Zero means "no limit" here, so it returns without touching the catalogs.
      if (!auto && limite == 0)
      {
        await PonerLimiteAsync(db, clientes.Select(x => x.Numint).ToList(), 0, ct);
        return clientes.Count == 1
          ? clientes[0].Nombre?.Trim() + " quedó sin límite de crédito (LIMCTA 0): ni la tienda ni los comprobantes lo frenan por crédito."
          : $"{clientes.Count} clientes quedaron sin límite de crédito (LIMCTA 0): ni la tienda ni los comprobantes los frenan por crédito.";
      }

      string linea;
      if (!auto)
      {
        await PonerLimiteAsync(db, clientes.Select(x => x.Numint).ToList(), limite, ct);
        string monto = limite.ToString("C0", CultureInfo.GetCultureInfo("es-AR"));
        linea = clientes.Count == 1
          ? clientes[0].Nombre?.Trim() + $" quedó con un límite de crédito de {monto}."
          : $"{clientes.Count} clientes quedaron con un límite de crédito de {monto}.";
      }
      else
      {
        // Reparte a los clientes entre los escalones según cuántos movimientos tuvieron en el último año.
        DateTime desde = DateTime.Today.AddYears(-1);
        // This counts every movement per Ctacte since a year ago, not only purchases. The counts
        // are then looked up by Numint.
        var filas = await db.Movcontables
          .AsNoTracking().Where(m => m.Fecha >= desde).GroupBy(m => m.Ctacte)
          .Select(g => new { Cuenta = g.Key, N = g.Count() })
          .ToListAsync(ct);
        Dictionary<int, int> compras = filas.ToDictionary(x => x.Cuenta, x => x.N);
        // Customers with no movements count as 0 and sort first, so they fall into tier 0.
        var ordenados = clientes.OrderBy(x => compras.GetValueOrDefault(x.Numint)).ToList();
        for (int escalon = 0; escalon < EscalonesCredito.Length; escalon++)
        {
          // Integer division gives consecutive ranges that cover every customer once. With 10
          // customers and 3 tiers, the bounds are 0, 3, 6 and 10, so the tier sizes are 3, 3 and
          // 4. With fewer customers than tiers, some ranges are empty.
          int inicio = ordenados.Count * escalon / EscalonesCredito.Length;
          int fin = ordenados.Count * (escalon + 1) / EscalonesCredito.Length;
          List<int> numints = ordenados.Skip(inicio).Take(fin - inicio).Select(x => x.Numint).ToList();
          await PonerLimiteAsync(db, numints, EscalonesCredito[escalon], ct);
        }
        CultureInfo ar = CultureInfo.GetCultureInfo("es-AR");
        linea = $"{clientes.Count} clientes con límite de crédito según cuánto compran: de "
          + $"{EscalonesCredito[0].ToString("C0", ar)} a {EscalonesCredito[EscalonesCredito.Length - 1].ToString("C0", ar)}.";
      }

      // If no catalog formulas are found, the limits stay written but the summary flag is not set.
      List<string> formulas = await FormulasQueColgamAsync(@alias, FormulasCatalogo, ct);
      if (formulas.Count == 0)
        return linea + " La demo no tiene el catálogo de la tienda: el límite se ve en los comprobantes del sistema.";
      // A zero result is reported as the summary having already been on in every catalog.
      int ajustes = await ParametrosAsync(@alias, formulas,
        new Dictionary<string, string> { ["MostrarResumenFinanciero"] = "true" }, ct);
      return linea + (ajustes == 0
        ? $" El carrito de la tienda muestra el disponible (el resumen financiero ya estaba prendido en los {formulas.Count} catálogo(s) de la tienda)."
        : $" El carrito de la tienda muestra el disponible (resumen financiero prendido en los {formulas.Count} catálogo(s) de la tienda).");
    }
  }
}
