/*
 * Builds the filtered listing of records for the current alias. It returns an empty result when
 * there is no alias, and sets SinEstructura when DisponibleAsync fails. Otherwise it runs
 * MigrarPreciosAsync, narrows the visible records with the filter fields, caps the items at
 * TopeListado, and adds per-type counts and a user list.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Versiones;
using SabioDbContext;

namespace SabioAPI.Services.Versiones;

public sealed partial class VersionesService : ServiceErrorBase, IVersionesService
{
    public async Task<VersionesListadoDTO> ListarAsync(VersionesFiltroDTO filtro, CancellationToken cancellationToken = default)
    {
        var salida = new VersionesListadoDTO();
        var alias = Alias();
        if (string.IsNullOrEmpty(alias))
            return salida;

        await using var migasDb = _dbFactory.CreateDbContext(alias);
        if (!await DisponibleAsync(migasDb, cancellationToken))
        {
            salida.SinEstructura = true;
            return salida;
        }

        await MigrarPreciosAsync(alias!, cancellationToken);

        var vista = await VistaAsync(alias!);

        IQueryable<VersionesModel> consulta =
            VersionesService.Visibles(migasDb.Versiones.AsNoTracking(), vista);
        // Keeps the query as it stands before any filter, so Tipos and Usuarios below count every
        // visible record whatever the filter narrows.
        var consultaActiva = consulta;
        if (!string.IsNullOrWhiteSpace(filtro.Tipo))
        {
            var tipo = filtro.Tipo.Trim().ToUpperInvariant();
            consulta = consulta.Where(v => v.Tipo == tipo);
        }

        if (!string.IsNullOrWhiteSpace(filtro.Origen))
        {
            var origen = filtro.Origen.Trim().ToUpperInvariant();
            consulta = consulta.Where(v => v.Origen == origen);
        }

        if (filtro.Usuario is > 0)
            consulta = consulta.Where(v => v.Usuari == filtro.Usuario);

        if (filtro.Desde.HasValue)
        {
            var desde = filtro.Desde.Value;
            // Both bounds use only the date part, so a Hasta of 5 March keeps records whose Fecha
            // is at or before midnight starting that day.
            consulta = consulta.Where(v => v.Fecha >= desde.Date);
        }

        if (filtro.Hasta.HasValue)
        {
            var hasta = filtro.Hasta.Value;
            consulta = consulta.Where(v => v.Fecha <= hasta.Date);
        }

        if (!string.IsNullOrWhiteSpace(filtro.Texto))
        {
            var texto = filtro.Texto.Trim();
            var arriba = texto.ToUpper();
            // NumberStyles.None accepts digits only, so "#42" or "42" matches Numero 42 or titles
            // containing the text, while "-42" or "4 2" falls to the text search over Titulo,
            // Proveed and Pedido.
            if (int.TryParse(texto.TrimStart('#'), NumberStyles.None, CultureInfo.InvariantCulture, out var nro))
                consulta = consulta.Where(v => v.Numero == nro || v.Titulo.ToUpper().Contains(arriba));
            else
                consulta = consulta.Where(v =>
                    v.Titulo.ToUpper().Contains(arriba)
                    || (v.Proveed != null && v.Proveed.ToUpper().Contains(arriba))
                    || (v.Pedido != null && v.Pedido.ToUpper().Contains(arriba)));
        }

        // +1 para saber si el tope cortó la lista: avisar es mejor que mostrar en silencio
        // que son 300 cuando había más.
        var orden = await consulta.OrderByDescending(v => v.Numero).Take(TopeListado + 1)
            .ToListAsync(cancellationToken);
        // With TopeListado 300, getting 301 rows sets Recortado and removes the last one, which
        // has the lowest Numero, leaving 300.
        salida.Recortado = orden.Count > TopeListado;
        if (salida.Recortado)
            orden.RemoveAt(orden.Count - 1);
        // Extra data is loaded only for the rows that were kept, and Item reads it for each one.
        var datos = await DatosAsync(migasDb, orden, cancellationToken);
        salida.Items = orden.Select(v => Item(v, datos)).ToList();

        salida.Tipos = (await consultaActiva.GroupBy(v => v.Tipo)
                .Select(g => new { Tipo = g.Key, Cantidad = g.Count() })
                .ToListAsync(cancellationToken))
            .Select(t => new VersionTipoDTO
            {
                Tipo = t.Tipo.Trim(),
                Etiqueta = VersionesEtiquetas.Tipo(t.Tipo),
                Cantidad = t.Cantidad,
            })
            .OrderByDescending(t => t.Cantidad)
            .ToList();

        var usuarios = await consultaActiva.Select(v => v.Usuari).Distinct()
            .ToListAsync(cancellationToken);
        var nombres = await NombresDeUsuariosAsync(usuarios, migasDb, cancellationToken);
        salida.Usuarios = usuarios
            .Select(u => new VersionUsuarioDTO
            {
                Numero = u,
                Nombre = nombres.GetValueOrDefault(u, u.ToString(CultureInfo.InvariantCulture)),
            })
            .OrderBy(u => u.Nombre, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        return salida;
    }
}
