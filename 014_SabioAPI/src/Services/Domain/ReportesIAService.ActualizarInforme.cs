/*
 * Edits an existing report and holds helpers used when creating one. The edit path runs inside one
 * transaction: it loads the report's header and its single detail row, overwrites their fields,
 * then rebuilds the input entries only if they differ from what is stored, and rebuilds the output
 * columns for detail type 3. For each rebuilt entry or column that brings no web config of its
 * own, the stored config is copied from the old row with the same key. The remaining helpers
 * detect duplicate-key errors from their message text, read a permission number from the caller's
 * claims, and derive a free USECASE code of at most 10 characters.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs;
using QuataTia.DTOs.Exportaciones;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public sealed partial class ReportesIAService : ServiceErrorBase, IReportesIAService
    {
        // ------------------------------ EDITAR ------------------------------

        private static async Task ActualizarInformeAsync(
            SabioDbContext.SabioDbContext db,
            InformePropuestaDTO propuesta,
            InformePublicadoDTO resultado,
            CancellationToken ct)
        {
            // NumeroEditar must be set by the caller; if it is null, `!.Value` throws before any
            // transaction is opened.
            int numero = propuesta.NumeroEditar!.Value;

            // Cabecera + motor + campos + reemplazo de entradas en UNA tx: no queda un
            // informe a medio actualizar (cabecera nueva con campos viejos).
            await using var tx = await db.Database.BeginTransactionAsync(ct);

            var cab = await db.Exportaciones.FirstOrDefaultAsync(e => e.Numero == numero, ct)
                      ?? throw new InvalidOperationException($"El informe {numero} ya no existe.");

            // Both a missing detail row and several detail rows abort the edit; the transaction is
            // disposed without a commit, so nothing written so far is kept.
            var archivos = await db.Detexportaciones.Where(d => d.Numexp == numero).ToListAsync(ct);
            if (archivos.Count != 1)
            {
                throw new InvalidOperationException(
                    $"El informe {numero} tiene {archivos.Count} archivos: no se edita desde el chat.");
            }
            var archivo = archivos[0];

            // Name and description are cut to 50 characters; a blank description falls back to the
            // name.
            cab.Nombre = Recortar(propuesta.Nombre, 50);
            cab.Descri = Recortar(
                string.IsNullOrWhiteSpace(propuesta.Descri) ? propuesta.Nombre : propuesta.Descri, 50);
            AplicarAcciones(cab, propuesta);

            // A null Web leaves the stored header Configweb as it is rather than clearing it.
            if (propuesta.Web is not null)
            {
                cab.Configweb = ConfigWebJson.Escribir(propuesta.Web);
            }

            archivo.Sql = propuesta.Sql;
            await db.SaveChangesAsync(ct);

            // Campos: igual que el control Entradas — solo se reemplaza el set completo
            // cuando las entradas de redacción cambiaron respecto del modelo actual
            // (el Configweb de cada campo se conserva, keyeado por Key). Si no cambiaron,
            // la pasada del diseñador no toca la tabla.
            var actuales = await db.Entradaexportaciones
                .Where(e => e.Numexp == numero)
                .OrderBy(e => e.Numero)
                .ToListAsync(ct);

            // Entries with a blank Key are dropped before the comparison and are never inserted.
            var nuevas = (propuesta.Entradas ?? [])
                .Where(e => !string.IsNullOrWhiteSpace(e.Key)).ToList();

            // The comparison is positional against rows ordered by Numero and uses ordinal,
            // case-sensitive matching. The same two entries in swapped order therefore count as a
            // change and trigger a full replace. A proposal entry with null Web never counts as a
            // change of config.
            var sinCambios = actuales.Count == nuevas.Count
                && actuales.Zip(nuevas).All(par =>
                    string.Equals(par.First.Key, par.Second.Key, StringComparison.Ordinal)
                    && string.Equals(par.First.Nombre, par.Second.Nombre, StringComparison.Ordinal)
                    && string.Equals(par.First.Tipo, par.Second.Tipo, StringComparison.Ordinal)
                    && string.Equals(par.First.Tablafo, par.Second.Tablafo, StringComparison.Ordinal)
                    && string.Equals(par.First.Campfo, par.Second.Campfo, StringComparison.Ordinal)
                    && par.First.Opcion == par.Second.Opcion
                    && string.Equals(par.First.Valdef, par.Second.Valdef, StringComparison.Ordinal)
                    && (par.Second.Web is null
                        || ConfigWebJson.Escribir(par.Second.Web) == par.First.Configweb));

            if (!sinCambios)
            {
                // Keys are trimmed and matched ignoring case, and the first row wins among
                // duplicates. A new entry "cliente" without Web thus inherits the Configweb of an
                // old "CLIENTE ".
                var webDeEntrada = actuales
                    .GroupBy(e => e.Key.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().Configweb, StringComparer.OrdinalIgnoreCase);

                // The delete is saved before the max is read, so the query no longer sees the
                // removed rows.
                db.Entradaexportaciones.RemoveRange(actuales);
                await db.SaveChangesAsync(ct);

                // Entry numbers continue from the highest Numero in the whole table, not only this
                // report's. If that maximum is 120, two new entries get 121 and 122. An empty
                // table starts at 1.
                int numEntrada = await db.Entradaexportaciones.AsNoTracking()
                    .MaxAsync(x => (int?)x.Numero, ct) ?? 0;
                foreach (var e in nuevas)
                {
                    numEntrada++;
                    db.Entradaexportaciones.Add(new EntradaexportacionesModel
                    {
                        Numero = numEntrada,
                        Numexp = numero,
                        Nombre = Recortar(string.IsNullOrWhiteSpace(e.Nombre) ? e.Key : e.Nombre, 50),
                        Key = Recortar(e.Key, 50),
                        Tipo = string.IsNullOrWhiteSpace(e.Tipo) ? "10" : Recortar(e.Tipo, 10),
                        Tablafo = e.Tablafo,
                        Campfo = e.Campfo,
                        Opcion = e.Opcion,
                        Valdef = e.Valdef,
                        Configweb = e.Web is not null
                            ? ConfigWebJson.Escribir(e.Web)
                            : webDeEntrada.GetValueOrDefault(e.Key.Trim()),
                    });
                }
                await db.SaveChangesAsync(ct);
            }

            // Outputs are touched only for a type-3 detail that has proposed outputs. In every
            // other case the stored outputs stay as they are.
            if (archivo.Tipo == 3
                && propuesta.Salidas.Count > 0)
            {
                // The Count check runs before blank Campo values are filtered out. If every
                // proposed output is blank, the old outputs are deleted and none are inserted.
                var salidas = propuesta.Salidas.Where(s => !string.IsNullOrWhiteSpace(s.Campo)).ToList();
                SalidasInformeArmado.NormalizarAnchos(salidas);

                var actSal = await db.Salidaexportaciones
                    .Where(s => s.Numdet == archivo.Numero)
                    .ToListAsync(ct);

                var webDeSalida = actSal
                    .GroupBy(s => s.Campo.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().Configweb, StringComparer.OrdinalIgnoreCase);

                db.Salidaexportaciones.RemoveRange(actSal);
                await db.SaveChangesAsync(ct);

                // Output numbers follow the same table-wide max+1 scheme as the entries.
                int numSalida = await db.Salidaexportaciones.AsNoTracking()
                    .MaxAsync(x => (int?)x.Numero, ct) ?? 0;
                // Orden is 1-based in proposal order, Desde is always 0, and a missing Hasta is
                // stored as 0.
                int n = 0;
                foreach (var s in salidas)
                {
                    numSalida++;
                    n++;
                    db.Salidaexportaciones.Add(new SalidaexportacionesModel
                    {
                        Numero = numSalida,
                        Numdet = archivo.Numero,
                        Campo = Recortar(s.Campo, 50),
                        Nombre = Recortar(string.IsNullOrWhiteSpace(s.Nombre) ? s.Campo : s.Nombre, 50),
                        Tipo = Recortar(string.IsNullOrWhiteSpace(s.Tipo) ? "System.String" : s.Tipo, 50),
                        Orden = n,
                        Desde = 0,
                        Hasta = s.Hasta ?? 0,
                        Format = string.IsNullOrWhiteSpace(s.Format) ? null : Recortar(s.Format, 50),
                        Configweb = s.Web is not null
                            ? ConfigWebJson.Escribir(s.Web)
                            : webDeSalida.GetValueOrDefault(s.Campo.Trim()),
                    });
                }
                await db.SaveChangesAsync(ct);
            }

            // The result fields are set only after the commit, so a thrown exception leaves them
            // untouched.
            await tx.CommitAsync(ct);

            resultado.Success = true;
            resultado.Error = null;
            resultado.Numero = numero;
            resultado.CodigoUseCase = propuesta.CodigoUseCase;
            resultado.Label = propuesta.LabelUseCase;
        }

        // ------------------------------ ALTA ------------------------------

        private static bool EsClaveDuplicada(DbUpdateException ex)
        {
            // The inner exception's message is checked when one exists. Detection is by message
            // text only, case-insensitive, on either of two phrases.
            var msg = ex.InnerException?.Message ?? ex.Message;
            return msg.Contains("PRIMARY or UNIQUE KEY", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("duplicate value", StringComparison.OrdinalIgnoreCase);
        }

        private async Task<short> ResolverNumeroUsuarioAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
        {
            // The claims come from the current HTTP context. A missing context, user or claim
            // yields null, and a null or empty UserId returns 0.
            var tipo = httpContext.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "TipoUsuario")?.Value;
            var valor = httpContext.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;

            if (string.IsNullOrEmpty(valor)) return 0;

            // The claim is compared with the enum's numeric value as text, for example "1" rather
            // than "Interno".
            if (tipo == ((int)TipoUsuario.Interno).ToString())
            {
                // For internal users, the UserId itself is the result, or 0 if it doesn't fit a
                // short.
                return short.TryParse(valor, out var u) ? u : (short)0;
            }

            if (tipo == ((int)TipoUsuario.Cliente).ToString()
                || tipo == ((int)TipoUsuario.Proveedor).ToString())
            {
                if (!int.TryParse(valor, out var numint)) return 0;
                // For client and supplier users, this returns the Permiso of the account whose
                // Numint matches. If no account matches, FirstOrDefaultAsync gives 0.
                return await db.Cuentas.AsNoTracking().Where(c => c.Numint == numint).Select(c => c.Permiso)
                    .FirstOrDefaultAsync(ct);
            }

            if (tipo == ((int)TipoUsuario.Vendedor).ToString())
            {
                if (!short.TryParse(valor, out var numVend)) return 0;
                // For vendors, this returns the matching vendor's Permiso, or 0 when there is
                // none. An unknown TipoUsuario also ends in 0.
                return await db.Vendedores.AsNoTracking().Where(v => v.Numero == numVend).Select(v => v.Permiso)
                    .FirstOrDefaultAsync(ct);
            }

            return 0;
        }

        /// <summary>Devuelve el código si está libre; deriva uno único si colisiona.</summary>
        private static async Task<string> UnicizarCodigoAsync(
            SabioDbContext.SabioDbContext db, string codigo, CancellationToken ct)
        {
            // The base code is cut to 10 characters before the first lookup.
            var baseCod = Recortar(codigo, 10);

            bool existe = await db.Usecase.AsNoTracking().AnyAsync(u => u.Codigo == baseCod, ct);
            if (!existe) return baseCod;

            // Suffixes 2 to 99 are tried in order, each checked with its own query. The base is
            // shortened so that the code plus its suffix stays within 10 characters: with i = 12,
            // the suffix has two digits and the base is cut to 8.
            for (int i = 2; i <= 99; i++)
            {
                var sufijo = i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                var candidato = Recortar(baseCod, 10 - sufijo.Length) + sufijo;
                bool existeC = await db.Usecase.AsNoTracking().AnyAsync(u => u.Codigo == candidato, ct);
                if (!existeC) return candidato;
            }
            // This is reached only when the base code and all 98 suffixed candidates are taken.
            throw new InvalidOperationException("No se pudo derivar un código USECASE libre de 10 caracteres.");
        }

        private static string DerivarCodigo(string nombre)
        {
            var cod = CodigoLegible.Armar(nombre, 10);
            // An empty readable code is replaced by the fixed "RPTNUEVO", which has 8 characters.
            return cod.Length == 0 ? "RPTNUEVO" : cod;
        }
    }
}
