using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Articulos;
using SabioAPI.Interfaces;
using SabioDbContext;
using SistemaSabio.BLL;

namespace SabioAPI.Services
{
    /// <summary>
    /// La consulta base del catálogo (V_CATALOGO), su paginado por código y los pedazos del detalle ABM
    /// y del catálogo público que arman las otras partes de la clase.
    /// </summary>
    public partial class ArticulosService
    {
        /// <summary>Con qué se acota la consulta del catálogo: los filtros del listado o códigos separados por ';'.</summary>
        private sealed class CriterioCatalogo
        {
            public FiltroArticulosModel Filtros { get; init; }
            public string Codigos { get; init; }
            public static implicit operator CriterioCatalogo(FiltroArticulosModel filtros) => new() { Filtros = filtros };
            public static implicit operator CriterioCatalogo(string codigos) => new() { Codigos = codigos };
        }

        /// <summary>El contexto del pedido (FuncionesContext.ObtenerAlias()).</summary>
        private ArticulosService FuncionesContext => this;

        /// <summary>El alias de la empresa del claim "Alias", en minúsculas (null sin usuario).</summary>
        private string ObtenerAlias() =>
            _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

        /// <summary>
        /// V_CATALOGO sin seguimiento, acotado por los códigos pedidos (separados por ';') o por los
        /// filtros estructurales del listado (rubro, subrubro, marca, modelo, tipo, web, liquidación,
        /// imagen, códigos y códigos alternativos). El texto (DESCRI) lo aplica el paginado.
        /// </summary>
        private static IQueryable<V_CatalogoModel> QueryCatalogo(SabioDbContext.SabioDbContext db, CriterioCatalogo criterio)
        {
            var q = db.V_Catalogo.AsNoTracking();
            if (!string.IsNullOrWhiteSpace(criterio?.Codigos))
            {
                var codigos = NormalizarCodigosParaComparacion(criterio.Codigos.Split(';'));
                q = q.Where(x => x.Codart != null && codigos.Contains(x.Codart.ToUpper().Trim()));
            }
            var f = criterio?.Filtros;
            if (f == null)
                return q;
            if ((f.RUBR ?? 0) > 0) q = q.Where(x => x.Rubro == f.RUBR);
            if ((f.SUBR ?? 0) > 0) q = q.Where(x => x.Subrub == f.SUBR);
            if ((f.MARC ?? 0) > 0) q = q.Where(x => x.Marca == f.MARC);
            if ((f.MODE ?? 0) > 0) q = q.Where(x => x.Modelo == f.MODE);
            if (f.TPRODUC > 0) q = q.Where(x => x.Tippro == f.TPRODUC);
            if (f.SOLOAPTOWEB == 1 && !f.INCLUIR_NOWEB) q = q.Where(x => x.Vtaweb == 1);
            if ((f.ESLIQUI ?? 0) == 1) q = q.Where(x => x.Esliqui == 1);
            // TIENEIMG: 1 con imagen, 0 sin imagen, 2 (el valor inicial) todos.
            if (f.TIENEIMG == 1) q = q.Where(x => x.Numimg > 0);
            else if (f.TIENEIMG == 0) q = q.Where(x => x.Numimg == null || x.Numimg == 0);
            if (!string.IsNullOrWhiteSpace(f.CODI))
            {
                var codi = f.CODI.Trim().ToUpper();
                q = q.Where(x => x.Codart != null && x.Codart.ToUpper() == codi);
            }
            if (f.CODARTS != null && f.CODARTS.Count > 0)
            {
                var codarts = NormalizarCodigosParaComparacion(f.CODARTS);
                q = q.Where(x => x.Codart != null && codarts.Contains(x.Codart.ToUpper().Trim()));
            }
            if (f.Cod1List != null && f.Cod1List.Count > 0) q = q.Where(x => f.Cod1List.Contains(x.Cod1));
            if (f.Cod2List != null && f.Cod2List.Count > 0) q = q.Where(x => f.Cod2List.Contains(x.Cod2));
            return q;
        }

        /// <summary>La etiqueta como código: el del artículo o cualquiera de sus códigos (uno de sus barras, separados por espacio; alternativos, referencia).</summary>
        private static IQueryable<V_CatalogoModel> AplicarFiltroEtiquetaCodigo(IQueryable<V_CatalogoModel> query, string etiqueta)
        {
            var e = etiqueta.ToUpper();
            var uno = " " + e + " ";
            return query.Where(x => x.Codart.ToUpper() == e || x.Cod1.ToUpper() == e || x.Cod2.ToUpper() == e
                || x.Referencia.ToUpper() == e || x.Codbar.ToUpper() == e || (" " + x.barras + " ").ToUpper().Contains(uno)
                || (" " + x.barrasGtin + " ").ToUpper().Contains(uno) || (" " + x.barrasPropietario + " ").ToUpper().Contains(uno));
        }

        /// <summary>
        /// Los códigos (en mayúsculas) de la página pedida: sin packs salvo que se pidan, con la
        /// etiqueta como código y el texto de DESCRI (cada palabra en código, descripción o códigos alternativos), en orden de código.
        /// Las páginas 0 y 1 son la primera.
        /// </summary>
        private static async Task<List<string>> ObtenerPaginadoCodartsAsync(SabioDbContext.SabioDbContext db, IQueryable<V_CatalogoModel> query,
            FiltroArticulosModel filtros, int nroPagina, int nRegistros, int nroCuenta, bool incluirCodigosPack, string etiqueta)
        {
            var q = query.Where(x => x.Codart != null);
            if (!incluirCodigosPack)
                q = q.Where(x => x.EsPack != true);
            // La etiqueta (salvo CODIGO.EXACTO, que sólo quita el texto) se busca como código.
            if (!string.IsNullOrEmpty(etiqueta) && etiqueta != "CODIGO.EXACTO")
                q = AplicarFiltroEtiquetaCodigo(q, etiqueta);
            if (!string.IsNullOrWhiteSpace(filtros?.DESCRI))
            {
                foreach (var palabra in filtros.DESCRI.Trim().ToUpper().Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    var patron = $"%{palabra}%";
                    q = q.Where(x => EF.Functions.Like(x.Codart.ToUpper(), patron)
                        || (x.Descri != null && EF.Functions.Like(x.Descri.ToUpper(), patron))
                        || (x.Cod1 != null && EF.Functions.Like(x.Cod1.ToUpper(), patron))
                        || (x.Cod2 != null && EF.Functions.Like(x.Cod2.ToUpper(), patron))
                        || (x.Codbar != null && EF.Functions.Like(x.Codbar.ToUpper(), patron)));
                }
            }
            var saltear = (Math.Max(nroPagina, 1) - 1) * nRegistros;
            return await q.Select(x => x.Codart.ToUpper())
                .Distinct()
                .OrderBy(c => c)
                .Skip(saltear)
                .Take(nRegistros)
                .ToListAsync();
        }

        /// <summary>Deja las filas de la página en orden de ubicación (las sin ubicar al final) y código, hasta nRegistros.</summary>
        private static void Paginar(List<V_CatalogoModel> data, int nroPagina, int nRegistros, IQueryable<V_CatalogoModel> query)
        {
            var ordenadas = data.OrderBy(x => x.Ubicac > 0 ? x.Ubicac : int.MaxValue).ThenBy(x => x.Codart).Take(nRegistros).ToList();
            data.Clear();
            data.AddRange(ordenadas);
        }

        /// <summary>
        /// Criterios del listado ABM: ArticulosABMFiltrosDTO sólo trae la página y su tamaño, así que
        /// el listado es el catálogo completo.
        /// </summary>
        private static IQueryable<V_CatalogoModel> AplicarFiltrosArticulosAbm(IQueryable<V_CatalogoModel> query,
            SabioDbContext.SabioDbContext db, ArticulosABMFiltrosDTO filtros) => query;

        /// <summary>Los competidores relevados del artículo, el más barato primero.</summary>
        private static Task<List<ArticuloABMCompetidorDTO>> MapDatoscomArticuloAbmAsync(SabioDbContext.SabioDbContext db, string codart) =>
            db.Datoscom.AsNoTracking().Where(d => d.Codart == codart).OrderBy(d => d.Precio)
                .Select(d => new ArticuloABMCompetidorDTO { Competidor = d.Compet, Precio = d.Precio ?? 0, Fecha = d.Fecha })
                .ToListAsync();

        /// <summary>Los atributos cargados del artículo con el nombre y tipo de control de cada atributo.</summary>
        private static Task<List<ArticuloABMAtributoEdicionDTO>> MapAtributosCaracteristicasAbmAsync(SabioDbContext.SabioDbContext db, string codart) =>
            db.Atributos_Articulos.AsNoTracking().Where(aa => aa.Codart == codart)
                .Join(db.Atributos.AsNoTracking(), aa => aa.Atributo, a => a.Numero, (aa, a) => new ArticuloABMAtributoEdicionDTO
                {
                    ArticuloCodigo = aa.Codart, Atributo = aa.Atributo, Numero = a.Numero, NombreAtributo = a.Nombre,
                    Nombre = a.Nombre, TipoCtrl = a.Tipoctrl, Valor = aa.Valor ?? string.Empty, Opcion = aa.Opcion ?? 0,
                    TieneValor = aa.Valor != null && aa.Valor != ""
                })
                .OrderBy(x => x.Numero)
                .ToListAsync();

        /// <summary>Las familias del artículo (FAMILIAS_ARTICULOS con el artículo de origen), en su orden.</summary>
        private static Task<List<ArticuloABMFamiliaEdicionDTO>> MapTaloporAbmAsync(SabioDbContext.SabioDbContext db, string codart) =>
            db.Familias_Articulos.AsNoTracking().Where(f => f.Origen == codart).OrderBy(f => f.Tipo).ThenBy(f => f.Orden)
                .Select(f => new ArticuloABMFamiliaEdicionDTO
                {
                    Tipo = f.Tipo, CodigoArticulo = f.Origen, Destino = f.Destino, Orden = f.Orden, Descri = f.Descri
                })
                .ToListAsync();

        /// <summary>Los nombres de las listas de precios, por número.</summary>
        private static Task<Dictionary<short, string>> MapNomtasAbmAsync(SabioDbContext.SabioDbContext db, string codart) =>
            db.Listaprecios.AsNoTracking().ToDictionaryAsync(l => l.Numero, l => l.Descri ?? string.Empty);

        /// <summary>Los componentes de la fórmula del artículo (COMPOSICION) con su descripción.</summary>
        private static async Task<List<ArticuloABMComponenteEdicionDTO>> MapCompuestoArticuloAbmAsync(SabioDbContext.SabioDbContext db, string codart)
        {
            var hijos = await db.Composicion.AsNoTracking().IgnoreQueryFilters().Where(c => c.CODART == codart)
                .Select(c => c.CODCOMP).ToListAsync();
            var descripciones = await db.V_Catalogo.AsNoTracking().Where(v => hijos.Contains(v.Codart))
                .Select(v => new { v.Codart, v.Descri }).ToListAsync();
            return hijos.Select(h => new ArticuloABMComponenteEdicionDTO
            {
                CodArt = codart, CodartHijo = h,
                DescripcionHijo = descripciones.FirstOrDefault(d => d.Codart == h)?.Descri ?? string.Empty
            }).ToList();
        }

        /// <summary>
        /// La vista de monedas del catálogo para toda la empresa (sin usuario): las banderas salen del
        /// parame del caso de uso Catalogo (VerPreciosEnPesos, PreciosEnDolares).
        /// </summary>
        private static async Task<UserInfoCatalogoHttp> BuildUserInfoForCatalogoHttpAsync(SabioDbContext.SabioDbContext db)
        {
            var parame = await db.Usecase.AsNoTracking()
                .Where(u => u.Esnodo == true && u.Formul == "Catalogo")
                .Select(u => u.Parame)
                .FirstOrDefaultAsync();
            return new UserInfoCatalogoHttp
            {
                BanderaVerPreciosEnPesos = ParameEsTrue(parame, "VerPreciosEnPesos"),
                ExisteVariablePreciosEnDolares = ParameEsTrue(parame, "PreciosEnDolares")
            };
        }

        /// <summary>
        /// Los datos del usuario del pedido para el catálogo, con la cuenta cacheada por alias y usuario
        /// (5 minutos). Sin usuario (web pública) es null.
        /// </summary>
        private async Task<UserInfoCatalogoHttp> ObtenerUserInfoForCatalogoHttpCacheadoAsync()
        {
            var user = _contextAccessor.HttpContext?.User;
            var alias = ObtenerAlias();
            if (string.IsNullOrEmpty(alias) || !int.TryParse(user?.FindFirst("UserId")?.Value, out int id))
                return null;
            int.TryParse(user.FindFirst("TipoUsuario")?.Value, out int tipo);

            var clave = $"catalogo:userinfo:{alias}:{id}";
            var cache = await CacheService.GetAsync<UserInfoCacheDto>(clave);
            using var db = _sabioDbContextFactory.CreateDbContext(alias);
            if (cache == null)
            {
                cache = new UserInfoCacheDto
                {
                    Numint = await db.Cuentas.AsNoTracking().Where(c => c.Numint == id).Select(c => c.Numint).FirstOrDefaultAsync()
                };
                await CacheService.SetAsync(clave, cache, TimeSpan.FromMinutes(5));
            }
            var info = await BuildUserInfoForCatalogoHttpAsync(db);
            info.Numint = cache.Numint;
            info.DtoXPago = cache.DtoXPago;
            info.PreferenciaPrecio = cache.PreferenciaPrecio;
            info.TipoUsuarioValor = tipo;
            return info;
        }

        /// <summary>La columna de precio fijada para el catálogo (1–4) o 0 si el caso de uso no la fija.</summary>
        private async Task<int> ObtenerCodigoPrecioCatalogoAsync(SabioDbContext.SabioDbContext db, string idArt)
        {
            var (fijar, tipo) = await ObtenerPreferenciaPrecioForzadaDesdeUsecaseAsync(db, db.Database.GetDbConnection().Database);
            return fijar ? tipo : 0;
        }

        /// <summary>La fila de precio pública como artículo del catálogo público (marca e imagen de la plantilla, si hay).</summary>
        private static ArticuloPublicoDTO TraducirPrecioBackDtoAPublico(BLLCatalogo.Base2000Dto backDto, ArticuloPublicoDTO plantilla) =>
            backDto == null ? null : new ArticuloPublicoDTO(backDto.Codart, backDto.Descri, plantilla?.NomMar ?? string.Empty,
                backDto.Nomrub, plantilla?.NumeroImagen ?? 0, plantilla?.ImagenSize ?? 0L);
    }
}
