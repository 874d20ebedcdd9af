/*
 * Writes a read-only Markdown "Tienda" section about one demo into the shared StringBuilder, using
 * a database context opened for the demo's alias. It reads the web-store branches and their use
 * cases to report whether the store is on, what the web order generates and how stock is shown. It
 * then reports seller logins, the demo customer, customer credit limits and the brand colour. The
 * customer, credit and colour lines are always written, even when the store has no branches.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using SabioAPI.SabioIA.Services;

namespace SabioAPI.Services.Playground;

/// <summary>
/// Lo que se lee de la <b>base</b> y no de la receta: cuáles son las ramas del árbol
/// web que están prendidas, lo que genera el pedido web, cómo se ve el stock, el
/// vendedor y el cliente con los que se demuestran los logins, el crédito de los
/// clientes y el color de marca que quedó puesto. Solo lectura.
/// </summary>
public sealed partial class PlaygroundAjustes
{
    /// <summary>Los ajustes de la tienda de las demos que quedaron en la base.</summary>
    private async Task AgregarAjustesDeLaBaseAsync(StringBuilder sb, QuataTia.DTOs.Playground.PlaygroundDemoDTO demo, CancellationToken ct)
    {
        var alias = demo.Alias;
        // One context per alias serves every query below and is disposed when the method ends.
        await using var ctx = dbFactory.CreateDbContext(alias);
        sb.Append("\n### Tienda\n");
        var ramas = await ctx.Arbol.AsNoTracking().Where(a => a.Edicio == EdicionTienda)
            .Select(a => new { a.Codigo, a.Oculta }).ToListAsync(ct);
        if (ramas.Count == 0)
            sb.Append("- No tiene tienda (sin el menú B2BWeb): se arma desde una receta o un modelo que la traiga.\n");
        else
        {
            // Oculta is nullable, so null counts as visible: 5 branches with 2 true and 1 null
            // give 3 visible.
            var visibles = ramas.Count(r => r.Oculta != true);
            sb.Append(visibles == 0
                ? $"- Apagada: las {ramas.Count} ramas del menú web de clientes y vendedores están ocultas (`tienda` activa true la prende).\n"
                : $"- Prendida ({visibles} de {ramas.Count} ramas del menú web visibles).\n");

            // Lo que genera el pedido web: el parámetro Compro de los casos de uso de las ramas.
            var codigosRamas = ramas.Select(r => r.Codigo).ToList();
            // The Contains over the in-memory code list becomes an IN filter in the query.
            var formulas = await ctx.Usecase.AsNoTracking().Where(u => codigosRamas.Contains(u.Rama))
                .Select(u => new { u.Codigo, u.Formul, u.Parame }).ToListAsync(ct);
            // A use case without a Compro parameter yields an empty string that is then filtered
            // out; trimming, uppercasing and Distinct merge values such as " ab" and "AB" into one
            // "AB".
            var destinos = formulas.Select(u => ParameParser.Parse(u.Parame).UseCaseParams.TryGetValue("Compro", out var c) ? c.Trim().ToUpperInvariant() : "")
                .Where(v => v.Length > 0).Distinct().ToList();
            if (destinos.Count > 0)
                sb.Append($"- El pedido web genera {string.Join(" / ", destinos)}.\n");

            // A null formula is treated as empty. The codes of matching use cases go to
            // VistaStockAsync, and a null result skips both stock lines.
            var catalogos = formulas.Where(u => FormulasCatalogo.Contains((u.Formul ?? "").Trim())).Select(u => u.Codigo.Trim()).ToList();
            var vista = await VistaStockAsync(alias, catalogos, ct);
            if (vista is not null)
            {
                // When Mostrar is false, the prefix says stock is hidden and the rest describes
                // what comes back when it is shown again. When Parejos is false, a note says the
                // first catalogue is the one described.
                sb.Append($"- Stock: {(vista.Mostrar ? "" : "oculto para todos; al volver a mostrarlo queda ")}" +
                    $"cliente con {(vista.ClienteOculto ? "el stock oculto" : Vista(vista.ClienteSemaforo))}, " +
                    $"vendedor con {(vista.VendedorOculto ? "el stock oculto" : Vista(vista.VendedorSemaforo))}" +
                    $" ({catalogos.Count} catálogo(s){(vista.Parejos ? "" : ", no todos iguales: se muestra el primero")}).\n");
                sb.Append($"- Resumen financiero del carrito (disponible de crédito): {(vista.ResumenFinanciero ? "prendido" : "apagado")}.\n");
            }
        }

        // Vendedores: el portal de vendedor pide mail y clave web.
        var mailVendedor = "demo.vendedor@demo.example";
        // Sellers numbered zero or below are left out of every count and search that follows.
        var vendedores = await ctx.Vendedores.AsNoTracking().Where(v => v.Numero > 0)
            .Select(v => new { v.Numero, v.Nombre, v.Mail, v.Passwd, v.Deshab }).ToListAsync(ct);
        // A null Deshab counts as enabled; an empty password counts as no web key.
        var conClave = vendedores.Count(v => !string.IsNullOrEmpty(v.Passwd) && v.Deshab != true);
        sb.Append(PlaygroundService.TiendaSinVendedores(alias)
            ? $"- Sin vendedores en la tienda (a pedido): {conClave} de {vendedores.Count} con clave web.\n"
            : $"- Vendedores: {conClave} de {vendedores.Count} con clave web (sin clave no entran al portal de vendedor).\n");
        // The mail match trims and ignores case, and the first matching seller wins if several
        // share the mail.
        var titular = vendedores.FirstOrDefault(v => (v.Mail ?? "").Trim().Equals(mailVendedor, StringComparison.OrdinalIgnoreCase));
        if (titular != null)
            sb.Append($"- Login de vendedor de las demos ({mailVendedor}): lo tiene #{titular.Numero} {titular.Nombre?.Trim()}" +
                (!string.IsNullOrEmpty(titular.Passwd) && titular.Deshab != true ? ".\n" : ", pero sin clave web o deshabilitado: no entra.\n"));
        else if (vendedores.Count > 0)
        {
            // The account count per seller is grouped in the database, then turned into a
            // dictionary keyed by seller number.
            var cartera = (await ctx.Cuentas.AsNoTracking().Where(c => c.Vended > 0)
                .GroupBy(c => c.Vended).Select(g => new { Vendedor = g.Key, N = g.Count() }).ToListAsync(ct))
                .ToDictionary(x => x.Vendedor, x => x.N);
            // Sellers with no accounts score 0, and ties go to the lowest number: sellers 3 and 1
            // with 10 accounts each give seller 1.
            var vendedor = vendedores.Where(v => v.Deshab != true)
                .OrderByDescending(v => cartera.GetValueOrDefault(v.Numero)).ThenBy(v => v.Numero).FirstOrDefault();
            // If every seller is disabled, vendedor is null and the sentence ends without a
            // suggested setup.
            sb.Append($"- Login de vendedor de las demos ({mailVendedor}): ningún vendedor lo tiene, así que con ese mail no entra nadie" +
                (vendedor == null ? ".\n" : $". Se arma con `playground_en_demo` `acceso_portal_vendedor` {{\"numero\":{vendedor.Numero},\"mail\":\"{mailVendedor}\"," +
                    $"\"clave\":\"{"Demo.2026"}\"}} en #{vendedor.Numero} {vendedor.Nombre?.Trim()} (el de más cartera, {cartera.GetValueOrDefault(vendedor.Numero)} clientes): deja la tarjeta para que el usuario la grabe.\n"));
        }

        // Clientes: el de la tienda de las demos y su límite de crédito (LIMCTA).
        var deudores = ctx.Tipocuenta.Where(t => t.Esdeud == true).Select(t => t.Numero);
        // deudores is not run on its own; it becomes a subquery that keeps only accounts whose
        // type is a debtor type.
        var clientes = await ctx.Cuentas.AsNoTracking()
            .Where(c => c.Numint > 0 && deudores.Contains(c.Tipo))
            .Select(c => new { c.Numero, c.Nombre, c.Mail, c.Limcta }).ToListAsync(ct);
        var mailCliente = "demo.cliente@demo.example";
        // This mail comparison is exact and case-sensitive, unlike the seller match.
        var cliente = clientes.FirstOrDefault(c => c.Mail == mailCliente);
        sb.Append(cliente == null
            ? $"- Ningún cliente tiene el login de la tienda de las demos ({mailCliente}): se le da al entrar como cliente desde el Playground.\n"
            : $"- Cliente de la tienda de las demos ({mailCliente}): #{cliente.Numero} {cliente.Nombre?.Trim()} (`credito` con `codigo` \"tienda\").\n");
        // "is > 0" excludes null, zero and negative limits, and all of these are counted as
        // without limit.
        var conLimite = clientes.Where(c => c.Limcta is > 0).Select(c => c.Limcta!.Value).ToList();
        var cul = System.Globalization.CultureInfo.GetCultureInfo("es-AR");
        // Min and Max are called only on a non-empty list; "C0" formats whole currency amounts in
        // the es-AR culture.
        sb.Append(conLimite.Count != 0
            ? $"- Crédito: {conLimite.Count} cliente(s) con límite (de {conLimite.Min().ToString("C0", cul)} a {conLimite.Max().ToString("C0", cul)}), {clientes.Count - conLimite.Count} sin límite.\n"
            : $"- Crédito: los {clientes.Count} clientes sin límite (LIMCTA 0: nada los frena por crédito).\n");
        // A null or empty colour falls back to the default brand wording.
        sb.Append(demo.Color is { Length: > 0 } color
            ? $"- Color de la marca: {color} (se cambia con `playground_responder` `demo.color`).\n"
            : "- Color de la marca: el de Sabio (se cambia con `playground_responder` `demo.color`).\n");
    }
}
