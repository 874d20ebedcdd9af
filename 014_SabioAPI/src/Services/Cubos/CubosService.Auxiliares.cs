/*
 * Deletes a cube and everything tied to its designs inside one database transaction, and defines
 * small helper classes whose fields carry the values their predicate and projection methods need.
 * EliminarCuboAsync checks the cube parameter, then, for each design, removes or hides its
 * direct-access use case, removes its scheduled-send parameter and removes the design row. It then
 * removes the meta and cube parameters and saves. NormalizadorLayout checks and rewrites pivot
 * layout parts against a CuboEsquema, remapping measure indexes through its posicion array. Each
 * helper's fields must be set before its methods are called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Cubos;
using SabioDbContext;

namespace SabioAPI.Services.Cubos
{
    public sealed partial class CubosService : ServiceErrorBase, ICubosService
    {
        /// <summary>
        /// Returns the trimmed cube description (or the code when it has none) and the number of
        /// accesses that were hidden rather than deleted. It also updates the counters in dto in
        /// place.
        /// </summary>
        private async Task<(string Meta, int Accesos)> EliminarCuboAsync(SabioDbContext.SabioDbContext db, string cod, CuboEliminadoDTO dto)
        {
            // The removals below either all commit together or none do, because disposing an
            // uncommitted transaction rolls it back.
            await using var tx = await db.Database.BeginTransactionAsync();
            var parametro = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == cod);
            // A missing parameter and a code without the cube prefix (compared case-insensitively)
            // both raise the same "no longer exists" error.
            if (parametro == null || !cod.StartsWith(PrefijoCubo, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"El cubo {cod} ya no existe: puede que otro usuario lo haya eliminado.");

            var codigoMeta = CodigoMeta(cod);
            var parametroMeta = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == codigoMeta);
            var diseños = await db.Detcubos.Where(d => d.Cubo == cod).ToListAsync();

            var eliminados = 0;
            foreach (var diseño in diseños)
            {
                var codigoAcceso = CodigoAcceso(diseño.Numero);
                var acceso = await db.Usecase.FirstOrDefaultAsync(u => u.Codigo == codigoAcceso);
                if (acceso != null)
                {
                    dto.Accesos++;
                    // An access whose code appears in any log row is only hidden and counted in
                    // eliminados, so those log rows still refer to a row. Otherwise it is deleted.
                    // Example: three designs, two with accesses, one of them logged, gives
                    // dto.Accesos += 2 and a returned count of 1.
                    var compartido = await db.Logs.AnyAsync(l => l.Casous == codigoAcceso);
                    if (compartido)
                    {
                        acceso.Oculta = true;
                        eliminados++;
                    }
                    else
                    {
                        db.Usecase.Remove(acceso);
                    }
                }

                var codigoEnvio = CodigoEnvio(diseño.Numero);
                var dossier = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == codigoEnvio);
                if (dossier != null)
                {
                    db.Parametros.Remove(dossier);
                    dto.Envios++;
                }

                db.Detcubos.Remove(diseño);
            }

            // Disenos is overwritten with the design count, while Accesos and Envios are
            // incremented on top of whatever dto already held.
            dto.Disenos = diseños.Count;
            if (parametroMeta != null) db.Parametros.Remove(parametroMeta);
            // The description is read before the parameter is removed.
            var meta = (parametro.Descri ?? cod).Trim();

            db.Parametros.Remove(parametro);
            // Changes are flushed inside the transaction, and only then committed.
            await db.SaveChangesAsync();
            await tx.CommitAsync();
            return (meta, eliminados);
        }

        /// <summary>
        /// Indexing throws ArgumentOutOfRangeException when a row has fewer than i + 1 columns.
        /// </summary>
        private sealed class SelectorColumna
        {
            public int i;
            public string Valor(List<string> f) { return (f[i]); }
        }

        private sealed class FiltroClave
        {
            public string clave;
            /// <summary>
            /// Uses ordinal, case-sensitive string equality between the converted Memo1 key and
            /// clave.
            /// </summary>
            public bool Coincide(ParametrosModel p) { return (CubosService.ClaveSql(p.Memo1) == clave); }
        }

        /// <summary>
        /// Resumen trims Cubo and Nombre, so a null value in either throws. conAcceso and envios
        /// must be non-null sets of access and send codes.
        /// </summary>
        private sealed class ResumenDisenos
        {
            public CubosService.Contexto ctx;
            public List<string> codigos;
            public int vista;
            public HashSet<string> conAcceso;
            public HashSet<string> envios;
            public bool EsCuboFijo(CuboResumenDTO c)
            { return (c.Codigo == ctx.CuboFijo); }

            public bool EsVista(DetcubosModel d)
            { return (d.Numero == vista); }

            public CuboDisenoResumenDTO Resumen(DetcubosModel d)
            { 
                return (new CuboDisenoResumenDTO{ Numero = d.Numero, Cubo = d.Cubo.Trim(), Nombre = d.Nombre.Trim(), TieneAccesoDirecto = conAcceso.Contains(CubosService.CodigoAcceso(d.Numero)), EnvioProgramado = envios.Contains(CubosService.CodigoEnvio(d.Numero)) }); 
            }
        }

        /// <summary>
        /// Posicion reads a member's order from nivel.Orden, and Miembro pairs its label with
        /// cuenta[c]. The index c must be valid in all three arrays.
        /// </summary>
        private sealed class MiembrosNivel
        {
            public CuboNivel nivel;
            public int[] cuenta;
            public int Posicion(int c) { return (nivel.Orden[c]); }

            public CuboMiembroDTO Miembro(int c)
            { return (new CuboMiembroDTO{ Valor = nivel.Etiquetas[c], Filas = cuenta[c] }); }
        }

        private sealed class VistaSeleccionada
        {
            public string codigo;
            public int? vista;
        }

        private sealed class CalculoPivot
        {
            public CuboDatos datos;
            public CuboEsquema esquema;
            public PivotLayoutDTO layout;
            public DateTime? desde;
            public DateTime? hasta;
            public CuboDatos anteriores;
            public string codigo;

            public PivotResultadoDTO Calcular()
            {
                // Both dates are first reduced with Dia. When the layout asks for the previous
                // year, the result is passed with anteriores and the same two limits to
                // CompararConAnioAnterior before being returned.
                PivotResultadoDTO resultado = new PivotMotor(datos, esquema, layout, 240000, 1500000, CubosService.Dia(desde), CubosService.Dia(hasta)).Calcular();
                if (CubosService.UsaAnioAnterior(layout))
                {
                    CubosService.CompararConAnioAnterior(resultado, anteriores, layout, CubosService.Dia(desde), CubosService.Dia(hasta), 240000, 1500000, esquema.Config);
                }
                return resultado;
            }

            /// <summary>
            /// NivelesFila and NivelesColumna compute the same value: the level count of field c.
            /// </summary>
            public int NivelesFila(string c)
            {
                return esquema.NivelesDe(c).Count;
            }

            public int NivelesColumna(string c)
            {
                return esquema.NivelesDe(c).Count;
            }

            public bool EsCubo(CuboResumenDTO c)
            {
                return c.Codigo == codigo;
            }
        }

        /// <summary>
        /// usados is shared across calls, so an id accepted in one list is dropped from every later
        /// list that uses the same instance.
        /// </summary>
        private sealed class NormalizadorLayout
        {
            public CuboEsquema esquema;
            public HashSet<string> usados;
            public int?[] posicion;
            public int nivelesFilas;

            public List<string> CanonicosSinRepetir(List<string> ids)
            {
                // Ids with no canonical form are dropped, and HashSet.Add returning false skips
                // repeats. Example: x, y, x with an empty usados yields x, y.
                return (from id in ids.Select(esquema.Canonico)
                    where id != null && usados.Add(id)
                    select id).ToList();
            }

            public int? NuevaPosicion(int vieja)
            {
                // Negative or out-of-range old indexes give null, the same as a measure with no
                // new position.
                if (vieja < 0 || vieja >= posicion.Length)
                {
                    return null;
                }
                return posicion[vieja];
            }

            public int NumeroNiveles(string id)
            {
                // A field unknown to the schema counts as one level.
                return esquema.Campo(id)?.Niveles.Count ?? 1;
            }

            public bool TopNValido(PivotTopNDTO t)
            {
                // Valid only when the level lies in [0, nivelesFilas) and its measure still maps
                // to a position. A null entry is invalid.
                if (t != null && t.Nivel >= 0 && t.Nivel < nivelesFilas)
                {
                    return NuevaPosicion(t.Medida).HasValue;
                }
                return false;
            }

            public PivotTopNDTO NormalizarTopN(PivotTopNDTO t)
            {
                // Expects TopNValido to have passed, otherwise .Value throws. Cantidad is clamped,
                // so 0 becomes 1 and 5000 becomes 1000.
                return new PivotTopNDTO
                {
                    Nivel = t.Nivel,
                    Cantidad = Math.Clamp(t.Cantidad, 1, 1000),
                    Menores = t.Menores,
                    Medida = NuevaPosicion(t.Medida).Value,
                    AgruparResto = t.AgruparResto
                };
            }

            public bool FormatoValido(PivotFormatoCondicionalDTO f)
            {
                if (f != null)
                {
                    if (NuevaPosicion(f.Medida).HasValue)
                    {
                        // Also rejects Tipo values that are not members of PivotTipoFormato.
                        return Enum.IsDefined(typeof(PivotTipoFormato), f.Tipo);
                    }
                    return false;
                }
                return false;
            }

            public PivotFormatoCondicionalDTO NormalizarFormato(PivotFormatoCondicionalDTO f)
            {
                return new PivotFormatoCondicionalDTO
                {
                    Medida = NuevaPosicion(f.Medida).Value,
                    Tipo = f.Tipo,
                    Bajo = f.Bajo is double bajo && double.IsFinite(bajo) ? (double?)bajo : null,
                    Alto = f.Alto is double alto && double.IsFinite(alto) ? (double?)alto : null,
                    MayorEsMejor = f.MayorEsMejor
                };
            }

            public bool FiltroValido(PivotFiltroDTO f)
            {
                // f itself must not be null. Fields with a canonical id but no schema entry are
                // accepted, and measure fields are rejected.
                string text = esquema.Canonico(f.Campo);
                if (text != null)
                {
                    CuboCampoDTO cuboCampoDTO = esquema.Campo(text);
                    if (cuboCampoDTO == null)
                    {
                        return true;
                    }
                    return cuboCampoDTO.Tipo != CuboTipoCampo.Medida;
                }
                return false;
            }

            public PivotFiltroDTO NormalizarFiltro(PivotFiltroDTO f)
            {
                // A null Valores list becomes empty. Null values are removed, and values differing
                // only by case collapse into one.
                return new PivotFiltroDTO
                {
                    Campo = esquema.Canonico(f.Campo),
                    Excluir = f.Excluir,
                    Valores = (from v in f.Valores ?? new List<string>()
                        where v != null
                        select v).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                };
            }
        }
    }
}
