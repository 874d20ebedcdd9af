/*
 * Registers suppliers in bulk from the invoice files in the current user's company document
 * folder. ProcesarCarpetaAsync resolves the company from the user's session and opens its document
 * storage. It then walks the valid files in file-name order, reads each one, and ensures a
 * supplier account exists for the issuer's CUIT. Progress goes to the emitter as each file is
 * handled. Per-file counters and entries are gathered into a CargaFacturaAltaProveedoresDTO, and
 * cancellation stops the whole batch.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Microsoft.SemanticKernel;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using RalbeTia.Sdk.Events;
using QuataTia.DTOs.RalbeTia;
using QuataTia.DTOs.Cuentas.ABM;
using SabioDbContext;
using Serilog;
using DateTime = System.DateTime;
using Math = System.Math;

namespace SabioAPI.Services.Domain;

public sealed partial class CargaFacturaIAService(
    IComprobantesAgentService comprobantes,
    IAgentLLM llm,
    IAgentConfigService config,
    IAgentConnectorRegistry connectors,
    IClienteSessionService clientesSesion,
    ICuentaQueryService cuentaQueryService,
    ICuentaAltaService cuentaAltaService,
    ISessionManager sessionManager,
    AgentTraceWriter trace,
    IMomentosService momentos,
    IVisorDocumentalService visor,
    ITablasEntidadesService tablasEntidades,
    IChartOfAccountsService cuentasService,
    IOptions<SemanticKernelOptions> opcionesModelo) : ServiceErrorBase, ICargaFacturaIAService
{
    /// <summary>
    /// The company comes from the user's session, not from alias. alias only appears in the log and
    /// in the rejection response.
    /// </summary>
    public async Task<CargaFacturaAltaProveedoresDTO> ProcesarCarpetaAsync(string? alias, string usuario,
        AgentEventEmitter emitter, CancellationToken ct)
    {
        // The pattern needs both a session and a company. If either is null, the method returns Ok
        // = false before any storage is opened.
        if (sessionManager.Get(usuario) is not { } sesion || sesion.Empresa() is not { } empresa)
        {
            Log.Information("[CargaFacturaIA] Alta masiva de proveedores rechazada porque no hay sesion operativa para el usuario.");
            return new CargaFacturaAltaProveedoresDTO
            {
                Ok = false,
                Empresa = alias ?? "-",
                Carpeta = "-",
                Mensaje = "No se encontró la sesión operativa del usuario."
            };
        }

        Log.Information(
            "[CargaFacturaIA] ALTA MASIVA DE PROVEEDORES inicio. usuario={Usuario}, empresa={IdEmpresa}, aliasSolicitado={Alias}",
            usuario, empresa.Idempresa, alias);

        // await using disposes the storage on every exit path, including the early return below. A
        // null storage is allowed here and simply skips disposal.
        await using RalbeTia.Sdk.Storage.IDocumentStorage? carpeta = await DocumentosEmpresa(empresa.Idempresa);
        Log.Information(
            "[CargaFacturaIA] Alta masiva de proveedores: carpeta resuelta. usuario={Usuario}, empresa={IdEmpresa}, carpeta={Carpeta}",
            usuario, empresa.Idempresa, carpeta?.RootPath);

        // A storage whose RootPath is missing on disk is rejected in the same way as a null
        // storage.
        if (carpeta is null || !Directory.Exists(carpeta.RootPath))
        {
            return new CargaFacturaAltaProveedoresDTO
            {
                Ok = false,
                Empresa = PrefijoAlias(empresa.Idempresa),
                Carpeta = carpeta?.RootPath ?? "-",
                Mensaje = "No encontré la carpeta de documentos de esa empresa."
            };
        }

        Log.Information(
            "[CargaFacturaIA] Alta masiva de proveedores: procesando carpeta existente. carpeta={Carpeta}",
            carpeta.RootPath);

        // The file list is built into an array once. Its Length then drives both the progress
        // total and the final TotalComprobantes.
        string[] archivos = [.. Directory.EnumerateFiles(carpeta.RootPath)
            .Where(ArchivoValido)
            .OrderBy(Path.GetFileName)];

        Log.Information(
            "[CargaFacturaIA] Alta masiva de proveedores: archivos encontrados. carpeta={Carpeta}, cantidadValidos={CantidadValidos}",
            carpeta.RootPath, archivos.Length);

        // Every outcome raises one counter: analizados when the supplier call returns,
        // sinProveedor when no CUIT was read, and fallidos on any other exception.
        int analizados = 0;
        int sinProveedor = 0;
        int fallidos = 0;
        var comprobantesProcesados = new List<CargaFacturaComprobanteProcesadoDTO>();

        emitter.Phase($"Revisando {archivos.Length:N0} comprobante(es).");

        for (int i = 0; i < archivos.Length; i++)
        {
            // Cancellation is checked between files, so a file already in progress runs to
            // completion first.
            ct.ThrowIfCancellationRequested();
            string archivo = archivos[i];
            string nombre = Path.GetFileName(archivo);
            // Progress is 1-based. For example, the first of 5 files reports 1/5.
            emitter.Progress(i + 1, archivos.Length, $"Analizando {nombre}", actual: nombre);

            try
            {
                (CargaFacturaLecturaDTO lectura, CargaFacturaPlanDTO plan) =
                    await LeerYPlanificarAsync(archivo, null, ct);

                string estado;
                CargaFacturaComprobanteProcesadoDTO? comprobanteProcesado;

                // A blank or whitespace CUIT skips the supplier call entirely. The file is counted
                // as sinProveedor, not as a failure.
                if (string.IsNullOrWhiteSpace(lectura.CuitEmisor))
                {
                    sinProveedor++;
                    estado = "SinProveedorOCR";
                    comprobanteProcesado = null;
                    Log.Information(
                        "[CargaFacturaIA] Alta masiva de proveedores: comprobante sin proveedor detectado. archivo={Archivo}, razonSocial={RazonSocial}",
                        nombre, lectura.RazonSocialEmisor);
                }
                else
                {
                    (string alta, int cuentaId, string codigo) =
                        await clientesSesion.GarantizarProveedorPorCuitAltaAbvtAsync(
                            empresa.Idempresa, lectura.CuitEmisor!,
                            lectura.RazonSocialEmisor ?? lectura.CuitEmisor!,
                            a => emitter.Status(QuataTia.DTOs.Sabio.EstadosAgentes.PreparandoCuenta,
                                "Guardando al proveedor nuevo en la base de datos..."),
                            ct);
                    // This counts only after GarantizarProveedorPorCuitAltaAbvtAsync returns, so a
                    // throwing call lands in fallidos instead.
                    analizados++;
                    // Only the exact value "Existente" is kept as it is. Any other alta result is
                    // recorded as "AltaAbvtOk".
                    estado = alta == "Existente" ? "Existente" : "AltaAbvtOk";

                    Log.Information(
                        "[CargaFacturaIA] Alta masiva de proveedores: proveedor analizado. archivo={Archivo}, accion={Accion}, cuitEmisor={Cuit}, razonSocial={RazonSocial}",
                        nombre, alta, lectura.CuitEmisor, lectura.RazonSocialEmisor);

                    // A cuentaId of 0 or less becomes null, and a blank codigo becomes null. The
                    // name falls back to the CUIT when no business name was read.
                    comprobanteProcesado = new CargaFacturaComprobanteProcesadoDTO
                    {
                        Archivo = nombre,
                        CuentaId = cuentaId > 0 ? cuentaId : null,
                        Codigo = string.IsNullOrWhiteSpace(codigo) ? null : codigo,
                        Denominacion = lectura.RazonSocialEmisor ?? lectura.CuitEmisor,
                        Cuit = lectura.CuitEmisor
                    };
                }

                // Files without a CUIT still get an entry, which holds only the file name.
                comprobantesProcesados.Add(comprobanteProcesado ?? new CargaFacturaComprobanteProcesadoDTO
                {
                    Archivo = nombre
                });
                Log.Information(
                    "[CargaFacturaIA] Alta masiva de proveedores: comprobante procesado. archivo={Archivo}, resultado={Resultado}, cuitEmisor={Cuit}",
                    nombre, estado, lectura.CuitEmisor);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it ends the batch instead of being counted as a
                // failed file.
                throw;
            }
            catch (Exception e)
            {
                // Any other error counts the file as failed and records an entry with just its
                // name. The loop then moves on to the next file.
                fallidos++;
                comprobantesProcesados.Add(new CargaFacturaComprobanteProcesadoDTO
                {
                    Archivo = nombre
                });
                Log.Warning(e, "[CargaFacturaIA] No pude procesar {Archivo}", nombre);
                Log.Information(
                    "[CargaFacturaIA] Alta masiva de proveedores: comprobante fallido. archivo={Archivo}",
                    nombre);
            }
        }

        string prefijo = empresa.Idempresa;
        int total = archivos.Length;
        // Example: total 10, analizados 7, sinProveedor 2, fallidos 1 gives "Procesé 10
        // comprobante(es): 7 proveedor(es) guardado(s), 2 sin proveedor reconocible y 1 con
        // error." With no errors, the text ends after "reconocible." instead.
        string mensaje = fallidos == 0 && sinProveedor == 0 && total > 0
            ? $"Procesé {total:N0} comprobante(es): {analizados:N0} proveedor(es) guardado(s)."
            : $"Procesé {total:N0} comprobante(es): {analizados:N0} proveedor(es) guardado(s), {sinProveedor:N0} sin proveedor reconocible" +
              (fallidos > 0 ? $" y {fallidos:N0} con error." : ".");
        // This overrides the sentence built above, which would otherwise report all zeros.
        if (total == 0) mensaje = "No encontré comprobantes para procesar.";

        Log.Information(
            "[CargaFacturaIA] ALTA MASIVA DE PROVEEDORES resumen. usuario={Usuario}, empresa={IdEmpresa}, totalComprobantes={Total}, analizados={Analizados}, sinProveedor={SinProveedor}, fallidos={Fallidos}, ok={Ok}",
            usuario, empresa.Idempresa, total, analizados, sinProveedor, fallidos, fallidos == 0 && total > 0);

        // Ok depends only on there being no errors and at least one file. A run where every file
        // lacks a CUIT still reports Ok = true.
        return new CargaFacturaAltaProveedoresDTO
        {
            Ok = fallidos == 0 && total > 0,
            Empresa = prefijo,
            Carpeta = carpeta.RootPath,
            TotalComprobantes = total,
            ProveedoresAnalizados = analizados,
            SinProveedor = sinProveedor,
            Fallidos = fallidos,
            ComprobantesProcesados = comprobantesProcesados,
            Mensaje = mensaje
        };
    }
}
