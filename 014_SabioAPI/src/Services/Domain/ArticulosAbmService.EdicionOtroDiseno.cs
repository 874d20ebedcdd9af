/*
 * Gathers what an article's edit form needs: the attributes that apply to it with their options,
 * suggestions and stored values, and the articles it is composed of. The attribute method runs
 * several sequential queries on the caller's context and then joins the results in memory by
 * attribute number. The component method is a single projected query. Both read with AsNoTracking
 * and save nothing.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs;
using QuataTia.DTOs.Articulos;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// ABM maestro de artículos v2 — servicio de dominio.
    /// </summary>
    public partial class ArticulosAbmService : ServiceErrorBase, IArticulosAbmService
    {
        /// <summary>
        /// An attribute applies if it is linked to the rubro, subrubro or product type, is flagged
        /// Articu, or already has a stored value for codart. Union drops duplicates, so an
        /// attribute reached by two of these paths appears once. The queries are awaited one after
        /// another because one DbContext cannot run two operations at once.
        /// </summary>
        public async Task<List<ArticuloABMAtributoEdicionDTO>> ObtenerAtributosParaEdicionAsync(
            short rubro, short subrubro, short tippro, string codart, SabioDbContext.SabioDbContext db)
        {
            // 1) IDs válidos por ámbito, unidos en una sola query.
            var idsDef = await db.Atributos_X_Rubro.AsNoTracking()
                                  .Where(x => x.Rubro == rubro).Select(x => x.Atributo)
                .Union(db.Atributos_X_Subrubro.AsNoTracking()
                                              .Where(x => x.Subrubro == subrubro).Select(x => x.Atributo))
                .Union(db.Atributos_X_Tipo_Producto.AsNoTracking()
                                                   .Where(x => x.Tippro == tippro).Select(x => x.Atributo))
                .Union(db.Atributos.AsNoTracking().Where(x => x.Articu == true).Select(x => x.Numero))
                .Union(db.Atributos_Articulos.AsNoTracking()
                                             .Where(x => x.Codart == codart).Select(x => x.Atributo))
                .ToListAsync();

            // With no applicable ids, every later query would return nothing, so the remaining
            // queries are skipped.
            if (idsDef.Count == 0) return new List<ArticuloABMAtributoEdicionDTO>();

            // 2) Atributos aplicables
            var atributosModels = await db.Atributos.AsNoTracking()
                                          .Where(a => idsDef.Contains(a.Numero))
                                          .OrderBy(a => a.Numero)
                                          .ToListAsync();

            // 3) Valores ya guardados del artículo
            var valores = await db.Atributos_Articulos.AsNoTracking()
                                  .Where(x => x.Codart == codart)
                                  .ToDictionaryAsync(x => x.Atributo);

            // 4) Opciones para atributos de texto y combo
            var idsConOpciones = atributosModels
                .Where(d => d.Tipoctrl == TipoAtributoTexto || d.Tipoctrl == TipoAtributoCombo)
                .Select(d => d.Numero)
                .ToList();
            // Options are sorted by Valor here, and the later per-attribute Where keeps that order
            // in each Opciones list. When no text or combo attribute exists, the query is skipped.
            var opciones = idsConOpciones.Count == 0
                ? new List<Atributos_OpcionesModel>()
                : await db.Atributos_Opciones.AsNoTracking()
                                             .Where(o => idsConOpciones.Contains(o.Atributo))
                                             .OrderBy(o => o.Valor)
                                             .ToListAsync();

            // 5) Sugerencias para atributos de texto
            var idsTexto = atributosModels
                .Where(d => d.Tipoctrl == TipoAtributoTexto)
                .Select(d => d.Numero)
                .ToList();
            // The empty branch builds a typed empty list with the same anonymous shape as the
            // query, so both branches share one type. Pairs come from every article, not just
            // codart. The Take limit applies to the total, not to each attribute. With three text
            // attributes the cap is three times TopeSugerenciasPorAtributo, so one attribute can
            // take more than its share and another none.
            var usados = idsTexto.Count == 0
                ? new[] { new { Atributo = 0, Valor = "" } }.Take(0).ToList()
                : await db.Atributos_Articulos.AsNoTracking()
                    .Where(x => idsTexto.Contains(x.Atributo)
                                && x.Valor != null && x.Valor != "")
                    .Select(x => new { x.Atributo, x.Valor })
                    .Distinct()
                    .Take(TopeSugerenciasPorAtributo * idsTexto.Count)
                    .ToListAsync();

            // Attributes keep their Numero order. ValorActual is null when the article has no
            // stored row. ToDictionaryAsync throws if two stored rows for codart share an
            // attribute number.
            return atributosModels.Select(d => new ArticuloABMAtributoEdicionDTO
            {
                Numero          = d.Numero,
                Descripcion     = d.Descripcion,
                Orden           = d.Orden,
                TipoControl     = (short)d.Tipoctrl,
                TipoControlDesc = AtributosService.MapearTipoControl(d.Tipoctrl),
                TipoDominio     = AtributosService.MapearTipoDominio(d.Tipoctrl),
                UsadoEnTabla    = true,
                UsadoEnLista    = d.Artlis,
                IniciaGrupo     = d.AtriniGrup,
                TerminaGrupo    = d.AtrfinGrup,

                Opciones = opciones
                    .Where(o => o.Atributo == d.Numero)
                    .Select(o => new ArticuloABMOpcionAtributoDTO
                    {
                        Valor = o.Valor, Orden = o.Orden, Predeterminado = o.Predeterminado,
                    }).ToList(),

                SugerenciasUsadas = usados.Where(u => u.Atributo == d.Numero).Select(u => u.Valor).ToList(),

                ValorActual = valores.TryGetValue(d.Numero, out var av) ? av.Valor : null,
            }).ToList();
        }

        /// <summary>
        /// Lists the fusion rows where codart is the parent. If there are none, the list is empty.
        /// </summary>
        public async Task<List<ArticuloABMComponenteEdicionDTO>> ObtenerComponentesParaEdicionAsync(string codart, SabioDbContext.SabioDbContext db)
        {
            // The description comes through the child navigation inside the projection. Opcional
            // is filled from FusionDesarmable.
            return await db.Articulos_FusionesE.AsNoTracking()
                .Include(f => f.CodartHijoNavigation)
                .Where(f => f.CodartPadre == codart)
                .Select(f => new ArticuloABMComponenteEdicionDTO
                {
                    CodartHijo     = f.CodartHijo,
                    DescripcionHijo = f.CodartHijoNavigation.Descrip,
                    Cantidad       = f.Cantidad,
                    Opcional       = f.FusionDesarmable,
                })
                .ToListAsync();
        }
    }
}
