/*
 * Records price movements as versions in a shared versioning service and reads them back in
 * price-specific shapes. RegistrarAsync turns a batch of price lines and uploaded files into a
 * PRECIOS version and saves it under the caller's lowercased Alias claim. The listing, detail,
 * download and revert calls delegate to the versioning service, filtered or checked against that
 * same type. Each attached file is exposed by one combined number, which DescargarAsync splits
 * back into version and file order. Item builds the summary row used by both the listing and the
 * detail.
 */
using Microsoft.AspNetCore.Http;
using SabioAPI.Interfaces;
using SabioAPI.Services.Versiones;
using QuataTia.DTOs.Importaciones;
using QuataTia.DTOs.Versiones;
using SabioDbContext;
using System.Security.Claims;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Un movimiento de precios guardado en el historial de versiones.
    /// </summary>
    public sealed class MovPreciosService : ServiceErrorBase, IMovPreciosService
    {
        /// <summary>
        /// Every version written here carries this type, and it is both the listing filter and the
        /// check in ObtenerAsync.
        /// </summary>
        public const string Tipo = "PRECIOS";
        private readonly IVersionesService _versiones;
        private readonly IHttpContextAccessor _http;
        /// <summary>
        /// File numbers are version times this plus order, so version 42, file 3 becomes 42003; the
        /// split only recovers the order while it stays below 1000.
        /// </summary>
        private const int ArchivosPorVersion = 1000;
        public MovPreciosService(IVersionesService versiones, IHttpContextAccessor contextAccessor)
        {
            _versiones = versiones;
            _http = contextAccessor;
        }
        public Task<bool> DisponibleAsync(SabioDbContext.SabioDbContext db, CancellationToken cancellationToken = default)
            => _versiones.DisponibleAsync(db, cancellationToken);

        public async Task<int?> RegistrarAsync(SabioDbContext.SabioDbContext db, MovPreciosAlta alta, CancellationToken cancellationToken = default)
        {
            // Null when there is no HTTP context, no user or no Alias claim.
            var usuario = _http.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();
            // Nothing is saved and null is returned when there are no lines, no positive user id
            // or no alias.
            if (alta.Lineas.Count == 0 || alta.Usuario <= 0 || string.IsNullOrEmpty(usuario))
            {
                return null;
            }
            var rubros = alta.Lineas.Select(l => (l.Campo ?? "").Trim().ToUpperInvariant())
                .Where(c => c.Length > 0).Distinct(StringComparer.Ordinal).ToList();
            // A field name goes into the title only when all non-blank fields normalize to the
            // same one, so "poruti" and " PORUTI " count as one; mixed or no fields give null.
            var campo = rubros.Count == 1 ? rubros[0] : null;
            bool mapeo = alta.Origen == "MAPEO";
            var nombreLista = alta.Archivos.FirstOrDefault(a => a.Contenido.Length > 0)?.Nombre;
            // The origin prefers the ambient OrigenDeLaAccion.Actual, then IMPORTA for MAPEO
            // uploads and SELROVIK otherwise; Cantidad counts distinct non-blank article keys
            // ignoring case, before the 20-character cut below.
            var en = new VersionEnCurso
            {
                Tipo = Tipo,
                Titulo = VersionesService.TituloPrecios(0, alta.Proveedor, nombreLista, campo),
                CasoDeUso = "VERPRECIOS",
                Origen = OrigenDeLaAccion.Actual?.Origen ?? (mapeo ? "IMPORTA" : "SELROVIK"),
                Importacion = alta.Importacion,
                Proveedor = alta.Proveedor,
                Rubro = alta.Rubro,
                Pedido = alta.Pedido,
                Borrador = alta.Borrador,
                Usuario = alta.Usuario,
                Cantidad = alta.Lineas.Select(l => (l.Articulo ?? "").Trim()).Where(k => k.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
            };
            foreach (var l in alta.Lineas)
            {
                var clave = (l.Articulo ?? "").Trim();
                // Lines without an article key are skipped but still counted in the title's field
                // set.
                if (clave.Length == 0)
                {
                    continue;
                }
                if (clave.Length > 20)
                {
                    clave = clave[..20];
                }
                var c = (l.Campo ?? "").Trim().ToUpperInvariant();
                en.Cambio("ARTICULOS", clave, c, l.Antes, l.Despues);
                // The text change is filed under STRUTI when the numeric field is PORUTI and under
                // STRBON for any other field.
                if (l.TextoAnterior is not null || l.TextoNuevo is not null)
                {
                    // Lo de otro campo: una línea propia del mismo artículo, sin números.
                    en.Cambio("ARTICULOS", clave, c == "PORUTI" ? "STRUTI" : "STRBON",
                        null, null, l.TextoAnterior, l.TextoNuevo);
                }
            }
            // Empty files are dropped; a blank name or type defaults to lista.xlsx and EXCEL.
            foreach (var a in alta.Archivos.Where(a => a.Contenido.Length > 0))
            {
                en.Archivos.Add(new VersionArchivo(
                    string.IsNullOrWhiteSpace(a.Nombre) ? "lista.xlsx" : a.Nombre,
                    string.IsNullOrWhiteSpace(a.Tipo) ? "EXCEL" : a.Tipo,
                    a.Contenido));
            }
            return await _versiones.GrabarAsync(usuario, db, en, cancellationToken);
        }

        public async Task<MovPreciosListadoDTO> ListarAsync(CancellationToken cancellationToken = default)
        {
            var versiones = await _versiones.ListarAsync(new VersionesFiltroDTO { Tipo = Tipo }, cancellationToken);
            return new MovPreciosListadoDTO { Items = [.. versiones.Items.Select(Item)] };
        }

        public async Task<MovPreciosDetalleDTO?> ObtenerAsync(int numero, CancellationToken cancellationToken = default)
        {
            var v = await _versiones.ObtenerAsync(numero, cancellationToken);
            // Unknown numbers and versions of any other type both give null.
            if (v is null || !string.Equals(v.Cabecera.Tipo, Tipo, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // IMPORTA maps back to MAPEO and any other origin to LISTA; only numeric fields become
            // lines, so text-only changes are left out.
            return new MovPreciosDetalleDTO
            {
                Cabecera = Item(v.Cabecera),
                Pedido = v.Pedido,
                Origen = v.Cabecera.Origen == "IMPORTA" ? "MAPEO" : "LISTA",
                Lineas = [.. v.Registros.SelectMany(r => r.Campos.Where(c => c.EsNumero).Select(c => new MovPreciosLineaDTO
                {
                    Articulo = r.Clave, Descripcion = r.Descripcion,
                    Campo = c.Etiqueta, Antes = c.AntesNumero, Despues = c.DespuesNumero,
                }))],
                Archivos = [.. v.Archivos.Select(a => new MovPreciosArchivoDTO
                {
                    Numero = numero * ArchivosPorVersion + a.Orden, Nombre = a.Nombre,
                    Orden = a.Orden,
                })],
            };
        }

        public async Task<MovPreciosDescarga?> DescargarAsync(int numeroArchivo, CancellationToken cancellationToken = default)
        {
            // 42003 splits into version 42 and file order 3.
            var d = await _versiones.DescargarAsync(
                numeroArchivo / ArchivosPorVersion, (short)(numeroArchivo % ArchivosPorVersion), cancellationToken);
            return d is null ? null : new MovPreciosDescarga { Nombre = d.Value.Nombre, Contenido = d.Value.Bytes, ContentType = d.Value.Mime };
        }
        public async Task<MovPreciosRevertirDTO> RevertirAsync(int numero, CancellationToken cancellationToken = default)
        {
            // The revert runs with a default request.
            var r = await _versiones.RevertirAsync(numero, new VersionRevertirRequestDTO(), cancellationToken);
            return new MovPreciosRevertirDTO
            {
                Ok = r.Ok, Mensaje = r.Mensaje, Revertidos = r.Revertidos, Omitidos = r.Omitidos, Numero = r.Numero,
            };
        }

        /// <summary>
        /// Campo shows a single field as is, "Varios" when none, and otherwise the names joined
        /// without those ending in "cascada"; Estado keeps "Reversión", else reports Revertida when
        /// Revertido has a value.
        /// </summary>
        private static MovPreciosItemDTO Item(VersionItemDTO v) => new()
        {
            Numero = v.Numero, Fecha = v.Fecha, Hora = v.Hora, Usuario = v.Usuario,
            Proveedor = v.Proveedor,
            Campo = v.Campos.Count == 1 ? v.Campos[0]
                : v.Campos.Count == 0 ? "Varios"
                : string.Join(", ", v.Campos.Where(c => !c.EndsWith("cascada", StringComparison.Ordinal))),
            Cantidad = v.Cantidad,
            // Los de reversión, marcados "Reversión"; los demás, revertida o vigente.
            Estado = v.Estado == "Reversión" ? "Reversión" : (v.Revertido.HasValue ? "Revertida" : "Vigente"),
            Archivo = v.Archivo, PuedeRevertir = v.PuedeRevertir,
            EsReversion = v.Accion == "REVIERTE", Revierte = v.Revierte, Revertido = v.Revertido,
            Rubro = v.Rubro,
            Suben = v.Suben, Bajan = v.Bajan,
        };
    }
}
