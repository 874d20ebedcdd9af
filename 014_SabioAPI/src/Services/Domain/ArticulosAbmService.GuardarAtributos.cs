/*
 * Writes a list of attribute edits onto one article's attribute rows in the given context. It
 * first loads three things once: each referenced attribute's control type, the stored options of
 * those attributes, and the article's current rows. Each edit then gets its value and option
 * worked out by control type. Combo edits with a negative option are resolved from their text, and
 * positive ones take the stored option text. Text attributes that have stored options are
 * normalized part by part. The result updates the matching row or adds a new one to the context's
 * tracked sets.
 */
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Articulos;
using SabioDbContext;
using SabioAPI.Interfaces;

namespace SabioAPI.Services.Domain
{
    public partial class ArticulosAbmService : ServiceErrorBase, IArticulosAbmService
    {
        private async Task GuardarAtributos(SabioDbContext.SabioDbContext db, string codart, List<ArticuloABMAtributoEdicionDTO> nuevos)
        {
            // An empty list returns before any query, so no rows change.
            if (nuevos.Count == 0) return;
            var ids = nuevos.Select(n => n.Atributo).Distinct().ToList();
            var tipoPorAtributo = await db.Atributos.AsNoTracking()
                .Where(a => ids.Contains(a.Numero))
                .ToDictionaryAsync(a => a.Numero, a => a.Tipoctrl);
            var opciones = await db.Atributos_Opciones
                .Where(o => ids.Contains(o.Atributo))
                .ToListAsync();
            int? proxima = null;
            var existentes = await db.Atributos_Articulos
                .Where(a => a.Codart == codart)
                .ToListAsync();

            foreach (var n in nuevos)
            {
                // The stored control type wins, and the DTO's TipoCtrl is used only when the
                // attribute number is not in the database lookup.
                int tipo = tipoPorAtributo.TryGetValue(n.Atributo, out var tc) ? tc : n.TipoCtrl;
                string? valor = n.Valor;
                int opcion = n.Opcion;
                if (tipo == TipoAtributoCombo && opcion < 0)
                {
                    // A negative option number has no stored row to read, so its text comes from
                    // the DTO option with that number, else from Valor, else empty.
                    var textoOpcion = n.Opciones.FirstOrDefault(o => o.Numero == opcion)?.Nombre ?? n.Valor ?? "";
                    var textoNormalizado = textoOpcion.Trim();
                    // Text that is blank after trimming saves option 0 and creates nothing.
                    if (textoNormalizado.Length == 0) opcion = 0;
                    else
                    {
                        var existente = await BuscarOCrearOpcionAtributoAsync(n.Atributo, textoNormalizado);
                        opcion = existente.Numero;
                        valor = existente.Valor;
                    }
                }
                else if (tipo == TipoAtributoCombo && opcion > 0)
                {
                    // Opcion guardada como Atributos_Opciones.Numero (PK única).
                    valor = opciones.FirstOrDefault(o => o.Numero == opcion)?.Valor
                        ?? n.Opciones.FirstOrDefault(o => o.Numero == opcion)?.Nombre
                        ?? n.Valor;
                }
                else if (tipo == TipoAtributoTexto && opciones.Any(o => o.Atributo == n.Atributo))
                {
                    // Selección múltiple de un atributo Texto: valor con opciones separadas por coma;
                    // cada opción se normaliza a su opción guardada (se crean las que falten).
                    var partes = new List<string>();
                    foreach (var parte in AtributoEtiquetas.Separar(n.Valor))
                    {
                        var opo = await BuscarOCrearOpcionAtributoAsync(n.Atributo, parte);
                        // Falls back to the raw part when the returned option has a null Valor.
                        partes.Add(opo.Valor ?? parte);
                    }
                    valor = AtributoEtiquetas.Unir(partes);
                    // The value can hold several options, so no single option number is kept.
                    opcion = 0;
                }
                // Rows are matched by attribute number against the list loaded before the loop.
                var existing = existentes.FirstOrDefault(a => a.Atributo == n.Atributo);
                if (existing is null)
                {
                    // A null value is stored as an empty string, both here and on update.
                    db.Atributos_Articulos.Add(new Atributos_ArticulosModel
                    {
                        Codart = codart,
                        Atributo = n.Atributo,
                        Valor = valor ?? string.Empty,
                        Opcion = opcion
                    });
                }
                else
                {
                    existing.Valor = valor ?? string.Empty;
                    existing.Opcion = opcion;
                }
            }
        }
    }
}
