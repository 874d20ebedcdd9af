using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.TiendaActividad;
using SabioDbContext;

namespace SabioAPI.Services.TiendaActividad
{
    /// <summary>
    /// La lectura de los eventos de la tienda: los filtros del informe sobre el registro, las opciones
    /// de esos filtros y los ajustes del registro.
    /// </summary>
    public sealed partial class TiendaActividadService : ServiceErrorBase, ITiendaActividadService
    {
        // Recorta los renglones a los artículos que esta consulta puede ver. Sin restricción, el
        // conjunto es nulo y los renglones llegan como vinieron.
        private List<TiendaActividadService.Renglon> FiltrarRenglones(List<TiendaActividadService.Renglon> renglones)
        {
            HashSet<string> articulos = _alcance.Articulos;
            if (articulos == null) return renglones;

            // Lines with a null Codart never match, so they are dropped whenever a restriction
            // exists.
            return renglones.Where(r => articulos.Contains(r.Codart)).ToList();
        }

        // Con restricción de artículos se suman los tipos que miden sobre el artículo. Sin ella, los
        // tipos quedan exactamente como llegaron.
        private string[] ConArticulos(string[] tipos)
        {
            if (_alcance.Articulos == null) return tipos;

            // Distinct keeps a type that was already requested from appearing twice, e.g.
            // ["PEDIDO"] becomes the five article types, not six.
            return tipos.Concat(new[] { "FICHA", "AGREGA", "QUITA", "CANTIDAD", "PEDIDO" }).Distinct().ToArray();
        }

        // Los filtros del informe sobre el registro.
        private IQueryable<B2b_EventosModel> FiltrarRegistro(SabioDbContext.SabioDbContext db, IQueryable<B2b_EventosModel> q)
        {
            TiendaFiltrosDTO f = _alcance.Filtros;

            // El registro se sigue por la cuenta.
            List<int?> cuentas = f.Cuentas.Where(c => c > 0).Select(c => (int?)c).Distinct().ToList();
            if (cuentas.Count > 0) q = q.Where(e => cuentas.Contains(e.Ctacte));

            // Por vendedor, según la ficha del cliente.
            List<short> vendedores = f.Vendedores.Where(v => v > 0).Distinct().ToList();
            if (vendedores.Count > 0)
                q = q.Where(e => db.Cuentas.Any(c => (int?)c.Numint == e.Ctacte && vendedores.Contains(c.Vended)));

            // Tipo de usuario: el de la sesión en la que pasó cada evento.
            if (_alcance.Tipusu is short tipusu)
                q = q.Where(e => db.B2b_Sesiones.Any(s => s.Numero == e.Sesion && s.Tipusu == tipusu));

            // Dispositivo de la sesión; con PC entran también las sesiones sin dispositivo guardado.
            HashSet<string> dis = _alcance.Dispositivos;
            if (dis != null)
            {
                List<string> lista = dis.ToList();
                // With PC selected, sessions whose Dispos is null also match; without PC they
                // never match, since Contains does not match a null device.
                q = dis.Contains("PC")
                    ? q.Where(e => db.B2b_Sesiones.Any(s => s.Numero == e.Sesion && (s.Dispos == null || lista.Contains(s.Dispos))))
                    : q.Where(e => db.B2b_Sesiones.Any(s => s.Numero == e.Sesion && lista.Contains(s.Dispos)));
            }

            // Artículos: hasta el tope se filtra con la lista; por encima, contra el catálogo con
            // rubro/marca/destacado/liquidación, resuelto en el servidor.
            HashSet<string> articulos = _alcance.Articulos;
            if (articulos != null)
            {
                // Tramo is the largest article set still sent as a parameter list; above it the
                // rubro, subrubro, marca, liquidación and destacado filters rebuild the set from
                // the catalog view.
                if (articulos.Count <= Tramo)
                {
                    List<string> lista = articulos.ToList();
                    q = q.Where(e => lista.Contains(e.Codart));
                }
                else
                {
                    IQueryable<V_CatalogoModel> catalogo = db.V_Catalogo.AsNoTracking();
                    List<short> rubros = f.Rubros.Distinct().ToList();
                    List<short> subrubros = f.Subrubros.Distinct().ToList();
                    List<int> marcas = f.Marcas.Distinct().ToList();
                    if (rubros.Count > 0) catalogo = catalogo.Where(c => rubros.Contains(c.Rubro));
                    if (subrubros.Count > 0) catalogo = catalogo.Where(c => subrubros.Contains(c.Subrub));
                    if (marcas.Count > 0) catalogo = catalogo.Where(c => marcas.Contains(c.Marca));
                    if (f.Liquidacion) catalogo = catalogo.Where(c => c.Esliqui == 1);
                    if (f.Destacados) catalogo = catalogo.Where(c => c.Nivel_Destacado > 0);

                    // The catalog query is not run here: it is nested inside the event filter, so
                    // the whole check is translated into one server-side query instead of sending
                    // a long code list.
                    q = q.Where(e => catalogo.Any(c => c.Codart == e.Codart));
                }
            }

            return q;
        }

        public Task<TiendaOpcionesDTO> OpcionesAsync(CancellationToken ct = default)
            => ConBaseAsync(async (db, alias) => await ObtenerOpcionesAsync(db, ct),
                "las opciones de los filtros");

        public Task<TiendaRegistroDTO> RegistroAsync(
            DateTime? desde, DateTime? hasta,
            string tipo, int? cuenta, int? visita, string texto,
            int pagina, int tamanio,
            TiendaFiltrosDTO? filtros = null,
            CancellationToken ct = default)
            => RegistroAsync(desde, hasta, tamanio, pagina, tipo, texto, cuenta, visita, filtros, ct);

        public Task<TiendaAjustesDTO> AjustesAsync(CancellationToken ct = default)
            => ConBaseAsync(async (db, alias) =>
                await ConConteosAsync(db, await _ajustes.LeerAsync(db, alias, ct), ct),
                "los ajustes del registro");

    }
}
