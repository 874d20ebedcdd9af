/*
 * Registers as supplier accounts the invoice issuers from the cached readings of this alias and
 * user that are flagged as new or have no account yet. Readings are grouped by the digits of the
 * issuer CUIT. Each group is either omitted with a reason, matched to an existing type-2 account
 * by CUIT, or created through the accounts ABM service, and it lands in one of the three result
 * lists. The chosen account is written into every reading of its group. Then every reading's
 * continuation state is recalculated and the list is saved back to the cache, which an earlier
 * reading step must have filled.
 */
using SabioAPI.Services;
using SabioAPI.RalbeTia;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Cuentas.ABM;
using QuataTia.DTOs.RalbeTia;
using RalbeTia.Sdk.Events;

namespace SabioAPI.Services.Domain;

public sealed partial class CargaFacturaIAService : ServiceErrorBase, ICargaFacturaIAService
{
    public async Task<CargaFacturaAltaProveedoresDTO> AltaProveedoresPendientesAsync(
        string? alias, string? usuario, AgentEventEmitter emitter, CancellationToken ct)
    {
        CargaFacturaAltaProveedoresDTO resultado = new();
        // An empty cache means no reading step has run yet, so the result is returned as a failure
        // with an instruction instead of an empty success.
        List<CargaFacturaLecturaDTO> lecturas = LeerLecturasCache(alias, usuario);
        if (lecturas.Count == 0)
        {
            resultado.Success = false;
            resultado.Error = "Primero hay que leer el comprobante con leer_comprobante.";
            return resultado;
        }

        // Solo las lecturas cuyo proveedor es nuevo o todavía no tiene cuenta.
        IEnumerable<CargaFacturaLecturaDTO> sinProveedor = lecturas
            .Where(l => l.ProveedorNuevo || !(l.CuentaProveedor > 0));
        // The group key is the output of Digitos, and every later check, including the 11-length
        // test and the account lookup, compares against that key.
        List<IGrouping<string, CargaFacturaLecturaDTO>> porEmisor = sinProveedor
            .GroupBy(l => Digitos(l.CuitEmisor))
            .ToList();
        if (porEmisor.Count == 0)
        {
            // Nothing is pending here, so the step is not opened, the database is not queried, and
            // the cache is neither recalculated nor saved again.
            return resultado;
        }

        // Disposing the step at the end of this block closes it on every path through the loop,
        // including the continue branches and exceptions.
        await using (await PasoAsync(
            emitter,
            id: "carga_alta_prov",
            descripcion: "Dando de alta el proveedor que no estaba",
            ct: ct))
        {
            await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
            // The company with the lowest Numero is treated as the own company. If none exists,
            // its CUIT digits come from null, the locality falls back to 1 and the postal code is
            // null.
            var empresa = await db.Empresas
                .AsNoTracking()
                .OrderBy(e => e.Numero)
                .Select(e => new { e.Cuit, e.Nombre, e.Denomi, e.Locali, e.Codpos })
                .FirstOrDefaultAsync(ct);
            string cuitEmpresaDig = Digitos(empresa?.Cuit);
            // Se usa la localidad de la empresa; si la empresa no tiene, 1.
            int localiEmisor = empresa is { Locali: > 0 }
                ? empresa.Locali.Value
                : 1;
            string? codpostal = empresa?.Codpos?.Trim();
            // Existing supplier accounts are loaded once, and the lookup below runs in memory on
            // Digitos of each stored CUIT, so stored formatting does not affect the match.
            var existentes = await db.Cuentas
                .AsNoTracking()
                .Where(c => c.Tipo == 2 && c.Cuit != null)
                .Select(c => new { c.Numint, c.Nombre, c.Cuit })
                .ToListAsync(ct);

            foreach (IGrouping<string, CargaFacturaLecturaDTO> grupo in porEmisor)
            {
                string cuitDig = grupo.Key;
                // Se toma la primera lectura que traiga razón social; si ninguna, la primera.
                CargaFacturaLecturaDTO lectura = grupo.FirstOrDefault(l =>
                    !string.IsNullOrWhiteSpace(l.RazonEmisor))
                    ?? grupo.First();
                string razon = RecortarNombreCuenta(lectura.RazonEmisor);
                string cuitConGuiones = FormatearCuit(cuitDig);
                // The checks run in a fixed order of length, own CUIT, check digit and addressee,
                // so a 10-digit key is reported as missing before its check digit is ever tested.
                if (cuitDig.Length != 11)
                {
                    resultado.Omitidos.Add(ItemAlta(cuitConGuiones, razon, 0,
                        "Falta el CUIT del emisor (11 dígitos)."));
                    continue;
                }
                // An issuer equal to the company means the company issued the document, so
                // creating a supplier for it would be wrong.
                if (cuitDig == cuitEmpresaDig)
                {
                    resultado.Omitidos.Add(ItemAlta(cuitConGuiones, razon, 0,
                        "El CUIT es el de la empresa: es una venta."));
                    continue;
                }
                if (!CuitConDigitoValido(cuitDig))
                {
                    // Con un dígito verificador inválido no se da de alta: se carga a mano.
                    resultado.Omitidos.Add(ItemAlta(cuitConGuiones, razon, 0,
                        "El CUIT leído no es válido (dígito verificador): revisalo en el papel y cargalo a mano."));
                    continue;
                }
                // Destinatario en TODAS las hojas: si ninguna está emitida a la empresa,
                // el emisor es tercero.
                if (!grupo.Any(l => l.EmitidoALaEmpresa))
                {
                    resultado.Omitidos.Add(ItemAlta(cuitConGuiones, razon, 0,
                        string.IsNullOrWhiteSpace(lectura.MotivoDestinatario)
                            ? "No está emitido a la empresa."
                            : lectura.MotivoDestinatario));
                    continue;
                }
                // Si la razón leída es la de la propia empresa, no sirve como nombre del proveedor.
                if (TextoContieneRazon(razon, empresa?.Nombre, empresa?.Denomi))
                {
                    // Clearing the name sends new accounts to the fallback name and passes an
                    // empty name when completing an existing account.
                    razon = string.Empty;
                }
                // Sin razón legible, "Proveedor <cuit>" como último recurso.
                string nombre = razon;
                if (string.IsNullOrWhiteSpace(nombre) || EsNombreProvisorio(nombre))
                {
                    nombre = RecortarNombreCuenta($"Proveedor {cuitConGuiones}");
                }
                // Lookup por CUIT: la cuenta puede llamarse distinto al emisor; lo que
                // importa es que es la misma empresa.
                var encontradaPorCuit = existentes.FirstOrDefault(c =>
                    Digitos(c.Cuit) == cuitDig);
                if (encontradaPorCuit != null)
                {
                    // An existing account is reused instead of created, and its name may be
                    // replaced when it is still provisional.
                    string nombreReal = await CompletarNombreSiEsProvisorioAsync(
                        encontradaPorCuit.Numint, encontradaPorCuit.Nombre, razon, lectura);
                    AplicarProveedorALecturas(grupo, encontradaPorCuit.Numint, nombreReal);
                    resultado.YaExistian.Add(ItemAlta(cuitConGuiones, nombreReal,
                        encontradaPorCuit.Numint,
                        EsNombreProvisorio(encontradaPorCuit.Nombre) && !EsNombreProvisorio(nombreReal)
                            ? "Ya estaba; le puse el nombre del papel."
                            : "Ya estaba en CUENTAS."));
                    continue;
                }
                // The use case code falls back to "IACARGAFAC" when the capability code does not
                // resolve.
                CuentaABMResponseDTO respuesta = await _cuentas.GrabarABMAsync(new CuentaABMGrabarRequestDTO
                {
                    Estado = "A",
                    UseCaseCodigo = RalbeTiaCapabilityCodes.Resolver("agent.carga.facturas")?.Codigo
                        ?? "IACARGAFAC",
                    Cuenta = ArmarAltaProveedor(cuitConGuiones, nombre, lectura.Letra, localiEmisor, codpostal, lectura)
                });
                // A missing or non-positive generated number counts as a failure even when Success
                // is true. The reason is taken from the error detail, then the message, then a
                // generic text.
                if (!respuesta.Success || respuesta.NumIntGenerado is null or <= 0)
                {
                    resultado.Omitidos.Add(ItemAlta(cuitConGuiones, nombre, 0,
                        respuesta.Error?.Detail ?? respuesta.Mensaje ?? "No se pudo dar de alta el proveedor."));
                    continue;
                }

                int numintNuevo = respuesta.NumIntGenerado.Value;
                // The address is saved only after the account number exists, and before the
                // readings are pointed at the new account.
                await IntentarGrabarDomicilioEmisorAsync(numintNuevo, lectura, localiEmisor, codpostal);
                AplicarProveedorALecturas(grupo, numintNuevo, nombre);
                resultado.Creados.Add(ItemAlta(cuitConGuiones, nombre, numintNuevo, "Creado."));
            }
        }

        // The loop covers all cached readings, not only the pending ones, so readings that already
        // had a supplier also get their state refreshed.
        foreach (CargaFacturaLecturaDTO lectura in lecturas)
        {
            RecalcularPuedeContinuar(lectura);
        }

        GuardarLecturas(alias, usuario, lecturas);
        return resultado;
    }
}
