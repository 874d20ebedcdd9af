/*
 * Creates the new articles that a price-list proposal asks for, after checking create permission
 * through _abm. If any group is flagged as a new subrubro, it first rebuilds the
 * IMPORT_CodigosInternos view. It then writes the articles in batches through GrabarTandaAsync,
 * sharing one LoteEstado across all batches. Saved rows are marked as registered, and the catalog
 * version left in that state decides whether TitularAltasAsync runs.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Helpers;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace SabioAPI.Services.Domain
{
    public sealed partial class ImportacionesListaService : ServiceErrorBase
    {
        private async Task<CreacionNuevos> CrearNuevos(string @alias, ListaPreciosPropuestaDTO dto, short usuari, CancellationToken ct)
        {
            CreacionNuevos result = new();
            // With nothing to create, the permission check and all writes are skipped and an empty
            // result is returned.
            List<(ListaPreciosFilaDTO fila, ListaPreciosGrupoDTO grupo)> nuevos = NuevosACrear(dto);
            if (nuevos.Count == 0)
                return result;
            // Si el llamador no tiene permiso de alta, no se crea ni se
            // escribe nada.
            string? permisoError = await _abm.SinPermisoAltaAsync();
            if (permisoError != null)
            {
                result.Error = $"{permisoError} No se creó ni se escribió nada.";
                return result;
            }
            LoteEstado estado = new();
            List<ListaPreciosGrupoDTO> subrubros = nuevos.Select(x => x.grupo)
                .Distinct().Where(g => g.SubrubroNuevo).ToList();
            // Una tabla subrubro nueva refresca el mapa de códigos
            // (IMPORT_CodigosInternos) antes de alzar las filas.
            if (subrubros.Count > 0)
            {
                await using var dbm = _dbFactory.CreateDbContext(alias);
                // The raw SQL runs inside the execution strategy so the provider's retry policy
                // applies. DISTINCT ON with ORDER BY referencia, codigo keeps the lowest codigo
                // per referencia. For example, codigo "A123BCDEF" gives "A" + "BCDEF" + "EF" =
                // "ABCDEFEF".
                await dbm.Database.CreateExecutionStrategy().ExecuteAsync(() => dbm.Database.ExecuteSqlRawAsync(
                    "CREATE OR REPLACE VIEW IMPORT_CodigosInternos AS " +
                    "SELECT DISTINCT ON (referencia) referencia, " +
                    "CONCAT(LEFT(codigo,1),SUBSTRING(codigo FROM 5),RIGHT(codigo,2)) AS equivalente_guionado " +
                    "FROM oc WHERE codigo IS NOT NULL AND LENGTH(TRIM(codigo))>=4 AND referencia IS NOT NULL " +
                    "ORDER BY referencia, codigo", ct));
                // The flags are cleared on the same group objects the rows point to.
                foreach (var g in subrubros)
                    g.SubrubroNuevo = false;
                result.Tablas = subrubros.Count;
            }

            // A null or blank CampoDestino becomes "", which falls to the default case and writes
            // Cosrep.
            string campo = (dto.CampoDestino ?? "").Trim().ToUpperInvariant();
            // Batches hold AltasPorTanda rows each; if it were 50, 120 rows would go as 50, 50 and
            // 20.
            for (int i = 0; i < nuevos.Count; i += AltasPorTanda)
            {
                var tanda = nuevos.Skip(i).Take(AltasPorTanda).ToList();
                var filas = tanda.Select(x => new ArticuloLoteFila(
                    x.fila.CodigoNuevo!,
                    x.grupo.Molde,
                    ficha =>
                    {
                        ficha.Descri = x.fila.Descripcion;
                        // A null number keeps the value the Molde template already gives.
                        ficha.Subrub = x.grupo.SubrubroNumero ?? ficha.Subrub;
                        ficha.Rubro = x.grupo.RubroNumero ?? ficha.Rubro;
                        // GERENCIA, and any other unlisted field, writes 0 into Cosrep; a missing
                        // Despues also writes 0.
                        decimal precio = campo != "GERENCIA" ? (x.fila.Despues ?? 0m) : 0;
                        switch (campo)
                        {
                            case "PRELIS": ficha.Prelis = precio; break;
                            case "BONIFI": ficha.Bonifi = precio; break;
                            case "PORUTI": ficha.Poruti = precio; break;
                            default: ficha.Cosrep = precio; break;
                        }
                    })).ToList();
                // The same estado goes to every batch, so the state from earlier batches carries
                // into later ones.
                LoteResultado tandaResult = await _abm.GrabarTandaAsync(filas, estado, ct);
                if (tandaResult.Error != null)
                {
                    result.Error = tandaResult.Error;
                    // An error stops the remaining batches, but counts and failures from earlier
                    // batches stay in the result.
                    break;
                }
                result.Creados += tandaResult.Grabados.Count;
                result.Fallas.AddRange(tandaResult.Fallas);
                // Codes are matched case-insensitively when deciding which rows were saved.
                var grabados = tandaResult.Grabados.ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Sólo las filas que la escritura grabó toman el código como
                // registrado.
                foreach ((ListaPreciosFilaDTO fila, _) in tanda.Where(x => grabados.Contains(x.fila.CodigoNuevo!)))
                {
                    fila.CodigoInterno = fila.CodigoNuevo;
                    fila.Descripcion = "Creado";
                }
            }
            // Las altas suben la versión del catálogo: se titula la nueva
            // propuesta sobre la versión resultante. Si nada de lo creado
            // quedó grabado, la versión no cambió y no hay propuesta que
            // rehacer.
            result.Version = estado.Version;
            if (result.Version is int version)
                await TitularAltasAsync(alias, version, dto, result, ct);
            return result;
        }
    }
}
