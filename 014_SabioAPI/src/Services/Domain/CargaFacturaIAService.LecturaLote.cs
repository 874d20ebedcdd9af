using System.Security.Cryptography;
using System.Text;
using Comunes;
using Microsoft.Extensions.Caching.Memory;
using RalbeTia.Sdk;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Events;
using RalbeTia.Sdk.Providers;
using RalbeTia.Sdk.Tools;
using SabioAPI.SabioIA.Services;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    // Carga de comprobantes con IA: el service único del módulo. Lee los archivos, decide
    // qué es cada uno, contesta las consultas sobre lo ya leído y arma el borrador.
    public sealed partial class CargaFacturaIAService : ServiceErrorBase, ICargaFacturaIAService
    {
        /// <summary>
        /// Si las piezas son las mismas que ya se leyeron hace poco, devuelve esas lecturas sin
        /// pasar por la visión, revalidando antes lo que todavía no figuraba cargado.
        /// </summary>
        public async Task<List<CargaFacturaLecturaDTO>> LeerLoteAsync(IReadOnlyList<(byte[] Contenido, string NombreArchivo)> archivos, string alias, string usuario, AgentEventEmitter emitter, CancellationToken ct, bool releer = false)
        {
            string firma = FirmaDelLote(archivos);
            // The signature covers each file's name and bytes in arrival order. Sending the same
            // files in a different order gives a different signature and forces a full read.
            if (!releer && _cache.TryGetValue(CacheKeyFirma(alias, usuario), out string? firmaGuardada) && firmaGuardada == firma)
            {
                List<CargaFacturaLecturaDTO> guardadas = LeerLecturasCache(alias, usuario);
                // An empty cached list falls through to a full read, even when the signature
                // matches.
                if (guardadas.Count > 0)
                {
                    await using (await PasoAsync(emitter, "carga_controles", "Usando la lectura anterior de los mismos archivos", ct))
                        await RevalidarYaCargadosAsync(alias, guardadas, ct).ConfigureAwait(false);
                    // The readings are saved again so the cache holds the revalidated state.
                    GuardarLecturas(alias, usuario, guardadas);
                    return guardadas;
                }
            }

            List<CargaFacturaLecturaDTO> lecturas = new List<CargaFacturaLecturaDTO>();
            // Without an API key a single failed reading is returned and no signature is stored,
            // so the next call tries again.
            if (!_agents.HasConfiguredApiKey())
            {
                // El fallo queda en el DTO.
                lecturas.Add(FallarLectura(new CargaFacturaLecturaDTO(), "El módulo de IA no está disponible en esta instalación."));
                return lecturas;
            }

            // Las piezas a leer a fondo: los PDF y las imágenes que llegaron sueltos más los que
            // se saquen de los zip.
            List<(string Nombre, byte[] Contenido)> piezas = new List<(string Nombre, byte[] Contenido)>();
            // A null list is treated as empty; line 104 then reports that there is nothing to
            // read.
            foreach ((byte[] Contenido, string NombreArchivo) in archivos ?? Array.Empty<(byte[] Contenido, string NombreArchivo)>())
            {
                // A blank name becomes "adjunto". Any directory part is stripped wherever the name
                // is shown.
                string nombre = string.IsNullOrWhiteSpace(NombreArchivo) ? "adjunto" : NombreArchivo.Trim();
                if (Contenido == null || Contenido.Length == 0)
                {
                    lecturas.Add(FallarLectura(new CargaFacturaLecturaDTO { NombreArchivo = Path.GetFileName(nombre) }, "El archivo llegó vacío."));
                    continue;
                }
                // A zip is recognised by its extension alone, in any letter case. Its readable
                // contents take the zip's place in the batch, so they count toward the batch
                // limit.
                if (Path.GetExtension(nombre).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    List<(string Nombre, byte[] Contenido)> delZip = ExtraerPiezasZip(Contenido);
                    if (delZip.Count == 0)
                        lecturas.Add(FallarLectura(new CargaFacturaLecturaDTO { NombreArchivo = Path.GetFileName(nombre) }, "El zip no tiene PDFs ni imágenes que se puedan leer."));
                    else
                        piezas.AddRange(delZip);
                    continue;
                }
                piezas.Add((nombre, Contenido));
            }
            // The limit applies after zips are expanded. For example, with a limit of 10 and 12
            // pieces, the first 10 are read and the last 2 are reported as not read, after the
            // others.
            List<(string Nombre, byte[] Contenido)> sobrantes = piezas.Skip(MaxPiezasPorLote).ToList();
            if (sobrantes.Count > 0)
                piezas = piezas.Take(MaxPiezasPorLote).ToList();

            // Las piezas se leen de a varias a la vez, con un cupo de cuatro en simultáneo.
            using SemaphoreSlim cupo = new SemaphoreSlim(4);
            // ToList starts every task at once; the semaphore is what holds reading to four at a
            // time. The index follows the piece order, so the third of twelve shows "3/12 · ".
            List<Task<CargaFacturaLecturaDTO>> tareas = piezas.Select(async (p, i) =>
            {
                // WaitAsync sits outside the try, so a cancelled wait never reaches the finally
                // and never releases a slot it did not take.
                await cupo.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    string prefijo = piezas.Count > 1 ? $"{i + 1}/{piezas.Count} · " : "";
                    return await LeerUnoInternoAsync(p.Contenido, p.Nombre, alias, usuario, emitter, ct, prefijo).ConfigureAwait(false);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    MyLogger.logger.Error(ex, "CargaFacturaIAService.LeerLoteAsync falló para {Archivo}", p.Nombre);
                    return FallarLectura(new CargaFacturaLecturaDTO { NombreArchivo = Path.GetFileName(p.Nombre) }, "No se pudo leer el comprobante.");
                }
                finally
                {
                    // The release is in finally so that a failing file does not keep a slot and
                    // stall the pieces still waiting.
                    cupo.Release();
                }
            }).ToList();

            // WhenAll returns results in piece order. Failures for empty files and empty zips
            // therefore come first, then the pieces read, then the pieces over the limit.
            lecturas.AddRange(await Task.WhenAll(tareas).ConfigureAwait(false));
            foreach ((string Nombre, _) in sobrantes)
                lecturas.Add(FallarLectura(new CargaFacturaLecturaDTO { NombreArchivo = Path.GetFileName(Nombre) },
                    $"No se leyó: el lote admite hasta {MaxPiezasPorLote} archivos por mensaje. Mandalo en otro mensaje."));

            if (lecturas.Count == 0)
                lecturas.Add(FallarLectura(new CargaFacturaLecturaDTO(), "No hay PDFs ni imágenes que se puedan leer."));

            await ConsultarOrigenesDelLoteAsync(alias, lecturas, ct).ConfigureAwait(false);
            GuardarLecturas(alias, usuario, lecturas);
            // The signature is saved last. A batch that is cancelled or throws leaves no signature
            // behind, so the next call reads everything again. Size = 1 is required whenever the
            // cache has a size limit.
            _cache.Set(CacheKeyFirma(alias, usuario), firma, new MemoryCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromDays(7), Size = 1 });
            return lecturas;
        }

        /// <summary>
        /// Huella de las piezas: el nombre y los bytes de cada una, en orden. Reenviar los mismos
        /// archivos da la misma huella aunque cambie el mensaje. El hash va en incremental, sin
        /// tener que juntar todo en un array solo para hashearlo.
        /// </summary>
        private static string FirmaDelLote(IReadOnlyList<(byte[] Contenido, string NombreArchivo)> archivos)
        {
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            foreach ((byte[] contenido, string nombre) in archivos ?? Array.Empty<(byte[] Contenido, string NombreArchivo)>())
            {
                // The NUL after the name keeps the name and content boundary fixed. Without it,
                // name "ab" with content "c" would hash the same as name "a" with content "bc".
                hash.AppendData(Encoding.UTF8.GetBytes((nombre ?? string.Empty) + "\0"));
                hash.AppendData(contenido ?? Array.Empty<byte>());
            }
            return Convert.ToHexString(hash.GetHashAndReset());
        }

        private static string CacheKeyFirma(string alias, string usuario) => $"{CachePrefix}firma:{alias}:{usuario}";

        /// <summary>
        /// Lo ya cargado puede haber cambiado desde la primera lectura, así que en el reproceso se
        /// vuelve a mirar el remito o el duplicado de lo que todavía no figuraba cargado.
        /// </summary>
        private async Task RevalidarYaCargadosAsync(string alias, List<CargaFacturaLecturaDTO> lecturas, CancellationToken ct)
        {
            await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
            // Only vouchers and delivery notes that have a known supplier account and were not
            // already loaded are checked again.
            foreach (CargaFacturaLecturaDTO lectura in lecturas.Where(l => (l.EsComprobante || l.EsRemito) && !l.YaCargado && l.CuentaProveedor > 0))
            {
                if (lectura.EsRemito)
                    await MarcarYaCargadoAsync(lectura, db, ct).ConfigureAwait(false);
                else
                    await MarcarSiYaCargadoAsync(lectura, db, ct).ConfigureAwait(false);
                // The flag is recomputed because the delivery-note check or the duplicate check
                // may have changed it.
                RecalcularPuedeContinuar(lectura);
            }
        }

        /// <summary>
        /// Cuando el lote es de un solo proveedor se consulta una vez por código de comprobante
        /// y se reutiliza: con el mismo proveedor la lista de orígenes es la misma, así que
        /// repetir la consulta por cada archivo no suma nada.
        /// </summary>
        private async Task ConsultarOrigenesDelLoteAsync(string alias, List<CargaFacturaLecturaDTO> lecturas, CancellationToken ct)
        {
            List<CargaFacturaLecturaDTO> cargables = lecturas.Where(l => (l.EsComprobante || l.EsRemito) && !l.FueraDeAlcance && !l.YaCargado && l.EmitidoALaEmpresa).ToList();
            if (cargables.Count == 0) return;
            // The "c" and "n" prefixes keep an account number from matching a CUIT made of the
            // same digits. Readings with no account are grouped by the digits of their CUIT.
            int proveedores = cargables
                .Select(l => l.CuentaProveedor > 0 ? "c" + l.CuentaProveedor : "n" + Digitos(l.CuitEmisor))
                .Distinct().Count();
            // With more than one supplier the query is skipped, and no reading is marked as
            // consulted.
            if (proveedores != 1) return;

            try
            {
                // If the single supplier has no account yet, nothing is queried, but the readings
                // are still marked as consulted further down.
                int cuenta = cargables[0].CuentaProveedor;
                if (cuenta > 0)
                {
                    await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
                    foreach (string codigo in cargables.Select(l => l.CodigoComprobante).Distinct())
                    {
                        CargaFacturaReglasDTO reglas = await ConsultarPendientesAsync(db, alias, codigo, cuenta, ct).ConfigureAwait(false);
                        foreach (CargaFacturaLecturaDTO lectura in cargables.Where(x => x.CodigoComprobante == codigo))
                            lectura.OrigenesConSaldo = reglas.Origenes;
                    }
                }
                foreach (CargaFacturaLecturaDTO lectura in cargables)
                    lectura.OrigenesConsultados = true;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // On failure OrigenesConsultados stays false for every reading, even those whose
                // origins were already assigned.
                MyLogger.logger.Warning(ex, "CargaFacturaIAService: no se pudieron consultar los orígenes del lote");
            }
        }

        /// <summary>
        /// Lectura y validación de un archivo; <paramref name="prefijoPaso"/> numera el archivo
        /// dentro del lote en los pasos que se informan.
        /// </summary>
        private async Task<CargaFacturaLecturaDTO> LeerUnoInternoAsync(byte[] contenido, string nombreArchivo, string alias, string usuario, AgentEventEmitter emitter, CancellationToken ct, string prefijoPaso = "")
        {
            CargaFacturaLecturaDTO lectura = new CargaFacturaLecturaDTO { NombreArchivo = Path.GetFileName(nombreArchivo) };
            string corto = AcortarNombre(lectura.NombreArchivo);

            await using (await PasoAsync(emitter, "carga_ingesta", prefijoPaso + "Leyendo " + corto, ct))
            {
                string texto = await LeerContenidoAsync(contenido, nombreArchivo, ct);
                lectura.TextoExtraido = texto ?? string.Empty;
            }

            // Si el comprobante trae el QR de ARCA, sus datos mandan sobre lo que se lea del papel.
            AfipQrPayload? qr;
            await using (await PasoAsync(emitter, "carga_qr", prefijoPaso + "Buscando el código QR de ARCA", ct))
                qr = IntentarLeerQr(contenido, nombreArchivo, lectura.TextoExtraido);
            if (qr != null)
            {
                AplicarQr(lectura, qr);
                lectura.QrPresente = true;
                lectura.OrigenDatos = "qr";
                lectura.EsComprobante = true;
                lectura.TipoDetectado = TipoAfipNombre(qr.TipoCmp);
                lectura.MotivoComprobante = "QR de ARCA bien formado.";
            }

            // Con el QR ya se conoce la moneda: si no está soportada, el comprobante queda
            // fuera de alcance.
            if (lectura.QrPresente && !lectura.EsMonedaSoportada)
            {
                lectura.FueraDeAlcance = true;
                lectura.MotivoAlcance = $"El comprobante está en {lectura.Moneda} (cotización {lectura.Cotizacion.ToString("N2", Cultura)}). "
                    + "Solo cargo pesos, dólares o euros; otras monedas y el exterior van a mano.";
                lectura.PuedeContinuar = false;
                return lectura;
            }

            await using (await PasoAsync(emitter, "carga_extraer", prefijoPaso + "Extrayendo los datos del comprobante", ct))
            {
                if (lectura.QrPresente)
                    await CompletarRenglonesAsync(lectura, contenido, nombreArchivo, ct);
                else
                    await CompletarConVisionAsync(lectura, contenido, nombreArchivo, ct);
            }

            if (lectura.QrPresente)
                CorregirImporteDelQr(lectura);

            // Sin QR, el número se toma del código de barras y se corrige contra el texto.
            if (!lectura.QrPresente && lectura.EsComprobante)
            {
                AplicarCodigoDeBarras(lectura);
                CorregirNumeroContraTexto(lectura);
            }

            // Fuera de alcance no se valida ni se busca nada: el motivo ya está en el DTO.
            if (lectura.FueraDeAlcance)
            {
                lectura.PuedeContinuar = false;
                return lectura;
            }

            if (!lectura.EsComprobante && !lectura.EsRemito)
            {
                lectura.PuedeContinuar = false;
                lectura.Error = string.IsNullOrWhiteSpace(lectura.MotivoComprobante) ? "El archivo no parece un comprobante fiscal." : lectura.MotivoComprobante;
                return lectura;
            }

            // The database context is opened only for files that turned out to be a voucher or a
            // delivery note.
            await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);

            // Un remito no pasa por moneda, tipo de comprobante ni duplicado: se valida aparte.
            if (lectura.EsRemito)
            {
                await using (await PasoAsync(emitter, "carga_controles", prefijoPaso + "Validando el remito", ct))
                {
                    await ContrastarLectura(lectura, db, contenido, nombreArchivo, ct);
                    await MarcarYaCargadoAsync(lectura, db, ct);
                }
                ExtraerContactoDelTexto(lectura);
                RecalcularPuedeContinuar(lectura);
                return lectura;
            }

            await using (await PasoAsync(emitter, "carga_controles", prefijoPaso + "Validando que sea de la empresa y no esté cargado", ct))
            {
                await ContrastarLectura(lectura, db, contenido, nombreArchivo, ct);
                await ResolverCotizacionAsync(lectura, db, ct);
                await NormalizarTipoComprobanteAsync(lectura, db, ct);
                await MarcarSiYaCargadoAsync(lectura, db, ct);
                await EnriquecerAplicacionNcAsync(db, lectura, ct);
                ReconciliarAritmetica(lectura);

                // Con el proveedor resuelto se compara contra lo comprado. Si el cruce cae el
                // resto de la lectura sigue válido: el comprobante entra igual.
                try { await ValidarConOcAsync(lectura, db, ct); }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    MyLogger.logger.Warning(ex, "CargaFacturaIAService: no se pudo comparar con la orden de compra de {Archivo}", lectura.NombreArchivo);
                    lectura.ValidacionOc = null;
                }
            }

            ExtraerContactoDelTexto(lectura);

            // Si faltan datos del proveedor, se leen de la factura misma.
            if (NecesitaDatosDelProveedor(lectura))
            {
                await using (await PasoAsync(emitter, "carga_proveedor_papel", prefijoPaso + "Leyendo los datos del proveedor en la factura", ct))
                    await DetectarContactoEmisorAsync(db, contenido, nombreArchivo, lectura, ct);
            }

            RecalcularPuedeContinuar(lectura);
            return lectura;
        }

        /// <summary>
        /// Arma el borrador de cada comprobante ya leído y viable, imputándolo contra los
        /// orígenes; los que no se pueden cargar quedan como omitidos.
        /// </summary>
        public async Task<CargaFacturaPreviewDTO> ImputarAsync(string alias, string usuario, AgentEventEmitter emitter, CancellationToken ct, int? origenNumero = null, int? asientoAsociado = null)
        {
            CargaFacturaPreviewDTO preview = new CargaFacturaPreviewDTO();
            List<CargaFacturaLecturaDTO> lecturas = LeerLecturasCache(alias, usuario);
            if (lecturas.Count == 0)
                return FallarPreview(preview, "Primero hay que leer el comprobante con leer_comprobante.");

            // Antes de armar el borrador se dan de alta los proveedores que los comprobantes
            // nombraron y que no existían.
            CargaFacturaAltaProveedoresDTO alta = null;
            // Suppliers are created whenever any reading is new or lacks an account, even if other
            // readings are viable.
            if (lecturas.Any(l => l.ProveedorNuevo || l.CuentaProveedor <= 0))
                alta = await AltaProveedoresPendientesAsync(alias, usuario, emitter, ct);

            // Las lecturas se vuelven a tomar después del alta, ya con las cuentas resueltas.
            lecturas = LeerLecturasCache(alias, usuario);
            List<CargaFacturaLecturaDTO> viables = lecturas.Where(l => l.PuedeContinuar && l.CuentaProveedor > 0).ToList();
            if (viables.Count == 0)
            {
                // The creation error is shown only when every supplier was omitted and none was
                // created or found already existing.
                if (alta != null && alta.Omitidos?.Count > 0
                    && alta.Creados?.Count == 0
                    && alta.YaExistian?.Count == 0)
                    return FallarPreview(preview, alta.Omitidos[0].Motivo);
                // Every reading is non-viable here, so the reason is taken from the first one.
                CargaFacturaLecturaDTO primera = lecturas[0];
                return FallarPreview(preview, primera.Error ?? primera.MotivoAlcance ?? MotivoOmision(primera));
            }

            try
            {
                await using (await PasoAsync(emitter, "carga_imputar", "Eligiendo artículos y aplicando orígenes", ct))
                {
                    await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
                    // Lo consumido de cada origen en este lote, para que el comprobante siguiente
                    // no cuente con lo ya imputado.
                    Dictionary<int, decimal> consumido = new Dictionary<int, decimal>();
                    // El remito se imputa aparte.
                    CargaFacturaPreviewDTO principal = viables[0].EsRemito
                        ? await NormalizarYAplicarAsync(db, alias, viables[0], ct, origenNumero, consumido)
                        : await ImputarUnoAsync(db, alias, viables[0], origenNumero, asientoAsociado, consumido, ct);
                    // All readings share the same consumed dictionary, so a later one sees the
                    // balance already taken by an earlier one.
                    for (int i = 1; i < viables.Count; i++)
                        principal.Otras.Add(viables[i].EsRemito
                            ? await NormalizarYAplicarAsync(db, alias, viables[i], ct, null, consumido)
                            : await ImputarUnoAsync(db, alias, viables[i], null, null, consumido, ct));
                    // This condition is the exact opposite of the viability filter, so every
                    // reading ends up either imputed or omitted.
                    principal.Omitidas = lecturas.Where(l => !l.PuedeContinuar || l.CuentaProveedor <= 0)
                        .Select(l => new CargaFacturaOmitidaDTO { Etiqueta = EtiquetaLectura(l), Motivo = MotivoOmision(l) })
                        .ToList();
                    if (alta?.Creados.Count > 0)
                    {
                        foreach (CargaFacturaAltaProveedorItemDTO creado in alta.Creados)
                            principal.Advertencias.Add($"Di de alta al proveedor {creado.Nombre} (CUIT {creado.Cuit}) — revisalo en Cuentas si hace falta.");
                    }
                    return principal;
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "CargaFacturaIAService.ImputarAsync falló");
                return FallarPreview(preview, "No se pudo armar el borrador: " + Causa(ex));
            }
        }

        public async Task<CargaFacturaReglasDTO> ConsultarReglasAsync(string alias, string comproDestino, int cuenta, CancellationToken ct)
        {
            CargaFacturaReglasDTO reglas = new CargaFacturaReglasDTO { ComproDestino = comproDestino };
            // A blank voucher code or a non-positive account returns empty rules without touching
            // the database.
            if (string.IsNullOrWhiteSpace(comproDestino) || cuenta <= 0)
                return reglas;

            await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);
            return await ConsultarPendientesAsync(db, alias, comproDestino, cuenta, ct);
        }

        private async Task<string> LeerContenidoAsync(byte[] bytes, string fileName, CancellationToken ct)
        {
            string extension = Path.GetExtension(fileName).ToLowerInvariant();
            if (extension == ".zip")
                return await LeerZipAsync(bytes, ct);
            if (EsImagen(extension))
                return await TranscribirImagenAsync(bytes, fileName, extension, ct);
            // Any extension that is neither a zip nor an image, PDF included, goes to text
            // extraction as base64.
            return _fileProcessor.ExtractText(Convert.ToBase64String(bytes), fileName);
        }
    }
}
