using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using QuataTia.DTOs;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;
using Serilog;
using System.Net.Http.Json;
using System.Text.Json;
using static System.Net.Mime.MediaTypeNames;

namespace SabioAPI.Services.Domain
{
    /// <summary>Resuelve la propuesta de la lista de precios (un "no está" = producto nuevo, grupo de productos), la muestra al usuario para revisar y, una vez aplicada, la vuelca a la base.</summary>
    public sealed partial class ImportacionesListaService : ServiceErrorBase
    {
        /// <summary>
        /// Applies a user's review decisions to a saved price-list proposal and saves it again.
        /// Returns null when the proposal is not found, and returns an already applied proposal
        /// untouched.
        /// </summary>
        public async Task<ListaPreciosPropuestaDTO?> DecidirAsync(string alias, string usuario, string id, ListaPreciosDecisionesDTO decisiones, CancellationToken ct = default)
        {
            var propuesta = Obtener(alias, usuario, id);
            if (propuesta is null || propuesta.Aplicado) return propuesta;

            // la elección sobre todos los "no está": no crear ninguno, crearlos todos (menos los ya cargados) o elegir uno por uno.
            var nuevos = (decisiones.Nuevos ?? "").Trim().ToLowerInvariant();
            // Only a recognised value that differs from the current one resets the rows. Anything
            // else, including an empty value, keeps the earlier per-row choices.
            if (nuevos is "no" or "crear" or "elegir" && nuevos != propuesta.Nuevos)
            {
                propuesta.Nuevos = nuevos;
                foreach (var f in propuesta.Filas.Where(f => f.Estado == "no_esta"))
                    f.Incluida = nuevos == "crear" && !(f.Problema ?? "").StartsWith(YaCargado, StringComparison.Ordinal);
            }

            await using var db = _dbFactory.CreateDbContext(alias);

            // primero cada artículo por su lado…
            var filas = propuesta.Filas.GroupBy(f => f.CodigoProveedor.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (var decision in decisiones.Filas)
            {
                var codigo = (decision.CodigoProveedor ?? "").Trim();
                // Decisions whose code matches no row are silently ignored.
                if (!filas.TryGetValue(codigo, out var fila)) continue;
                fila.Incluida = decision.Incluida;
                if (fila.Estado == "ambiguo" && decision.Elegidos is not null)
                    fila.Elegidos = decision.Elegidos.Where(CodigoUtil.GenericoValido).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                if (fila.Estado == "no_esta")
                {
                    // el subrubro nuevo, si lo tiene
                    if (decision.SubrubroAlta is { } alta && alta != (fila.SubrubroAlta ?? 0))
                    {
                        // Zero or a negative number clears the subcategory and the generated code.
                        // An unknown positive number leaves the row unchanged.
                        if (alta <= 0) { fila.SubrubroAlta = null; fila.Subrubro = null; fila.CodigoNuevo = null; }
                        else if (await db.Subrubros_Art.AsNoTracking().FirstOrDefaultAsync(s => s.Numero == alta, ct) is { } s)
                        { fila.SubrubroAlta = s.Numero; fila.Subrubro = (s.Nombre ?? "").Trim(); fila.CodigoNuevo = null; }
                    }
                    // el código con que se da de alta, y el texto del archivo
                    if (decision.CodigoNuevo is { } codigoNuevo) fila.CodigoNuevo = codigoNuevo.Trim().ToUpperInvariant();
                    if (decision.TextoArchivo is { } texto)
                    {
                        var limpio = texto.Trim();
                        // The file text is cut to 250 characters, so a 300-character text keeps
                        // only its first 250.
                        fila.TextoArchivo = limpio.Length <= 250 ? limpio : limpio[..250];
                    }
                }
            }

            // … y después lo de cada grupo: subrubro, rubro, datos del molde, molde y prefijo
            foreach (var decision in decisiones.Grupos)
            {
                // Groups are matched by their line, ignoring case, and take the user's Crear.
                var grupo = propuesta.Grupos.FirstOrDefault(g => string.Equals(g.Linea, decision.Linea, StringComparison.OrdinalIgnoreCase));
                if (grupo is null) continue;
                grupo.Crear = decision.Crear;

                if (decision.SubrubroNuevo)
                {
                    var nombre = (decision.Subrubro ?? "").Trim().ToUpperInvariant();
                    grupo.SubrubroNuevo = true;
                    grupo.SubrubroNumero = null;
                    // A new subcategory name is upper-cased and cut to LargoSubrubro. Its category
                    // falls back from the decision to the group and then to the proposal.
                    grupo.Subrubro = nombre.Length <= LargoSubrubro ? nombre : nombre[..LargoSubrubro];
                    grupo.RubroNumero = decision.RubroNumero ?? grupo.RubroNumero ?? propuesta.RubroNumero;
                }
                else if (decision.SubrubroNumero is { } numero && numero != grupo.SubrubroNumero)
                {
                    if (await db.Subrubros_Art.AsNoTracking().FirstOrDefaultAsync(s => s.Numero == numero, ct) is { } s)
                    { grupo.SubrubroNumero = s.Numero; grupo.SubrubroNuevo = false; grupo.Subrubro = (s.Nombre ?? "").Trim(); grupo.RubroNumero = s.Rubro; }
                }

                // Only missing template fields with a positive number are filled in, and only into
                // a field of the same name that is still missing in the group.
                foreach (var dato in decision.DatosMolde.Where(x => x.Falta && x.Campo is not null && x.Numero is > 0))
                {
                    var destino = grupo.DatosMolde.FirstOrDefault(x => x.Falta && string.Equals(x.Campo, dato.Campo, StringComparison.Ordinal));
                    if (destino is not null) destino.Numero = dato.Numero;
                }

                // el molde sólo se toma si es un artículo que ya existe; al cambiar el prefijo se vuelven a armar los códigos nuevos.
                var molde = (decision.Molde ?? "").Trim();
                if (molde.Length > 0 && !string.Equals(molde, grupo.Molde, StringComparison.OrdinalIgnoreCase) && await db.Articulos.AsNoTracking().AnyAsync(a => a.Codigo == molde, ct))
                    grupo.Molde = molde;
                var prefijo = (decision.PrefijoCodigo ?? "").Trim().ToUpperInvariant();
                // An empty prefix also counts as a change when the group has one. Clearing
                // CodigoNuevo lets CompletarNuevosAsync rebuild the codes with the new prefix.
                if (!string.Equals(prefijo, grupo.PrefijoCodigo, StringComparison.Ordinal))
                {
                    grupo.PrefijoCodigo = prefijo;
                    foreach (var f in propuesta.Filas.Where(f => GrupoDe(f.Linea).Equals(grupo.Linea, StringComparison.OrdinalIgnoreCase) && f.Estado != ListaPreciosFilaDTO.Ambiguo))
                        f.CodigoNuevo = null;
                }
            }

            // This runs after every row and group change, so filled-in values see the final
            // subcategory, template and prefix.
            await CompletarGruposAsync(db, propuesta, ct);
            await CompletarNuevosAsync(db, propuesta, ct);

            _propuestas.Guardar(alias, usuario, "lista_precios", propuesta, id);
            return propuesta;
        }
    }
}
