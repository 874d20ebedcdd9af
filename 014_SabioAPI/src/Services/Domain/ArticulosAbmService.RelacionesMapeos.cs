using SabioAPI;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Articulos;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Servicio de dominio para el ABM legacy de artículos sobre <c>SabioDbContext</c>.
    /// </summary>
    public partial class ArticulosAbmService : ServiceErrorBase, IArticulosAbmService
    {
        #region Relaciones hijas

        /// <summary>
        /// Sincroniza la relación <c>Articulos_x_Proveedor</c> de un artículo con el listado
        /// recibido en pantalla: agrega las filas nuevas, actualiza las existentes y elimina
        /// las que el usuario quitó (la baja de la relación no borra el proveedor).
        /// </summary>
        private static async Task SincronizarProveedoresAsync(
            SabioDbContext.SabioDbContext db, string codart, List<ArticuloABMProveedorEdicionDTO> nuevos)
        {
            // Only rows already stored for this item are loaded; they are the baseline both for
            // removals and for deciding between insert and update.
            List<Articulos_X_ProveedorModel> anteriores = await db.Articulos_X_Proveedor
                .Where(p => p.Articu == codart).ToListAsync();
            // A process of 0 counts as 1. The same rule is applied at line 37, so the key built
            // here matches the stored key and an edited row is not deleted and re-inserted. Rows
            // with Provee <= 0 are blank screen rows and are ignored.
            HashSet<(int Provee, short Proces)> clavesNuevas = nuevos
                .Where(n => n.Provee > 0)
                .Select(n => (n.Provee, n.Proces == 0 ? (short)1 : n.Proces)).ToHashSet();
            // Stored rows whose (Provee, Proces) pair is no longer on screen are removed. Only the
            // link row is deleted, never the supplier.
            db.Articulos_X_Proveedor.RemoveRange(
                anteriores.Where(a => !clavesNuevas.Contains((a.Provee, a.Proces))));
            foreach (ArticuloABMProveedorEdicionDTO n in nuevos.Where(n => n.Provee > 0).GroupBy(n => (n.Provee, n.Proces == 0 ? (short)1 : n.Proces)).Select(g => g.Last()))
            {
                // Must match the normalization at line 30, or the lookup below misses and a
                // duplicate link is added.
                short proces = n.Proces == 0 ? (short)1 : n.Proces;
                Articulos_X_ProveedorModel? ex = anteriores.FirstOrDefault(
                    a => a.Provee == n.Provee && a.Proces == proces);
                if (ex == null)
                {
                    db.Articulos_X_Proveedor.Add(new Articulos_X_ProveedorModel
                    {
                        Articu = codart, Provee = n.Provee, Proces = proces,
                        Precio = n.Precio, Strdes = Vaciar(n.Strdes),
                    });
                }
                else
                {
                    ex.Precio = n.Precio;
                    // Updating in place keeps the tracked entity, so EF issues an UPDATE instead
                    // of a delete plus insert on the same key.
                    ex.Strdes = Vaciar(n.Strdes);
                }
            }
        }

        /// <summary>
        /// Sincroniza la composición de un artículo KIT (<c>Grupo_Art</c>) con el listado
        /// recibido en pantalla: agrega, actualiza y elimina componentes por diferencia.
        /// </summary>
        private static async Task SincronizarComposicionAsync(
            SabioDbContext.SabioDbContext db, string codart, List<ArticuloABMComponenteEdicionDTO> nuevos)
        {
            List<Grupo_ArtModel> anteriores = await db.Grupo_Art.Where(g => g.Padre == codart).ToListAsync();
            // Ordinal comparison makes child codes case-sensitive, matching the == used in the
            // lookup at line 69.
            HashSet<string> hijosNuevos = nuevos.Select(n => n.CodArt).ToHashSet(StringComparer.Ordinal);
            db.Grupo_Art.RemoveRange(anteriores.Where(a => !hijosNuevos.Contains(a.Hijo)));
            // If the same component appears more than once on screen, the last entry wins, so each
            // child is written at most once per parent.
            foreach (IGrouping<string, ArticuloABMComponenteEdicionDTO> grupo in nuevos.GroupBy(n => n.CodArt))
            {
                ArticuloABMComponenteEdicionDTO n = grupo.Last();
                Grupo_ArtModel? ex = anteriores.FirstOrDefault(a => a.Hijo == n.CodArt);
                if (ex == null)
                {
                    db.Grupo_Art.Add(new Grupo_ArtModel { Padre = codart, Hijo = n.CodArt, Cantid = n.Cantid });
                }
                else
                {
                    ex.Cantid = n.Cantid;
                }
            }
        }

        /// <summary>
        /// Sincroniza las aplicaciones (<c>Articulos_Aplicaciones</c>) de un artículo.
        /// </summary>
        private static async Task SincronizarAplicacionesAsync(
            SabioDbContext.SabioDbContext db, string codart, List<ArticuloABMAplicacionEdicionDTO> nuevas)
        {
            List<Articulos_AplicacionesModel> anteriores = await db.Articulos_Aplicaciones
                .Where(a => a.Codart == codart).ToListAsync();
            // Application rows are keyed by Modelo alone. Changing only Orden updates the row
            // instead of replacing it.
            HashSet<int> modelosNuevos = nuevas.Select(n => n.Modelo).ToHashSet();
            db.Articulos_Aplicaciones.RemoveRange(anteriores.Where(a => !modelosNuevos.Contains(a.Modelo)));
            foreach (ArticuloABMAplicacionEdicionDTO n in nuevas.GroupBy(n => n.Modelo).Select(g => g.Last()))
            {
                Articulos_AplicacionesModel? ex = anteriores.FirstOrDefault(a => a.Modelo == n.Modelo);
                if (ex == null)
                {
                    db.Articulos_Aplicaciones.Add(new Articulos_AplicacionesModel
                    {
                        Codart = codart, Modelo = n.Modelo, Orden = n.Orden,
                    });
                }
                else
                {
                    ex.Orden = n.Orden;
                }
            }
        }

        /// <summary>
        /// Sincroniza la relación de familias (<c>Familias_Articulos</c>) con el origen = artículo
        /// recibido en pantalla. Cada fila usa el código de artículo como origen y el artículo
        /// destino del lookup elegido (o el propio artículo cuando <c>Tipo.Sindes = 1</c>, que
        /// además guarda la descripción manual elegida en <c>Descri</c> en lugar de la propia
        /// del artículo origen).
        /// </summary>
        private static async Task SincronizarFamiliasAsync(
            SabioDbContext.SabioDbContext db, string codart, List<ArticuloABMFamiliaEdicionDTO> nuevas)
        {
            // Family types are read without tracking, since they are only looked up here. A screen
            // row whose type is not in this table is dropped, and any stored match for it is
            // removed below.
            Dictionary<short, Familias_TipoModel> tipos = await db.Familias_Tipo.AsNoTracking()
                .ToDictionaryAsync(t => t.Numero);
            List<Familias_ArticulosModel> anteriores = await db.Familias_Articulos
                .Where(f => f.Origen == codart).ToListAsync();

            // Generated relations are never written from here. Because they are left out of the
            // desired set, any stored row with the same key is also removed at line 144.
            List<ArticuloABMFamiliaEdicionDTO> aGrabar = nuevas
                .Where(n => !n.RelacionGenerada && tipos.ContainsKey(n.Tipo)).ToList();
            List<Familias_ArticulosModel> deseadas = new();
            foreach (ArticuloABMFamiliaEdicionDTO n in aGrabar)
            {
                Familias_TipoModel tipo = tipos[n.Tipo];
                bool sindes = tipo.Sindes == true;
                // When the type has Sindes set, the item points to itself and the manual
                // description is stored instead of the looked-up one.
                string? destino = sindes ? codart : n.Destino;
                // A row with no destination is skipped, which also makes it count as removed.
                if (string.IsNullOrWhiteSpace(destino)) continue;
                deseadas.Add(new Familias_ArticulosModel
                {
                    Tipo = n.Tipo,
                    Origen = codart,
                    Destino = destino,
                    Orden = n.Orden,
                    Descri = sindes ? Vaciar(n.DescriManual) : Vaciar(n.Descri),
                });
            }

            // The key includes Orden, so a changed order removes the old row and inserts a new one
            // rather than updating it. Only Descri is updated in place.
            HashSet<(short Tipo, string Destino, short Orden)> clavesDeseadas = deseadas
                .Select(d => (d.Tipo, d.Destino, d.Orden)).ToHashSet();
            db.Familias_Articulos.RemoveRange(
                anteriores.Where(a => !clavesDeseadas.Contains((a.Tipo, a.Destino, a.Orden))));
            // Duplicate keys from the screen collapse here, and the last one wins.
            foreach (Familias_ArticulosModel d in deseadas
                .GroupBy(x => (x.Tipo, x.Destino, x.Orden))
                .Select(g => g.Last()))
            {
                Familias_ArticulosModel? ex = anteriores.FirstOrDefault(
                    a => a.Tipo == d.Tipo && a.Destino == d.Destino && a.Orden == d.Orden);
                if (ex == null)
                {
                    db.Familias_Articulos.Add(d);
                }
                else
                {
                    ex.Descri = d.Descri;
                }
            }
        }

        /// <summary>Indica si el detalle de listas cambió (alta, baja o modificación de una fila).</summary>
        private static bool ListasDifieren(List<Precios_X_ListapreModel> anteriores,
            List<ArticuloABMListaEdicionDTO> nuevas, List<ArticuloABMListaClaveDTO> quitadas)
        {
            // Any explicitly removed list row counts as a change. Stored rows that are merely
            // absent from nuevas are not detected here.
            if (quitadas.Count > 0) return true;
            foreach (ArticuloABMListaEdicionDTO n in nuevas)
            {
                // Rows are matched by list and validity date. The time of day is ignored, so 10/03
                // 08:00 matches 10/03 00:00.
                Precios_X_ListapreModel? a = anteriores.FirstOrDefault(
                    x => x.Lista == n.Lista && x.Fecvig.Date == n.Fecvig.Date);
                if (a == null) return true;
                // Null stored values count as 0. A null Precio and a 0 on screen are therefore not
                // a change.
                if ((a.Precio ?? 0) != n.Precio || (a.Comisi ?? 0) != (n.Comisi ?? 0)
                    || (a.Maxbon ?? 0) != (n.Maxbon ?? 0)) return true;
            }
            return false;
        }

        #endregion

        #region Mapeos

        /// <summary>Proyecta la entidad a la ficha editable.</summary>
        private static ArticuloABMFichaDTO MapEntityToFicha(ArticulosModel a) =>
            new()
            {
                Codigo = a.Codigo, Codbar = a.Codbar, Codabr = a.Codabr, Descri = a.Descri, Observ = a.Observ,
                Muestk = a.Muestk ?? false, Escomp = a.Escomp ?? false, Tipcom = a.Tipcom ?? 0,
                Conser = a.Conser ?? false, Conlote = a.Conlote ?? false, Calcan = a.Calcan ?? false,
                Muelis = a.Muelis ?? false, Ubicac = a.Ubicac, Modelo = a.Modelo, Subrub = a.Subrub,
                Perfil = a.Perfil, Unidad = a.Unidad, Tippro = a.Tippro, Presen = a.Presen,
                Cantid = a.Cantid, Codpro = a.Codpro, Nropack1 = a.Nropack1, Nropack2 = a.Nropack2,
                Nropack3 = a.Nropack3, Cantxpack1 = a.Cantxpack1, Cantxpack2 = a.Cantxpack2,
                Cantxpack3 = a.Cantxpack3, Gtacom = a.Gtacom, Gtavta = a.Gtavta, Univta = a.Univta,
                Tipmov = a.Tipmov, Moneda = a.Moneda, Cosrep = a.Cosrep ?? 0, Strbon = a.Strbon,
                Bonifi = a.Bonifi ?? 0, Struti = a.Struti, Poruti = a.Poruti ?? 0, Prelis = a.Prelis ?? 0,
                Iva = a.Iva ?? 0, Impint = a.Impint ?? 0, Percep = a.Percep, Mermas = a.Mermas, Comisi = a.Comisi,
                Sindto = a.Sindto ?? false, Sinpre = a.Sinpre ?? false, Siniva = a.Siniva ?? false,
                Conaut = a.Conaut ?? false, Esliqui = a.Esliqui ?? false, Nivmin = a.Nivmin, Nivrep = a.Nivrep,
                Nivopt = a.Nivopt, Codmtx = a.Codmtx, Codafi = a.Codafi, Remcar = a.Remcar, Peso = a.Peso,
                Volumen = a.Volumen, Vtaweb = a.Vtaweb ?? false, NivelDestacado = a.Nivel_Destacado,
                Conpic = a.Conpic ?? false, Wooid = a.Wooid, Fecalt = a.Fecalt, Fecmod = a.Fecmod,
            };

        /// <summary>
        /// Copia al artículo nuevo los campos de precios del origen (moneda 1 cuando el
        /// origen no tiene moneda).
        /// </summary>
        private static void CopiarPrecios(ArticulosModel origen, ArticuloABMFichaDTO ficha)
        {
            // A currency of 0 means none and is replaced by currency 1.
            ficha.Moneda = origen.Moneda == 0 ? (short)1 : origen.Moneda;
            ficha.Cosrep = origen.Cosrep ?? 0;
            ficha.Strbon = origen.Strbon;
            ficha.Bonifi = origen.Bonifi ?? 0;
            ficha.Struti = origen.Struti;
            ficha.Poruti = origen.Poruti ?? 0;
            ficha.Prelis = origen.Prelis ?? 0;
        }

        /// <summary>Vuelca los campos editables de la ficha sobre la entidad.</summary>
        private static void MapFichaOntoEntity(ArticuloABMFichaDTO f, ArticulosModel a)
        {
            // Codigo is not copied: it is the key and is never changed from the form. Fecalt and
            // Fecmod are not copied either.
            a.Codbar = f.Codbar; a.Codabr = f.Codabr; a.Descri = f.Descri; a.Observ = f.Observ;
            // The component type is kept only for components. Otherwise it is forced to 0,
            // whatever the form sent.
            a.Muestk = f.Muestk; a.Escomp = f.Escomp; a.Tipcom = f.Escomp ? f.Tipcom : (short)0;
            a.Conser = f.Conser; a.Conlote = f.Conlote; a.Calcan = f.Calcan; a.Muelis = f.Muelis;
            a.Ubicac = f.Ubicac; a.Modelo = f.Modelo; a.Subrub = f.Subrub; a.Perfil = f.Perfil;
            a.Unidad = f.Unidad; a.Tippro = f.Tippro; a.Presen = f.Presen; a.Cantid = f.Cantid;
            a.Codpro = f.Codpro; a.Nropack1 = f.Nropack1; a.Nropack2 = f.Nropack2; a.Nropack3 = f.Nropack3;
            a.Cantxpack1 = f.Cantxpack1; a.Cantxpack2 = f.Cantxpack2; a.Cantxpack3 = f.Cantxpack3;
            a.Gtacom = f.Gtacom; a.Gtavta = f.Gtavta; a.Univta = f.Univta; a.Tipmov = f.Tipmov;
            a.Moneda = f.Moneda; a.Cosrep = f.Cosrep; a.Strbon = f.Strbon; a.Bonifi = f.Bonifi;
            a.Struti = f.Struti; a.Poruti = f.Poruti; a.Prelis = f.Prelis; a.Iva = f.Iva;
            a.Impint = f.Impint; a.Percep = f.Percep; a.Mermas = f.Mermas; a.Comisi = f.Comisi;
            a.Sindto = f.Sindto; a.Sinpre = f.Sinpre; a.Siniva = f.Siniva; a.Conaut = f.Conaut;
            a.Esliqui = f.Esliqui; a.Nivmin = f.Nivmin; a.Nivrep = f.Nivrep; a.Nivopt = f.Nivopt;
            a.Codmtx = f.Codmtx; a.Codafi = f.Codafi; a.Remcar = f.Remcar; a.Peso = f.Peso;
            a.Volumen = f.Volumen; a.Vtaweb = f.Vtaweb; a.Nivel_Destacado = f.NivelDestacado;
            a.Conpic = f.Conpic;
        }

        /// <summary>
        /// Clona la entidad para armar el log de modificación (sin que los cambios de
        /// tracking de EF sobre la instancia original alteren la comparación). Copia
        /// los campos que mapea la ficha, más Codigo, Fecweb y Wooid.
        /// </summary>
        private static ArticulosModel ClonarEntidad(ArticulosModel a)
        {
            // The round trip through the form turns null flags and amounts into false or 0 in the
            // clone. The old side of the log therefore shows those defaults, not nulls.
            ArticuloABMFichaDTO f = MapEntityToFicha(a);
            // Fecweb and Wooid are not written by MapFichaOntoEntity, so they are copied directly.
            // Fecalt and Fecmod stay at their defaults in the clone.
            ArticulosModel clon = new() { Codigo = a.Codigo, Fecweb = a.Fecweb, Wooid = a.Wooid };
            MapFichaOntoEntity(f, clon);
            return clon;
        }

        /// <summary>
        /// Arma las columnas/valores de la entidad a registrar. Cada columna va en su
        /// propia línea con un "\r\n" final.
        /// </summary>
        private static string DescribirEntidad(ArticulosModel a)
        {
            System.Text.StringBuilder linea = new System.Text.StringBuilder();
            foreach ((string Col, string Val) par in ColumnasParaLog(a))
            {
                string col = par.Col;
                string val = par.Val;
                linea.Append(col).Append(" = ").Append(val).Append("\r\n");
            }
            return linea.ToString();
        }

        /// <summary>
        /// Arma el texto del log de cambio comparando los datos anteriores con los nuevos
        /// sobre el universo de columnas y las reglas de conversión a texto de
        /// <see cref="ColumnasParaLog"/>. Solo se loguean las columnas cuyo valor cambió,
        /// lado a lado (anterior y nuevo).
        /// </summary>
        private static string ArmarLogModificacion(ArticulosModel anterior, ArticulosModel nuevo)
        {
            // ToDictionary throws if ColumnasParaLog returns the same column name twice.
            Dictionary<string, string> valoresAntes = ColumnasParaLog(anterior)
                .ToDictionary(x => x.Col, x => x.Val);
            System.Text.StringBuilder cambiosAntes = new System.Text.StringBuilder();
            System.Text.StringBuilder cambiosDespues = new System.Text.StringBuilder();
            foreach ((string Col, string Val) par in ColumnasParaLog(nuevo))
            {
                string col = par.Col;
                string valorNuevo = par.Val;
                // A column present only on the new side is logged with an empty previous value.
                string valorAnterior = valoresAntes.GetValueOrDefault(col, string.Empty);
                // Values are compared after trimming, so changes only in leading or trailing
                // spaces are not logged. For example, "ABC " against "ABC" is treated as
                // unchanged.
                if (valorAnterior.Trim() == valorNuevo.Trim()) continue;
                cambiosAntes.Append(col).Append(" = ").Append(valorAnterior).Append("\r\n");
                cambiosDespues.Append(col).Append(" = ").Append(valorNuevo).Append("\r\n");
            }
            // The result looks like "Se modificó: X\r\nDatos Anteriores:\r\nDescri =
            // old\r\n\r\nDatos Nuevos:\r\nDescri = new\r\n". When nothing changed, both sections
            // are empty.
            return "Se modificó: " + nuevo.Codigo
                + "\r\nDatos Anteriores:\r\n" + cambiosAntes
                + "\r\nDatos Nuevos:\r\n" + cambiosDespues;
        }

        #endregion
    }
}
