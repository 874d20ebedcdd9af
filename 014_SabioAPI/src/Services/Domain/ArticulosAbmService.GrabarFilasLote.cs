/*
 * Applies a batch of spreadsheet rows to articles in one DbContext. Rows with a model create a new
 * article cloned from that model, and the other rows update an existing article. Existing
 * articles, models and the models' supplier and price-list rows are each loaded in one query up
 * front, so the loop runs no per-row queries. Each row goes through a ficha: it is built from the
 * entity, patched by the row, normalized and validated, then mapped back onto the entity. Rejected
 * rows are added to resultado.Fallas and accepted rows to resultado.Grabados.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Articulos;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public partial class ArticulosAbmService : ServiceErrorBase, IArticulosAbmService
    {
        /// <summary>Graba las filas de una planilla: las que traen modelo crean un artículo nuevo copiado del modelo (con sus proveedores y listas de precios); las demás modifican un artículo existente. Devuelve cuántos se crearon y cuántos se modificaron.</summary>
        private static async Task<(int Creados, int Modificados)> GrabarFilasLoteAsync(SabioDbContext.SabioDbContext db, IReadOnlyList<ArticuloLoteFila> filas, bool puedePrecios, (long, long, string, List<int>) bloqueo, LoteResultado resultado, CancellationToken ct)
        {
            // Codes are trimmed and deduplicated with ordinal comparison. ToDictionary throws if
            // two stored codes trim to the same key.
            List<string> codigos = filas.Select(f => f.Codigo.Trim()).Distinct(StringComparer.Ordinal).ToList();
            // These entities are loaded with tracking, so MapFichaOntoEntity on them in the update
            // branch is picked up by change tracking.
            Dictionary<string, ArticulosModel> existentes = (await db.Articulos.Where(a => codigos.Contains(a.Codigo)).ToListAsync(ct))
                .ToDictionary(a => a.Codigo.Trim(), StringComparer.Ordinal);

            List<string> codModelos = filas.Where(f => f.Modelo != null).Select(f => f.Modelo!.Trim()).Distinct(StringComparer.Ordinal).ToList();
            Dictionary<string, ArticulosModel> modelos = new(StringComparer.Ordinal);
            // The empty lookups let the loop index by model code without null checks. An ILookup
            // returns an empty sequence for a missing key, so a model with no suppliers or prices
            // copies none.
            ILookup<string, Articulos_X_ProveedorModel> proveedoresPorModelo = Array.Empty<Articulos_X_ProveedorModel>().ToLookup(p => p.Articu);
            ILookup<string, Precios_X_ListapreModel> preciosPorModelo = Array.Empty<Precios_X_ListapreModel>().ToLookup(p => p.Codart);
            if (codModelos.Count > 0)
            {
                // These are loaded with AsNoTracking because models are only read and cloned,
                // never modified.
                modelos = (await db.Articulos.AsNoTracking().Where(a => codModelos.Contains(a.Codigo)).ToListAsync(ct))
                    .ToDictionary(a => a.Codigo.Trim(), StringComparer.Ordinal);
                proveedoresPorModelo = (await db.Articulos_X_Proveedor.AsNoTracking().Where(p => codModelos.Contains(p.Articu)).ToListAsync(ct))
                    .ToLookup(p => p.Articu.Trim(), StringComparer.Ordinal);
                preciosPorModelo = (await db.Precios_X_Listapre.AsNoTracking().Where(p => codModelos.Contains(p.Codart)).ToListAsync(ct))
                    .ToLookup(p => p.Codart.Trim(), StringComparer.Ordinal);
            }

            int creados = 0;
            int modificados = 0;
            List<ArticulosModel> nuevos = new();
            foreach (ArticuloLoteFila fila in filas)
            {
                string codigo = fila.Codigo.Trim();
                // This local function captures the trimmed code, so a rejection reads like "A1: ya
                // existe".
                void Rechazar(string motivo) => resultado.Fallas.Add($"{codigo}: {motivo}");

                if (fila.Modelo != null)
                {
                    // The dictionary also holds articles created earlier in this loop (see the
                    // assignment below). So when a code appears in two creation rows, the second
                    // one is rejected.
                    if (existentes.ContainsKey(codigo))
                    {
                        Rechazar("ya existe");
                        continue;
                    }
                    if (codigo.Length > LargoMaximoCodigo)
                    {
                        Rechazar($"el código admite hasta {LargoMaximoCodigo} caracteres");
                        continue;
                    }
                    string codModelo = fila.Modelo.Trim();
                    if (!modelos.TryGetValue(codModelo, out ArticulosModel? modelo))
                    {
                        Rechazar("el modelo " + codModelo + " no existe");
                        continue;
                    }

                    // The clone is reset: Wooid becomes 0 and the three dates become null, so the
                    // new article does not carry the model's values for them.
                    ArticulosModel nuevo = ClonarEntidad(modelo);
                    nuevo.Codigo = codigo;
                    nuevo.Wooid = 0;
                    nuevo.Fecalt = null;
                    nuevo.Fecmod = null;
                    nuevo.Fecweb = null;

                    ArticuloABMFichaDTO ficha = MapEntityToFicha(nuevo);
                    fila.Aplicar(ficha);
                    // Codigo is set again after Aplicar so the row cannot change the code the
                    // article is saved under.
                    ficha.Codigo = codigo;
                    NormalizarFicha(ficha);
                    string? error = ValidarFicha(ficha);
                    if (error != null)
                    {
                        Rechazar(error);
                        continue;
                    }
                    // Without price permission, CopiarPrecios is applied from the entity onto the
                    // ficha before it is mapped back.
                    if (!puedePrecios)
                        CopiarPrecios(nuevo, ficha);
                    MapFichaOntoEntity(ficha, nuevo);

                    // Adding the entity marks it Added. The update branch checks that state to
                    // refuse modifying a code created in this same batch.
                    db.Articulos.Add(nuevo);
                    existentes[codigo] = nuevo;
                    nuevos.Add(nuevo);

                    // Only the listed supplier and price-list fields are copied, with the foreign
                    // code replaced by the new article's code.
                    foreach (Articulos_X_ProveedorModel p in proveedoresPorModelo[codModelo])
                    {
                        db.Articulos_X_Proveedor.Add(new Articulos_X_ProveedorModel
                        {
                            Articu = codigo,
                            Provee = p.Provee,
                            Proces = p.Proces,
                            Precio = p.Precio,
                            Strdes = p.Strdes,
                        });
                    }
                    foreach (Precios_X_ListapreModel l in preciosPorModelo[codModelo])
                    {
                        db.Precios_X_Listapre.Add(new Precios_X_ListapreModel
                        {
                            Lista = l.Lista,
                            Codart = codigo,
                            Fecvig = l.Fecvig,
                            Precio = l.Precio,
                            Comisi = l.Comisi,
                            Maxbon = l.Maxbon,
                            Strbon = l.Strbon,
                            Bonifi = l.Bonifi,
                            Struti = l.Struti,
                            Poruti = l.Poruti,
                        });
                    }
                    creados++;
                }
                else
                {
                    // Un código dado de alta en esta misma planilla no se puede modificar en ella.
                    if (!existentes.TryGetValue(codigo, out ArticulosModel? articulo) || db.Entry(articulo).State == EntityState.Added)
                    {
                        Rechazar("no existe");
                        continue;
                    }

                    ArticuloABMFichaDTO ficha = MapEntityToFicha(articulo);
                    fila.Aplicar(ficha);
                    // The stored, untrimmed code is kept here rather than the trimmed row code.
                    ficha.Codigo = articulo.Codigo;
                    NormalizarFicha(ficha);
                    string? error = ValidarFicha(ficha);
                    if (error != null)
                    {
                        Rechazar(error);
                        continue;
                    }
                    if (!puedePrecios)
                        CopiarPrecios(articulo, ficha);
                    // The lock check runs after validation and the price copy but before
                    // MapFichaOntoEntity. A blocked row therefore leaves the tracked entity
                    // unchanged.
                    string? motivoBloqueo = Bloqueado(articulo, ficha, bloqueo);
                    if (motivoBloqueo != null)
                    {
                        Rechazar(motivoBloqueo);
                        continue;
                    }
                    MapFichaOntoEntity(ficha, articulo);
                    modificados++;
                }
                // Only rows that reach this point are recorded, so each code added here has been
                // counted in creados or modificados.
                resultado.Grabados.Add(codigo);
            }

            // This is called once, after the loop, with every article created in this batch.
            await PersistirAtributosAlAltaAsync(nuevos, db, ct);
            return (creados, modificados);
        }
    }
}
