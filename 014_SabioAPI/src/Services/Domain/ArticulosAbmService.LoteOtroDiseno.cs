/*
 * Loads a batch of spreadsheet rows into articles and returns how many were inserted, updated or
 * failed. Account parameters, attribute types, the highest used column and the next automatic code
 * are read once before the loop. Each row then gets its own context and either creates a new
 * article, with list prices and attributes taken from configured columns, or updates the existing
 * one and recalculates every document line that uses its code. Any exception inside a row is
 * recorded in estado.Errores against its line number, and the loop moves on to the next row.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Articulos;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

public partial class ArticulosAbmService : ServiceErrorBase, IArticulosAbmService
{
    #region Block lote

    /// <summary>
    /// Cancellation is checked only before each row, so a row already in progress finishes and the
    /// counts cover the rows handled so far.
    /// </summary>
    public async Task<LoteResultado> ProcesarArticulosLoteAsync(
        IReadOnlyList<ArticuloLoteFila> filas, LoteEstado estado, CancellationToken cancellationToken)
    {
        // errores counts failed rows and also skipped attribute columns, so it can be larger than
        // the number of rows.
        int insertados = 0, actualizados = 0, errores = 0, warnings = 0;

        var parametros = await ObtenerParametrosCuentaAsync();
        var tiposAtributo = await ObtenerTiposAtributoAsync();
        var maxColUsado = await ObtenerMaxColUsadaAsync();
        // The automatic code is incremented in memory for each row, so a start of 500 gives "500",
        // "501" and "502" to three rows; a row that fails afterwards still uses up its number.
        int codArtAuto = await ObtenerProximoCodigoAutoAsync();

        foreach (var fila in filas)
        {
            if (cancellationToken.IsCancellationRequested) break;

            // A fresh context per row keeps a failed row's pending changes out of the next row's
            // save.
            using var db = NewDbContext();
            try
            {
                string? codigo = fila.Codigo?.Trim();
                // Automatic mode is on only when the parameter is "1"; if the parameter is missing
                // it counts as "0", and in automatic mode the code in the spreadsheet is ignored.
                bool esAuto = parametros.GetValueOrDefault(ParametrosCuentaKeys.ArtabmCodigoAuto, "0") == "1";

                if (esAuto)
                    codigo = (codArtAuto++).ToString();
                else if (string.IsNullOrWhiteSpace(codigo))
                    throw new InvalidOperationException("El código es obligatorio.");

                // Scope leído del Excel primero; si no viene, fallback a parámetro como default.
                int scopeCode = await ResolverScopeGrupoAsync(
                    fila.TipoAtributoScope, parametros, ParametrosCuentaKeys.ArtabmScopeGrupoDefault, estado, db);

                // Both sides are trimmed, so a code stored with padding still matches.
                var existente = db.Articulos.FirstOrDefault(a => a.Codigo.Trim() == codigo.Trim());
                bool esNuevo = existente == null;

                // A blank Padre falls back to the parameter default, which may be null when that
                // parameter is not set.
                var codigoPadre = string.IsNullOrWhiteSpace(fila.Padre)
                    ? parametros.GetValueOrDefault(ParametrosCuentaKeys.ArtabmPadreDefault)
                    : fila.Padre?.Trim();

                var dto = new ArticuloABMGuardarDTO
                {
                    Codigo = codigo,
                    Descripcion = fila.Descripcion,
                    Fecha = fila.Fecha,
                    PrecioRep = fila.PrecioRep,
                    PrecioLista = fila.PrecioLista,
                    MedidaCodigo = fila.MedidaCodigo,
                    CodigoPadreGrupoArt = codigoPadre,
                    Stock = fila.Stock,
                    StockMinimo = fila.StockMinimo,
                    HorasPicking = fila.HorasPicking,
                    PuntoPedido = fila.PuntoPedido,
                    Proveedor = fila.Proveedor,
                    CodigoBarras = fila.CodigoBarras,
                    Notas = fila.Notas,
                    Iva = fila.Iva,
                    IvaR = fila.IvaR,
                    PrecioRepsSiniva = fila.PrecioRepsSiniva,
                    CalculoIvaAutomatico = fila.CalculoIvaAutomatico,
                    CodigoTipoAtributoScope = scopeCode
                };

                if (esNuevo)
                {
                    // A cost from the spreadsheet overrides the computed one, with IvaR as its
                    // IVA.
                    if (fila.Costo.HasValue)
                    {
                        dto.CosrepOverride = fila.Costo.Value;
                        dto.IvacArtOverride = fila.IvaR;
                    }

                    // A price column whose list code cannot be resolved is skipped without an
                    // error; a resolved price goes in at that column's fixed index.
                    foreach (var (listaCol, idx) in AppsettingsColsListaPrecio)
                    {
                        if (!fila.PreciosListaColumnas.TryGetValue(listaCol, out var val) || val is null) continue;
                        var codLista = await ResolverListaAsync(db, listaCol, parametros, estado);
                        if (codLista is null) continue;
                        setListaRows(dto)[idx] = new ArticuloABMListaDTO { CodigoLista = codLista, Precio = val.Value };
                    }

                    foreach (var (atribCol, claveTipoMap) in AppsettingsColsAtributo)
                    {
                        if (!fila.AtributosColumnas.TryGetValue(atribCol, out var valor) || valor is null) continue;

                        int? tipoAtrib = ResolverTipoAtributoPorClave(
                            parametros, claveTipoMap,
                            ParametrosCuentaKeys.ArtabmAtribCaracteristicaTipodato,
                            ParametrosCuentaKeys.ArtabmAtribTipoInicialNombre, estado);

                        // An unresolved attribute type is logged against the column and counted,
                        // but the rest of the row is still saved.
                        if (tipoAtrib is null)
                        {
                            estado.Errores.Add((fila.NroLinea, atribCol, "valor", "No se pudo resolver el tipo de atributo; se omite."));
                            errores++;
                            continue;
                        }

                        await UpsertAtributoEnDtoAsync(dto, tipoAtrib.Value, db, fila.NroLinea, atribCol, maxColUsado, parametros);
                    }

                    await GuardarNuevoAsync(dto);
                    await InvalidarCacheAsync(codigo);
                    // The article counts as inserted only after both the save and the cache
                    // invalidation succeed.
                    insertados++;
                }
                else
                {
                    // Only values present in the row overwrite the tracked article.
                    if (fila.PrecioRep.HasValue) existente.Prerep = fila.PrecioRep.Value;
                    if (fila.Costo.HasValue) { existente.Cosrep = fila.Costo.Value; if (fila.IvaR.HasValue) existente.Ivcrep = fila.IvaR.Value; }
                    if (fila.Descripcion != null) existente.Descri = fila.Descripcion;

                    decimal ivacArt;
                    decimal tasaIva;

                    // When the row brings IVA, the article's IVA is IvaR, else the stored Ivcrep,
                    // else 0; otherwise the rate is looked up and is 0 if none is found.
                    if (fila.Iva.HasValue || fila.IvaR.HasValue)
                    {
                        ivacArt = fila.IvaR ?? existente.Ivcrep ?? 0m;
                        tasaIva = MapTasaIvaDesdeAlicuota(fila.Iva);
                        existente.Ivcrep = ivacArt;

                        if (existente.Cosrep == (fila.CalculoIvaAutomatico == true ? (fila.PrecioRepsSiniva ?? 0) * (1 + ivacArt) : (fila.IvaR == 0 ? (fila.PrecioRepsSiniva ?? 0) : (fila.PrecioRepsSiniva ?? 0) * (1 + (fila.IvcArt ?? ivacArt)))))
                            existente.Cosrep = (fila.PrecioRepsSiniva ?? 0) * (1 + ivacArt + ivacArt);
                    }
                    else
                    {
                        ivacArt = existente.Ivcrep ?? 0m;
                        tasaIva = await ResolverTasaIvaAsync(db, codigo) ?? 0m;
                    }

                    // The overrides pass the article's cost and IVA, possibly just changed above,
                    // on to ActualizarInternoAsync.
                    dto.CosrepOverride = existente.Cosrep;
                    dto.IvacArtOverride = existente.Ivcrep;

                    var guardado = await ActualizarInternoAsync(codigo, dto, parametros);

                    // These surcharge fields are set after ActualizarInternoAsync and are stored
                    // by the SaveChangesAsync below, together with the document lines.
                    existente.RecargoAdicionalCod = fila.CodigoRecargoAdicional ?? 0;
                    existente.AtributoCalculo = fila.AtributoCalculoReferencia;
                    existente.RecargoArticulo = fila.PorcentajeRecargoArticulo ?? 0;


                    // Every document line with this code is loaded and tracked in the row's
                    // context.
                    var lineasDocumentos = db.Documento_Det.Where(a => a.Codart == codigo).ToList();

                    foreach (var linea in lineasDocumentos)
                    {
                        decimal importeRecargoArticulo = (linea.Canped ?? 1) * (1 + existente.RecargoArticulo ?? 0) * (fila.CalculoIvaAutomatico == true ? (fila.PrecioRepsSiniva ?? 0) * (1 + ivacArt) : (fila.IvaR == 0 ? (fila.PrecioRepsSiniva ??0) : (fila.PrecioRepsSiniva ?? 0) * (1 + (fila.IvcArt ?? ivacArt))));
                        linea.Piva = importeRecargoArticulo;

                        // Ivalin is the IVA contained in the gross Piva: with Piva 121 and rate
                        // 0.21, 121 / 1.21 × 0.21 gives 21.00. At rate 0 the existing Ivalin is
                        // left as it is.
                        if (tasaIva != 0)
                            linea.Ivalin = Math.Round((linea.Piva ?? 0) / (1 + tasaIva) * tasaIva, 2);

                        linea.Item97 = existente.RecargoAdicionalCod ?? 0;
                        linea.Item98 = existente.AtributoCalculo ?? "";
                        linea.Item99 = existente.RecargoArticulo ?? 0;
                    }

                    // A single save covers the article's changes and all of its document lines.
                    await db.SaveChangesAsync();
                    actualizados++;
                }
            }
            catch (Exception ex)
            {
                errores++;
                // Row-level failures are recorded under the column "(fila)" with no field, and
                // only the exception's own message is kept.
                estado.Errores.Add((fila.NroLinea, "(fila)", null, ex.Message));
            }
        }

        return new LoteResultado(insertados, actualizados, errores, warnings);
    }

    #endregion
}
