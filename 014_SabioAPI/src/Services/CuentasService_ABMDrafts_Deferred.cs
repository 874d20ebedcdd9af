/*
 * Gathers what a quick account-creation form needs for one company: the account types the user may
 * create, a suggested type, the next free number per type, fiscal VAT categories, shared lookups,
 * two permission flags and whether an AFIP certificate is loaded. The company alias from the JWT
 * selects the database context. Problems are reported through Success and Error on the returned
 * DTO instead of being thrown.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs;
using QuataTia.DTOs.Cuentas;
using QuataTia.DTOs.Cuentas.ABM;
using SabioDbContext;
using System.Text.Json;

namespace SabioAPI.Services
{
    public partial class CuentasService
    {
        /// <summary>
        /// Datos para el alta rápida: tipos de cuenta permitidos y próximos números por tipo.
        /// </summary>
        public async Task<CuentaAltaRapidaDatosDTO> ObtenerDatosAltaRapidaAsync(short tipcue)
        {
            var datos = new CuentaAltaRapidaDatosDTO();

            var alias = TryGetAliasFromJwt();
            // Without an alias no company database can be chosen, so the method returns before
            // opening any context.
            if (string.IsNullOrEmpty(alias))
            {
                datos.Success = false;
                datos.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return datos;
            }

            try
            {
                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                // Tipos de cuenta (tabla tipocuenta) que el usuario puede dar de alta en este momento.
                var lookups = await db.Tipocuenta.AsNoTracking().OrderBy(t => t.Numero)
                    .Select(t => new { t.Numero, t.Nombre, Deudor = t.Esdeud == true }).ToListAsync();
                // Only types numbered below PROVEEDOR_OTROS_PAISES are offered, and each one is
                // checked one at a time against the same context.
                foreach (var t in lookups.Where(t => t.Numero < ConceptoTipoCuenta.PROVEEDOR_OTROS_PAISES))
                {
                    if (await PuedeDarDeAltaAsync(db, alias, t.Numero))
                        datos.Tipos.Add(new CuentaABMLookupItemDTO { Numero = t.Numero, Nombre = (t.Nombre ?? "").Trim(), EsDeudor = t.Deudor });
                }

                // An empty list means the user may create none of these types, so nothing further
                // is loaded.
                if (datos.Tipos.Count == 0)
                {
                    datos.Success = false;
                    datos.Error = CreateParameterError("Su usuario no puede dar de alta cuentas de este tipo.");
                    return datos;
                }

                // Tipo sugerido: el solicitado si es permitido, si no el que corresponde, si no el primero.
                var preferido = tipcue > 0 ? tipcue : (tipcue == -3 ? (short)2 : (short)1);
                // A positive tipcue is kept as it is, -3 maps to type 2, and any other value maps
                // to type 1. For example, tipcue = -3 suggests 2 if type 2 is allowed; otherwise
                // it suggests the first allowed type in Numero order.
                datos.TipoSugerido = datos.Tipos.Any(x => x.Numero == preferido) ? preferido : (short)datos.Tipos[0].Numero;

                // Próximo número por tipo permitido: el mayor número existente + 1.
                var numerosTipos = datos.Tipos.Select(t => (short)t.Numero).ToList();
                // A single grouped query returns the highest existing number for every allowed
                // type.
                var maximosPorTipo = await db.Cuentas.AsNoTracking()
                    .Where(c => numerosTipos.Contains(c.Tipo))
                    .GroupBy(c => c.Tipo)
                    .Select(g => new { Tipo = g.Key, Maximo = g.Max(c => c.Numero) })
                    .ToListAsync();

                foreach (var tipo in numerosTipos)
                {
                    // A type with no accounts starts at 1. If the highest existing number is 120,
                    // the next one is 121.
                    datos.ProximosNumeros[tipo] = (maximosPorTipo.FirstOrDefault(m => m.Tipo == tipo)?.Maximo ?? 0) + 1;
                }

                // Tipos de IVA fiscal (tabla regiva) para el combo del alta rápida.
                var regiva = await db.Regiva.AsNoTracking().OrderBy(r => r.Numero)
                    .Select(r => new CuentaAltaRapidaRegIvaDTO
                    {
                        Numero = r.Numero,
                        Nombre = r.Nombre,
                        CodigoAfip = r.Codiva ?? (short)0,
                        IdentiPorDefecto = r.Identi ?? (short)0
                    }).ToListAsync();
                datos.RegIva = regiva;
                // Names are trimmed in memory after loading, and null names become empty strings.
                foreach (var r in datos.RegIva)
                {
                    r.Nombre = (r.Nombre ?? "").Trim();
                }

                datos.Lookups = await ObtenerLookupsABMAsync();
                datos.PuedeDuplicarCuit = await _sistemaConfigService.TienePermisoAsync(alias, "DUPLICUIT");
                datos.PuedeCargarLimite = await _sistemaConfigService.TienePermisoAsync(alias, "MODILIMITE");

                // Certificado de AFIP cargado (para ofrecer consultar el CUIT al completar el alta).
                var parametrosAlta = await _sistemaConfigService.GetParametrosAsync(alias);
                // This is true only when a CAECERT parameter exists and its Memo1 is not blank.
                datos.ConsultaArca = parametrosAlta.TryGetValue("CAECERT", out var tokenArcaAlt) && !string.IsNullOrWhiteSpace(tokenArcaAlt.Memo1);
            }
            catch (Exception ex)
            {
                // Any fields filled before the exception stay in datos, but Success is false and
                // the error carries code 500.
                MyLogger.logger.Error(ex, "Error en ObtenerDatosAltaRapidaAsync");
                datos.Success = false;
                datos.Error = CreateGenericError("No se pudieron leer los datos para el alta.", ex, 500);
            }

            return datos;
        }
    }
}
