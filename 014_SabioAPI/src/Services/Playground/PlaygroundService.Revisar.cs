/*
 * Audits a playground demo database by alias and returns findings, each with a severity, topic,
 * detail and optional remedy. It reads the demo's record, opens that demo's database context and
 * stores a set of entity counts on the result. It then runs checks whose choice depends on whether
 * the base was brought from a client, came from a template, or carries the Copia flag. Every
 * check, including the helper methods, reports through the local Advertir function, which appends
 * to the same result. Findings are sorted by severity before returning.
 */
using System.Threading.Channels;
using System.Xml.Linq;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Playground;

namespace SabioAPI.Services.Playground;

public sealed partial class PlaygroundService : ServiceErrorBase, IPlaygroundService
{
    public async Task<PlaygroundRevisionDTO> RevisarAsync(string alias, CancellationToken ct)
    {
        // An unknown alias returns Success = false with a not-found error, and no database context
        // is opened.
        var ficha = LeerFicha(alias);
        if (ficha is null)
            return new PlaygroundRevisionDTO { Success = false, Error = CreateNotFoundError($"No hay una demo «{alias}».") };

        var r = new PlaygroundRevisionDTO { Success = true, Alias = ficha.Alias };
        // Jobs are matched to the alias case-insensitively; any that are still running add a
        // warning listing each job's title and step, since the counts below may change.
        var trabajos = _trabajos.Listar().Where(t => string.Equals(t.Alias, ficha.Alias, StringComparison.OrdinalIgnoreCase)).ToList();
        if (trabajos.Count > 0)
            Advertir("importante", "todavía se prepara", "Sigue corriendo: " + string.Join("; ", trabajos.Select(t => $"{t.Titulo} ({t.Paso})")) + ". Lo que se ve ahora puede cambiar.", "playground_esperar con la demo");
        var copia = ficha.Origen != null && !ficha.Copia;                     // base traída de un cliente (no del molde)
        await using var ctx = dbFactory.CreateDbContext(ficha.Alias);

        // Tipo 1 is counted as clients and Tipo 2 as suppliers. The three movement counts use
        // Take(10001), so each stops there: a table with 50000 rows reports 10001.
        // articulosConFoto counts distinct article codes, so an article with three photos counts
        // once.
        r.Conteos = new()
        {
            ["clientes"] = await ctx.Cuentas.CountAsync(c => c.Tipo == 1, ct),
            ["proveedores"] = await ctx.Cuentas.CountAsync(c => c.Tipo == 2, ct),
            ["vendedores"] = await ctx.Vendedores.CountAsync(ct),
            ["articulos"] = await ctx.Articulos.CountAsync(ct),
            ["articulosConFoto"] = await ctx.Img_Art.Select(i => i.Codart).Distinct().CountAsync(ct),
            ["comprobantesContables"] = await ctx.Movcontables.Take(10001).CountAsync(ct),
            ["comprobantesNoContables"] = await ctx.Movnocontables.Take(10001).CountAsync(ct),
            ["renglonesDeVenta"] = await ctx.Movventas.Take(10001).CountAsync(ct)
        };
        // A user whose stored Url differs from the encrypted demo password still has the password
        // it had in the source client.
        var claveDemo = EncriptadorWS.EncriptarCadena(ClaveDemo);

        // This check runs whenever Origen is set, Copia-flagged demos included, unlike the checks
        // guarded by copia.
        if (ficha.Origen != null && await ctx.Usuarios.CountAsync(u => u.Url != claveDemo, ct) is var pisados and > 0)
            Advertir("grave", "claves del cliente", $"{pisados} usuarios siguen con la clave que tenían en el cliente de origen (son de su gente y suelen repetirlas).", PulirClaves);

        if (copia)
        {
            if (!ficha.PreciosMovidos)
                Advertir("grave", "precios del origen", $"Los precios y costos de los {r.Conteos["articulos"]} artículos son los reales de {ficha.Origen}: un prospecto del mismo rubro los reconoce.", PulirPrecios);
            // The origin name is trimmed and uppercased; names shorter than 4 characters, such as
            // "ABC", are not searched.
            var origen = ficha.Origen!.Trim().ToUpperInvariant();
            if (origen.Length >= 4)
            {
                // ToUpper on both sides makes the substring match case-insensitive across the
                // company name, its denomination and every account name.
                var choca = await ctx.Empresas.AnyAsync(e => e.Nombre.ToUpper().Contains(origen) || (e.Denomi != null && e.Denomi.ToUpper().Contains(origen)), ct)
                            || await ctx.Cuentas.AnyAsync(c => c.Nombre.ToUpper().Contains(origen), ct);
                if (choca) Advertir("grave", "nombre del origen", $"El nombre {ficha.Origen} aparece en la empresa o en una cuenta. Buscalo con playground_consultar y avisale al usuario.");
            }
            // Placeholder names are split between clients (Tipo 1) and all other accounts, so the
            // message can report them separately.
            var cuentasPlantilla = await ctx.Cuentas.CountAsync(c => c.Tipo == 1 && (c.Nombre.StartsWith(RellenoCuenta) || c.Nombre.StartsWith(RellenoCliente) || c.Nombre.StartsWith(RellenoProveedor)), ct);
            var otrasPlantilla = await ctx.Cuentas.CountAsync(c => c.Tipo != 1 && (c.Nombre.StartsWith(RellenoCuenta) || c.Nombre.StartsWith(RellenoCliente) || c.Nombre.StartsWith(RellenoProveedor)), ct);
            var vendedoresPlantilla = await ctx.Vendedores.CountAsync(v => v.Nombre.StartsWith(RellenoVendedor) || v.Nombre.StartsWith(RellenoVendedorModelo), ct);
            // The database only narrows descriptions to those starting with "Art"; the
            // case-insensitive RellenoArticulo prefix test then runs in memory on that list.
            var artPlantilla = (await ctx.Articulos.AsNoTracking().Where(a => a.Descri.StartsWith("Art")).Select(a => a.Descri).ToListAsync(ct)).Count(d => d.StartsWith(RellenoArticulo, StringComparison.OrdinalIgnoreCase));
            if (cuentasPlantilla + otrasPlantilla + vendedoresPlantilla + artPlantilla > 0)
                Advertir("importante", "nombres de relleno", $"Se ven truchos: {cuentasPlantilla} de {r.Conteos["clientes"]} clientes y {otrasPlantilla} proveedores u otras cuentas tienen nombre de relleno " +
                                                             $"(\"{RellenoCuenta} N\", \"{RellenoCliente}N\"), {vendedoresPlantilla} vendedores (\"{RellenoVendedorModelo}N\") y {artPlantilla} artículos \"{RellenoArticulo} X\".", PulirNombres);
        }
        // Applies to every demo without the Copia flag, whether it came from a template or from a
        // client.
        if (!ficha.Copia)
        {
            var sinCuit = await ctx.Cuentas.CountAsync(c => c.Tipo == 1 && (c.Cuit == null || c.Cuit == ""), ct);
            if (sinCuit > 0)
                Advertir("importante", "clientes sin CUIT", $"{sinCuit} de {r.Conteos["clientes"]} clientes no tienen CUIT: no se les puede hacer una factura A en la demo.", PulirNombres);
        }
        var arts = r.Conteos["articulos"];
        var enWeb = await ctx.Articulos.Where(a => a.Vtaweb == true).Take(10001).CountAsync(ct);
        // The photo warning needs a large enough catalog, no web articles and fewer than half with
        // photos: with 101 articles, 101 / 2 = 50, so 49 photos warns and 50 does not.
        if (arts < ArticulosSuficientes) Advertir("importante", "catálogo vacío", $"Tiene {arts} artículos.", "playground_datos (inventar)");
        else if (enWeb == 0 && r.Conteos["articulosConFoto"] < arts / 2) Advertir("menor", "fotos", $"Sólo {r.Conteos["articulosConFoto"]} de {arts} artículos tienen foto.", ArregloFotos);
        // Warns when more than a quarter lack a positive list price: with 100 articles, 26 warns
        // and 25 does not. With 0 articles, arts / 4 is 0, and the sinPrecio > 0 guard keeps the
        // warning off.
        if (await ctx.Articulos.CountAsync(a => a.Prelis == null || a.Prelis <= 0, ct) is var sinPrecio && sinPrecio > arts / 4 && sinPrecio > 0)
            Advertir("menor", "precios en cero", $"{sinPrecio} de {arts} artículos no tienen precio de lista.");
        // enWeb is capped at 10001, like the movement counts.
        if (enWeb > 0) await RevisarTiendaAsync(ctx, enWeb, Advertir, ficha.Copia, ct);
        if (!ficha.Copia) await RevisarRepetidosAsync(ctx, Advertir, ct);     // en una copia hay repetidos a propósito (importó la tabla entera)
        // Only vendors with a positive Numero are passed on.
        RevisarVendedores(ficha, await ctx.Vendedores.CountAsync(v => v.Numero > 0, ct), Advertir);
        await RevisarLoginsAsync(ctx, ficha, Advertir, ct);
        // Each term is capped at 10001, so the sum ranges from 0 to 30003; only zero matters here.
        var movimientos = r.Conteos["comprobantesContables"] + r.Conteos["comprobantesNoContables"] + r.Conteos["renglonesDeVenta"];
        if (movimientos == 0) Advertir("importante", "sin movimientos", $"No tiene ningún comprobante: tableros, cuenta corriente, stock e informes se abren vacíos. {(copia ? "La base del cliente se armó antes de que la fábrica guardara sus últimos comprobantes: rearmala desde el cliente (playground_desde_cliente) y la demo sale con ellos." : "Una plantilla por rubro no trae movimientos: decíselo al usuario (para mostrar algo hay que cargarlo en vivo).")}");
        if (copia)
        {
            // Each tuple holds a survey key, a label and a count; a count is reported only when
            // its key is listed in DeLaBase.
            var importados = new[] { ("negocio.clientes_activos", "clientes", r.Conteos["clientes"]), ("compras.proveedores", "proveedores", r.Conteos["proveedores"]), ("usuarios.vendedores", "vendedores", r.Conteos["vendedores"]), ("stock.articulos", "artículos", r.Conteos["articulos"]) };
            var copiados = importados.Where(i => ficha.DeLaBase.Contains(i.Item1)).Select(i => $"{i.Item3} {i.Item2}").ToList();
            if (copiados.Count > 0)
                Advertir("menor", "números del origen", $"El relevamiento trae los números de {ficha.Origen}, no del prospecto ({string.Join("; ", copiados)}).", "preguntarle al usuario los del prospecto y grabarlos con playground_responder");
            if (ficha.DeLaBase.Contains("negocio.sistema_actual"))
                Advertir("importante", "sistema actual", $"«Sistema actual: {ficha.Respuestas.GetValueOrDefault("negocio.sistema_actual")}» es del cliente de origen, no del prospecto.", "preguntarle al usuario y grabarlo con playground_responder");
            // Any answer taken from the base adds this general reminder, on top of the specific
            // warnings above.
            var deLaBase = ficha.DeLaBase.Count;
            if (deLaBase > 0) Advertir("menor", "relevamiento sin confirmar", $"{deLaBase} respuestas vienen de la base o la ficha de {ficha.Origen}: confirmá con el usuario las que cambian la demo " +
                                                                              $"(canales, circuito, a quién le vende, listas, stock).");
        }

        // OrderBy is stable, so findings keep their insertion order within a severity; a severity
        // missing from this array gets index -1 and would sort first.
        var orden = new[] { "grave", "importante", "menor" };
        r.Hallazgos = r.Hallazgos.OrderBy(h => Array.IndexOf(orden, h.Gravedad)).ToList();
        return r;

        // The local function captures r, so the helper methods that receive Advertir add to this
        // same result.
        void Advertir(string gravedad, string titulo, string detalle, string? arreglo = null)
            => r.Hallazgos.Add(new PlaygroundHallazgoDTO { Gravedad = gravedad, Tema = titulo, Detalle = detalle, Arreglo = arreglo });
    }
}
