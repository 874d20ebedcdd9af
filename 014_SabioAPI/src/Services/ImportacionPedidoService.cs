/*
 * Turns uploaded order files into cart lines in two separate stages that share no mutable state.
 * ExtraerItemsDeArchivosAsync passes each file to ExtraerConIAAsync. That method sends images to
 * the vision service with a JSON schema, parses a fixed all-digit barcode layout locally without
 * calling a model, and sends the text of other files to the chat model. Model replies are stripped
 * of code fences and parsed either as an object or as a bare array of items. ProcesarItemAsync
 * takes one code and quantity, resolves the article, caps the quantity to available stock and adds
 * it to the cart. Errors inside one file or one item are logged and turned into a message in the
 * returned DTO.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.SemanticKernel.ChatCompletion;
using Comunes;
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;
using QuataTia.DTOs.Catalogo;
using SabioAPI.SabioIA.Services;
using SabioAPI.SabioIA.Services.Multimodal;
using SabioDbContext;

namespace SabioAPI.Services
{
    public class ImportacionPedidoService : ServiceErrorBase, IImportacionPedidoService
    {
        /// <summary>
        /// Case-insensitive set of image MIME types. Besides detecting images, it decides whether
        /// the upload's own content type is passed to the vision service or replaced with
        /// image/jpeg.
        /// </summary>
        private static readonly HashSet<string> _mimeTypesImagen = new(StringComparer.OrdinalIgnoreCase)
        {
            "image/jpeg", "image/jpg", "image/png", "image/webp", "image/gif",
        };
        /// <summary>
        /// Extension check used as an alternative to the MIME check, so an image with a generic
        /// content type such as application/octet-stream still goes to the vision path.
        /// </summary>
        private static readonly HashSet<string> _extensionesImagen = new(StringComparer.OrdinalIgnoreCase)
        {
            ".jpg", ".jpeg", ".png", ".webp", ".gif",
        };
        private readonly IChatCompletionService _chatCompletionService;
        private readonly FileProcessorService _fileProcessor;
        private readonly ISabioDbContextFactory _sabioDbContextFactory;
        private readonly IArticulosService _articulosService;
        private readonly IStockService _stockService;
        private readonly IStockReglasService _stockReglasService;
        private readonly ICacheService _cacheService;
        private readonly ICarritoService _carritoService;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ISabioAIVisionAnalysisService _vision;

        /// <summary>
        /// Esquema para structured outputs al analizar fotos de pedidos.
        /// </summary>
        private const string EsquemaPedido = """
        {"type":"object","additionalProperties":false,"required":["mensaje","items"],
         "properties":{"mensaje":{"type":"string"},
           "items":{"type":"array","items":{"type":"object","additionalProperties":false,"required":["codigo","cantidad"],
             "properties":{"codigo":{"type":"string"},"cantidad":{"type":"integer"}}}}}}
        """;
        /// <summary>
        /// Token limit used only on the vision path, where the schema-constrained reply may list
        /// many items.
        /// </summary>
        private const int MaxTokensFotoPedido = 16000;

        /// <summary>
        /// Base instructions shared by the vision path and the text path. ExtraerConIAAsync appends
        /// any user instructions after them. A quantity of 0 from the model means no explicit
        /// quantity, and the parser keeps such items.
        /// </summary>
        private const string SystemPrompt = """
            Extraé artículos de este archivo. Respondé SOLO con JSON (sin markdown, sin ```):
            {"mensaje": "breve resumen", "items": [{"codigo": "ABC123", "cantidad": 5}, ...]}

            REGLAS:
            - "codigo": código exacto tal cual aparece en el archivo (artículo, EAN, barras, SKU). No modificar ni inventar.
            - "cantidad": número entero EXPLÍCITO del archivo. Si cada línea tiene una cantidad asociada, usarla. Si NO hay cantidades explícitas en el archivo, devolver "cantidad": 0 para cada item. JAMÁS inventar ni asumir cantidades.
            - Extraer TODAS las líneas que tengan un código de artículo, sin importar el tipo de documento (pedido, listado, remito, factura, foto, nota manuscrita, etc.).
            - Si la imagen es ilegible → items vacío, mensaje: "La imagen no es legible."
            - Nombres comunes de columnas para código: cod, codigo, art, ean, barcode, codbar, sku, código.
            - Nombres comunes de columnas para cantidad: cant, cantidad, qty, unidades, pedido, pedir.
            - Ignorar: totales, subtotales, encabezados de tabla, impuestos, líneas vacías, datos del cliente/fecha.
            - El mensaje debe ser breve (1 línea). No dar sugerencias ni explicaciones largas.
            """;

        public ImportacionPedidoService(
            IChatCompletionService chatCompletionService,
            FileProcessorService fileProcessor,
            ISabioDbContextFactory sabioDbContextFactory,
            IArticulosService articulosService,
            IStockService stockService,
            IStockReglasService stockReglasService,
            ICacheService cacheService,
            ICarritoService carritoService,
            IHttpContextAccessor httpContextAccessor,
            ISabioAIVisionAnalysisService vision)
        {
            _chatCompletionService = chatCompletionService;
            _fileProcessor = fileProcessor;
            _sabioDbContextFactory = sabioDbContextFactory;
            _articulosService = articulosService;
            _stockService = stockService;
            _stockReglasService = stockReglasService;
            _cacheService = cacheService;
            _carritoService = carritoService;
            _httpContextAccessor = httpContextAccessor;
            _vision = vision;
        }

        /// <summary>
        /// Determina si el archivo es una imagen que debe enviarse a Vision.
        /// Se acepta una extensión en la lista O un content-type de imagen.
        /// </summary>
        private static bool EsImagen(IFormFile archivo)
        {
            // Either test alone is enough. A .png file sent as application/octet-stream matches by
            // extension and later gets the MIME type image/jpeg.
            return _mimeTypesImagen.Contains(archivo.ContentType)
                || _extensionesImagen.Contains(Path.GetExtension(archivo.FileName));
        }

        public async Task<ExtraccionPedidoResponseDTO> ExtraerItemsDeArchivosAsync(
            List<IFormFile> archivos,
            string instrucciones)
        {
            // Accumulates items and messages across all files in order. Files are processed one at
            // a time, so the items of the first file come first.
            var response = new ExtraccionPedidoResponseDTO();

            foreach (var archivo in archivos)
            {
                ResultadoExtraccionIA resultadoIA;
                try
                {
                    // A failure in one file is caught below, logged and turned into a per-file
                    // message, so the remaining files are still processed.
                    resultadoIA = await ExtraerConIAAsync(archivo, instrucciones);
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Error(ex, "Error al extraer items del archivo: {Archivo}", archivo.FileName);
                    resultadoIA = new ResultadoExtraccionIA { Mensaje = $"No se pudo procesar el archivo '{archivo.FileName}'." };
                }

                if (!string.IsNullOrEmpty(resultadoIA.Mensaje))
                {
                    // Per-file messages are joined with " | ". For example, "3 artículos" and "La
                    // imagen no es legible." become "3 artículos | La imagen no es legible.".
                    response.Mensaje = string.IsNullOrEmpty(response.Mensaje)
                        ? resultadoIA.Mensaje
                        : response.Mensaje + " | " + resultadoIA.Mensaje;
                }

                if (resultadoIA.Items?.Count > 0)
                {
                    foreach (var item in resultadoIA.Items)
                    {
                        // A null code becomes an empty string so the DTO never carries null codes.
                        // Quantities pass through unchanged, including 0.
                        response.Items.Add(new ItemExtraidoDTO
                        {
                            Codigo = item.Codigo ?? "",
                            Cantidad = item.Cantidad
                        });
                    }
                }
            }

            // The generic message is set only when nothing at all came back. A file that returned
            // only a message keeps that message instead.
            if (response.Items.Count == 0 && string.IsNullOrEmpty(response.Mensaje))
            {
                response.Mensaje = "No se pudieron extraer artículos de los archivos.";
            }

            return response;
        }

        public async Task<ItemPedidoImportadoDTO> ProcesarItemAsync(string codigo, int cantidad, int nroCuenta, short? deposito = null, List<short>? depositos = null)
        {
            var resultado = new ItemPedidoImportadoDTO
            {
                CodigoParsed = codigo,
                CantidadParsed = cantidad
            };

            try
            {
                // The lower-cased Alias claim of the current user selects the database context.
                // Without an HTTP context or the claim, the item is rejected as NoEncontrado with
                // a session error before any lookup.
                var alias = _httpContextAccessor.HttpContext?.User?
                    .Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
                if (string.IsNullOrEmpty(alias))
                {
                    resultado.Estado = EstadoImportacion.NoEncontrado;
                    resultado.Mensaje = "Error de sesión";
                    return resultado;
                }

                using var db = _sabioDbContextFactory.CreateDbContext(alias);

                var codigoBuscado = codigo.Trim();

                // The trimmed code is used for the lookup, while messages and CodigoParsed keep
                // the code as received.
                var articuloMatch = await _articulosService.BuscarArticuloCatalogoPorCodigoAsync(codigoBuscado);

                if (articuloMatch == null)
                {
                    resultado.Estado = EstadoImportacion.NoEncontrado;
                    resultado.Mensaje = $"No se encontró artículo con código '{codigo}'";
                    return resultado;
                }

                resultado.CodartEncontrado = articuloMatch.Codart;
                resultado.Descripcion = articuloMatch.Descri;
                resultado.MetodoBusqueda = articuloMatch.MetodoBusqueda;

                // Stock is computed for this single article over the deposit set built from the
                // single deposit and the list. The article's entry is then read, and a missing
                // entry counts as zero.
                var stockPorArt = await StockDisponibleTienda.CalcularAsync(
                    db, new List<string> { articuloMatch.Codart },
                    StockDisponibleTienda.Depositos(deposito, depositos),
                    _stockService, _stockReglasService, _cacheService);
                var stockDisponible = stockPorArt.GetValueOrDefault(articuloMatch.Codart, 0m);
                // Zero or negative stock stops the item before any quantity math, and
                // StockDisponible stays unset on the result.
                if (stockDisponible <= 0m)
                {
                    resultado.Estado = EstadoImportacion.SinStock;
                    resultado.Mensaje = "No hay stock suficiente.";
                    return resultado;
                }

                // Se agrega al menos 1 unidad si hay stock parcial (ej: pidieron 3 pero hay 2)
                var cantidadAAgregar = stockDisponible >= cantidad
                    ? cantidad
                    : (int)Math.Floor(stockDisponible);
                // Fractional stock below the requested amount is floored. For example, stock 0.5
                // against 3 requested gives 0 and lands here as SinStock, while stock 2.5 gives 2.
                // A requested quantity of 0 with positive stock also yields 0 and is reported here
                // as SinStock.
                if (cantidadAAgregar <= 0)
                {
                    resultado.Estado = EstadoImportacion.SinStock;
                    resultado.Mensaje = "No hay stock suficiente.";
                    return resultado;
                }

                resultado.StockDisponible = stockDisponible;
                // Partial means fewer units go to the cart than were asked for. For example, 2 of
                // 3 produces AgregadoParcial with the message "Se agregaron 2 de 3 solicitados.".
                var esParcial = cantidadAAgregar < cantidad;

                var agregado = await _carritoService.AgregarProductosAlCarritoAsync(
                    articuloMatch.Codart,
                    cantidadAAgregar,
                    nroCuenta);

                // A refusal from the cart service keeps its reason when one is given. Stock and
                // article data already filled in stay on the result.
                if (!agregado.Ok)
                {
                    resultado.Estado = EstadoImportacion.ErrorCarrito;
                    resultado.Mensaje = agregado.Motivo ?? "Error al agregar al carrito";
                    return resultado;
                }

                if (esParcial)
                {
                    resultado.Estado = EstadoImportacion.AgregadoParcial;
                    resultado.Mensaje = $"Se agregaron {cantidadAAgregar} de {cantidad} solicitados.";
                }
                else
                {
                    resultado.Estado = EstadoImportacion.Agregado;
                    resultado.Mensaje = "Agregado al carrito";
                }
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al procesar item de importación: {Codigo}", codigo);
                // Any unexpected exception, including one from the stock or lookup calls, is
                // reported as ErrorCarrito with a generic message. The caller always gets a result
                // object back.
                resultado.Estado = EstadoImportacion.ErrorCarrito;
                resultado.Mensaje = "Error al procesar";
            }

            return resultado;
        }

        private async Task<ResultadoExtraccionIA> ExtraerConIAAsync(
            IFormFile archivo,
            string instruccionesUsuario)
        {
            // The user's free-text instructions are appended after the fixed rules under their own
            // heading. Whitespace-only instructions are ignored.
            var prompt = SystemPrompt;
            if (!string.IsNullOrWhiteSpace(instruccionesUsuario))
            {
                prompt += "\n\nInstrucciones adicionales del usuario:\n" + instruccionesUsuario;
            }

            // The whole upload is buffered in memory. The raw bytes feed the vision request, and
            // the base64 form feeds the text extractor.
            using var ms = new MemoryStream();
            await archivo.CopyToAsync(ms);
            var bytes = ms.ToArray();
            var base64 = Convert.ToBase64String(bytes);
            var esImagen = EsImagen(archivo);

            string responseText;
            if (esImagen)
            {
                // When the file was accepted only by extension, its content type is not in the
                // set, so image/jpeg is sent as the MIME type.
                var mimeType = _mimeTypesImagen.Contains(archivo.ContentType)
                    ? archivo.ContentType
                    : "image/jpeg";
                var visionResult = await _vision.AnalyzeImageAsync(new SabioAIImageAnalysisRequest
                {
                    ImageBytes = bytes,
                    MimeType = mimeType,
                    FileName = archivo.FileName,
                    RoleContext = "Importación de pedidos",
                    TaskContext = "pedido",
                    UserPrompt = prompt + "\n\nAnalizá esta imagen de pedido.",
                    Detail = "auto",
                    MaxTokens = MaxTokensFotoPedido,
                    RespuestaLibre = true,
                    EsquemaJson = EsquemaPedido,
                });
                // A failed vision call returns its error as the file message without attempting to
                // parse anything.
                if (!visionResult.Success)
                {
                    return new ResultadoExtraccionIA { Mensaje = $"La IA no pudo procesar el archivo: {visionResult.Error}" };
                }
                responseText = visionResult.AnalysisText;
            }
            else
            {
                var contenidoParsed = _fileProcessor.ExtractText(base64, archivo.FileName);
                // Files whose text cannot be extracted, or extract as blank, stop here without a
                // model call.
                if (string.IsNullOrWhiteSpace(contenidoParsed))
                {
                    return new ResultadoExtraccionIA { Mensaje = "No se pudo leer el contenido del archivo." };
                }

                // Formato fijo: códigos de barra concatenados, 5 dígitos finales = cantidad
                if (EsFormatoCodigosDirectos(contenidoParsed))
                {
                    return ExtraerCodigosDirectos(contenidoParsed);
                }

                var chatHistory = new ChatHistory();
                chatHistory.AddSystemMessage(prompt);
                chatHistory.AddUserMessage("Analizá este archivo de pedido:\n\n" + contenidoParsed);
                var respuestas = await _chatCompletionService.GetChatMessageContentsAsync(chatHistory);
                // Only the first returned message is used. An empty list or null content becomes
                // an empty string and is caught by the blank-reply check below.
                responseText = respuestas.Count > 0 ? (respuestas[0].Content ?? "") : "";
            }

            if (string.IsNullOrWhiteSpace(responseText))
            {
                return new ResultadoExtraccionIA { Mensaje = "La IA no pudo procesar el archivo." };
            }

            // Both paths converge here: the reply is cleaned of markdown fences and then parsed.
            responseText = LimpiarJsonResponse(responseText);
            return ParsearRespuestaIA(responseText);
        }

        private static string LimpiarJsonResponse(string response)
        {
            var trimmed = response.Trim();
            // For input "```json\n{...}\n```", the first line including the language tag is
            // dropped, then the closing fence. A fenced reply with no newline keeps its opening
            // fence.
            if (trimmed.StartsWith("```"))
            {
                var primerNewline = trimmed.IndexOf('\n');
                if (primerNewline > 0)
                    trimmed = trimmed[(primerNewline + 1)..];
                if (trimmed.EndsWith("```"))
                    trimmed = trimmed[..^3];
            }
            return trimmed.Trim();
        }

        private static ResultadoExtraccionIA ParsearRespuestaIA(string responseText)
        {
            try
            {
                // First attempt: the object shape with mensaje and items. Property names match
                // without regard to case.
                var parsed = JsonSerializer.Deserialize<RespuestaIA>(responseText, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                if (parsed != null)
                {
                    // Items with a blank code or a negative quantity are dropped. Zero stays,
                    // because it means the quantity was absent. If none survive, Items is null
                    // while the model's message is kept.
                    var itemsValidos = parsed.Items?
                        .Where(i => !string.IsNullOrWhiteSpace(i.Codigo) && i.Cantidad >= 0)
                        .ToList();

                    return new ResultadoExtraccionIA
                    {
                        Mensaje = parsed.Mensaje ?? "",
                        Items = itemsValidos?.Count > 0 ? itemsValidos : null
                    };
                }
            }
            catch { }

            try
            {
                // Second attempt: a bare JSON array of items, for replies that skip the wrapper
                // object. The message is then generated locally from the number of valid items.
                var fallbackItems = JsonSerializer.Deserialize<List<ItemParseado>>(responseText, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                var itemsFallback = fallbackItems?
                    .Where(i => !string.IsNullOrWhiteSpace(i.Codigo) && i.Cantidad >= 0)
                    .ToList();

                return new ResultadoExtraccionIA
                {
                    Mensaje = itemsFallback?.Count > 0 ? $"Encontré {itemsFallback.Count} artículos." : "No se encontraron artículos válidos.",
                    Items = itemsFallback?.Count > 0 ? itemsFallback : null
                };
            }
            catch (JsonException ex)
            {
                // When neither shape parses, the first 500 characters are logged. The full reply
                // text is returned as the message, so a non-JSON answer from the model reaches the
                // user as text.
                MyLogger.logger.Warning(ex, "No se pudo parsear respuesta IA: {Response}",
                    responseText.Length > 500 ? responseText[..500] : responseText);
                return new ResultadoExtraccionIA { Mensaje = responseText };
            }
        }

        /// <summary>
        /// Detecta formato fijo: cada línea son 13-25 dígitos del mismo largo (códigos de barra concatenados).
        /// </summary>
        private static bool EsFormatoCodigosDirectos(string contenido)
        {
            // Lines are trimmed, which also removes a trailing carriage return, and blank lines
            // are ignored. The first line's length sets the length every other line must match.
            var lineas = contenido.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim())
                .Where(l => l.Length > 0)
                .ToList();
            if (lineas.Count == 0) return false;
            var largo = lineas[0].Length;
            // Only lengths from 13 to 25 qualify, so each line holds at least eight code digits
            // before the five quantity digits.
            if (largo < 13 || largo > 25) return false;
            // Every line must be all digits and of the same length. A single header or odd line
            // sends the whole file to the chat model instead.
            return lineas.All(l => l.Length == largo && l.All(char.IsDigit));
        }

        /// <summary>
        /// Extrae códigos del formato fijo: código + 5 dígitos cantidad al final de cada línea.
        /// Formato: 13-25 dígitos seguidos, últimos 5 son cantidad, resto es el código.
        /// </summary>
        private static ResultadoExtraccionIA ExtraerCodigosDirectos(string contenido)
        {
            var items = new List<ItemParseado>();
            var lineas = contenido.Split('\n', StringSplitOptions.RemoveEmptyEntries);

            foreach (var linea in lineas)
            {
                var limpio = linea.Trim();
                // These checks repeat the detection rules per line because the text is split again
                // here. They skip any line that would break the slicing or the integer parse.
                if (limpio.Length < 13) continue;
                if (!limpio.All(char.IsDigit)) continue;

                // The last five digits are the quantity and the rest is the code. For example,
                // "779123456789000003" gives code "7791234567890" and quantity 3. Five digits are
                // at most 99999, so the parse always fits an int.
                var cantidadStr = limpio[^5..];
                var codigo = limpio[..^5];
                var cantidad = int.Parse(cantidadStr);
                // A quantity field of "00000" is turned into 1, unlike the model path where 0 is
                // passed through.
                if (cantidad <= 0) cantidad = 1;

                items.Add(new ItemParseado { Codigo = codigo, Cantidad = cantidad });
            }

            return new ResultadoExtraccionIA
            {
                Mensaje = $"Formato directo: {items.Count} artículos extraídos.",
                Items = items.Count > 0 ? items : null
            };
        }

        /// <summary>
        /// Shared item shape for both JSON deserialization and the fixed-digit parser. Quantity
        /// defaults to 0 when the JSON omits it.
        /// </summary>
        private class ItemParseado
        {
            public string? Codigo { get; set; }
            public int Cantidad { get; set; }
        }

        /// <summary>
        /// Internal result of one file. Items is null rather than empty when nothing valid was
        /// found, which the aggregating loop checks with a null-conditional count.
        /// </summary>
        private class ResultadoExtraccionIA
        {
            public string Mensaje { get; set; } = "";
            public List<ItemParseado>? Items { get; set; }
        }

        /// <summary>
        /// Deserialization target matching the schema's wrapper object. Both properties are
        /// nullable because the model may omit either.
        /// </summary>
        private class RespuestaIA
        {
            public string? Mensaje { get; set; }
            public List<ItemParseado>? Items { get; set; }
        }
    }
}
