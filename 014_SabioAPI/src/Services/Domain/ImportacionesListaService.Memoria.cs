/*
 * Remembers, per supplier, the join key, category and factor approved for earlier price lists, and
 * builds the audit text and price-movement records used when a price-list draft is applied. An
 * approved join is stored as fixed sentences in an import's description: DescriDefinicion writes
 * them, RecordarCruceAsync saves them on the tracked import, and LeerCruce and ProveedorDe read
 * them back with the generated regexes. RecordarAsync matches words of an Excel file name against
 * the curated entries from ListarCuradasAsync, and ConMemoria fills in only what a request leaves
 * out. The user and alias come from the current request's claims.
 */
using System.Text.RegularExpressions;

using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

using SabioAPI.Interfaces;
using SabioAPI.RalbeTia;

using QuataTia.DTOs.RalbeTia;

using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public sealed partial class ImportacionesListaService : ServiceErrorBase
    {
        // Lo que quedó aprobado antes para el proveedor que nombra el archivo.
        // Si el nombre coincide con más de un proveedor curado, no se recuerda nada.
        private static async Task<MemoriaProveedor?> RecordarAsync(
            SabioDbContext.SabioDbContext db,
            string archivo,
            string campo,
            CancellationToken cancellationToken)
        {
            // With no usable words in the file name, no supplier can be named, so nothing is
            // remembered.
            List<string> tokens = TokensProveedor(archivo);
            if (tokens.Count == 0)
            {
                return null;
            }
            List<Curada> curadas = await ListarCuradasAsync(db, cancellationToken);
            // A curated entry belongs to the file when any file-name word matches its supplier
            // under MismoProveedor's whole-word rule.
            List<Curada> delProveedor = curadas
                .Where(c => tokens.Any(t => MismoProveedor(c.Proveedor, t)))
                .ToList();
            // Names that differ only by letter case count as one supplier, so "ACME" and "Acme"
            // together still give a memory.
            if (delProveedor.Count == 0
                || delProveedor.Select(c => c.Proveedor)
                       .Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
            {
                return null;
            }
            // A null field counts as empty, which matches no entry, so mismoCampo stays null.
            string campoNorm = (campo ?? "").Trim().ToUpperInvariant();
            Curada? mismoCampo = delProveedor.FirstOrDefault(
                c => string.Equals(c.Campo, campoNorm, StringComparison.OrdinalIgnoreCase));
            // OrderByDescending on a bool puts entries for the requested field first, and ties
            // keep list order. A join saved under another field of the same supplier is still used
            // when none exists for this field.
            Curada? conCruce = delProveedor
                .Where(c => c.Cruce is not null)
                .OrderByDescending(c => string.Equals(c.Campo, campoNorm,
                                                      StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault();
            return new MemoriaProveedor(delProveedor[0].Proveedor, mismoCampo?.Numero,
                                        conCruce?.Cruce);
        }

        private short UsuariActual()
        {
            // A missing context, user or "UserId" claim gives null, which TryParse rejects, so the
            // result is 0.
            string? valor = _http.HttpContext?.User?
                .Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
            // Zero means "no user": negative numbers, non-numeric claims and values beyond the
            // short range all give 0.
            return short.TryParse(valor, out short id) && id > 0 ? id : (short)0;
        }

        public ListaPreciosPropuestaDTO? Obtener(string alias, string usuario,
                                                 string id)
            => _propuestas.Recuperar<ListaPreciosPropuestaDTO>(
                   alias, usuario, "lista_precios", id);

        private static async Task RecordarCruceAsync(
            SabioDbContext.SabioDbContext db,
            ListaPreciosPropuestaDTO dto,
            CancellationToken cancellationToken)
        {
            // Pattern matching checks for a value and binds it in one step; a missing or
            // non-positive import number, or a missing category, writes nothing.
            if (dto.ImportacionNumero is not int numero || numero <= 0
                || dto.RubroNumero is not short rubro)
            {
                return;
            }
            ImportacionesModel? importacion = await db.Importaciones.FirstOrDefaultAsync(
                i => i.Numero == numero, cancellationToken);
            // A join key that normalises to empty leaves the import untouched.
            string clave = NormalizarClave(dto.CodigoPor);
            // Solo se recuerda sobre algo ya curado como cruce.
            if (importacion is null || clave.Length == 0
                || !(importacion.Descri ?? "").StartsWith(MarcaCurada,
                     StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // The supplier is taken again from the current description, or from the import's name,
            // so rewriting keeps the same supplier.
            string definicion = DescriDefinicion(
                ProveedorDe(importacion.Nombre, importacion.Descri),
                new CruceAprobado(rubro, clave,
                                  dto.Factor));
            // The description is only assigned when the text really changes. It reaches the
            // database only when the caller saves the context, since no save is done here.
            if (!string.Equals((importacion.Descri ?? "").Trim(), definicion,
                               StringComparison.Ordinal))
            {
                importacion.Descri = definicion;
            }
        }

        private static string DescriDefinicion(
            string proveedor, CruceAprobado? cruce)
        {
            // Dots are removed from the supplier because RegexProveedor reads up to the first dot:
            // "A.C.M.E. SRL" is written as "ACME SRL".
            System.Text.StringBuilder escrito = new System.Text.StringBuilder(MarcaCurada)
                .Append(". Proveedor ").Append(proveedor.Replace(".", "")).Append('.');
            if (cruce is not null)
            {
                // The category and factor use the invariant culture so RegexRubro and RegexFactor
                // can parse them back; a factor of 1.25 is written "Factor 1.25." and 2 as "Factor
                // 2.".
                escrito.Append(" Rubro ").Append(cruce.Rubro.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    .Append(". Unión por ").Append(cruce.Clave).Append(". Factor ")
                    .Append(cruce.Factor.ToString("0.####",
                        System.Globalization.CultureInfo.InvariantCulture)).Append(".")
                    .Append(" La próxima lista de este proveedor usa este cruce.");
            }
            escrito.Append(" Espera columnas CODIGO y PRECIO; el Excel original se lee desde el chat.");
            string texto = escrito.ToString();
            // The 250-character cap cuts from the end, so the closing sentences go first and a
            // long supplier name can also cut off the join.
            return texto.Length <= 250 ? texto : texto[..250];
        }

        private static CruceAprobado? LeerCruce(string? descri)
        {
            string leer = descri ?? "";
            Match rubro = RegexRubro().Match(leer);
            Match clave = RegexClave().Match(leer);
            // Both the category and the join key must be present, and the category must fit in a
            // short; otherwise no join is read.
            if (!rubro.Success || !clave.Success
                || !short.TryParse(rubro.Groups[1].Value,
                                   System.Globalization.NumberStyles.Integer,
                                   System.Globalization.CultureInfo.InvariantCulture,
                                   out short numeroRubro))
            {
                return null;
            }
            Match factor = RegexFactor().Match(leer);
            // A missing, unparsable, zero or negative factor is read as 1, meaning prices are not
            // scaled.
            decimal factorLeido =
                factor.Success && decimal.TryParse(factor.Groups[1].Value,
                    System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out decimal f)
                && f > 0 ? f : 1m;
            return new CruceAprobado(numeroRubro,
                clave.Groups[1].Value.ToUpperInvariant(), factorLeido);
        }

        // "Proveedor X." si hay, si no la palabra más larga del
        // nombre del Excel.
        private static string ProveedorDe(string? nombre, string? descri)
        {
            // A "Proveedor X." sentence in the description wins over the file name.
            Match marcada = RegexProveedor().Match(descri ?? "");
            if (marcada.Success)
            {
                return marcada.Groups[1].Value.Trim();
            }
            List<string> tokens = TokensProveedor(nombre ?? "");
            // The longest word is taken, and OrderByDescending is stable, so among words of equal
            // length the first one in the name wins. With no words the supplier is empty.
            return tokens.Count > 0
                ? tokens.OrderByDescending(t => t.Length).First() : "";
        }

        private static List<string> TokensProveedor(string archivo)
        {
            // Only the file name is split, without folders or extension; a null name becomes
            // empty.
            string solo = System.IO.Path.GetFileNameWithoutExtension(archivo ?? "");
            // Example: "Precios_Acme (v2).xlsx" splits into "Precios", "Acme" and "v2". "v2" is
            // dropped for its digit, and any word found in RuidoNombre is also dropped.
            return solo.Split([' ', '-', '_', '.', '(', ')'],
                              StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim())
                .Where(t => t.Length >= 3 && !RuidoNombre.Contains(t)
                            && !t.Any(char.IsDigit))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // true cuando el proveedor guardado y el nombrado son el mismo, o uno
        // es una palabra entera del otro.
        private static bool MismoProveedor(string guardado, string dicho)
        {
            // Stored names that are empty and spoken words under three letters never match.
            if (guardado.Length == 0 || dicho.Length < 3)
            {
                return false;
            }
            if (string.Equals(guardado, dicho, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            string[] partesGuardado = guardado.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string[] partesDicho = dicho.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // In the && and || below, && binds tighter. A whole word must be at least four letters
            // to match alone: "acme" matches "Distribuidora Acme", but "Sur" only matches a
            // supplier named exactly "Sur".
            return dicho.Length >= 4
                   && partesGuardado.Any(p => string.Equals(p, dicho, StringComparison.OrdinalIgnoreCase))
                || guardado.Length >= 4
                   && partesDicho.Any(p => string.Equals(p, guardado, StringComparison.OrdinalIgnoreCase));
        }

        // Completa el pedido con el cruce recordado solo en lo que el pedido
        // no dice.
        private static ListaPreciosPedido ConMemoria(ListaPreciosPedido pedido,
                                                     MemoriaProveedor? memoria)
        {
            // Without a remembered join the request is returned unchanged, as the same object.
            CruceAprobado? cruce = memoria?.Cruce;
            if (cruce is null)
            {
                return pedido;
            }
            // A category counts as missing only if the request names no category and its scope is
            // empty as well.
            bool sinRubro = string.IsNullOrWhiteSpace(pedido.Rubro) && pedido.Alcance.Vacio;
            bool sinClave = string.IsNullOrWhiteSpace(pedido.CodigoPor);
            // A requested factor of exactly 1 counts as unstated and is replaced by a remembered
            // factor other than 1.
            bool sinFactor = pedido.Factor == 1m && cruce.Factor != 1m;
            // When nothing is missing, the original request is returned and no copy is made.
            if (!sinRubro && !sinClave && !sinFactor)
            {
                return pedido;
            }
            return new ListaPreciosPedido
            {
                CampoDestino = pedido.CampoDestino,
                CodigoPor = sinClave ? cruce.Clave : pedido.CodigoPor,
                Rubro = sinRubro
                    ? cruce.Rubro.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : pedido.Rubro,
                Alcance = pedido.Alcance,
                Hoja = pedido.Hoja,
                Modo = pedido.Modo,
                ColumnaCodigo = pedido.ColumnaCodigo,
                ColumnaPrecio = pedido.ColumnaPrecio,
                Factor = sinFactor ? cruce.Factor : pedido.Factor
            };
        }

        /// <summary>
        /// The supplier ends at the first dot, which is why names are written without dots.
        /// </summary>
        [GeneratedRegex(@"Proveedor ([^.]+)\.")]
        private static partial Regex RegexProveedor();

        [GeneratedRegex(@"Rubro (\d+)\.")]
        private static partial Regex RegexRubro();

        /// <summary>
        /// "Uni.n" lets any single character stand in for the accented letter. Only these three
        /// keys are read back, and in any case; LeerCruce uppercases them.
        /// </summary>
        [GeneratedRegex(@"Uni.n por (CODABR|CODIGO|CODBAR)\.", RegexOptions.IgnoreCase)]
        private static partial Regex RegexClave();

        /// <summary>
        /// Only an invariant number with a dot decimal and no group separators matches, the form
        /// DescriDefinicion writes.
        /// </summary>
        [GeneratedRegex(@"Factor ([0-9]+(?:\.[0-9]+)?)\.")]
        private static partial Regex RegexFactor();

        private static string NombreDefinicion(ListaPreciosPropuestaDTO dto)
        {
            string nombre = string.IsNullOrWhiteSpace(dto.Archivo)
                ? "Lista " + dto.CampoEtiqueta
                : System.IO.Path.GetFileNameWithoutExtension(dto.Archivo);
            // Names are capped at 50 characters.
            return nombre.Length <= 50 ? nombre : nombre[..50];
        }

        private static string NumAr(decimal? valor)
            => valor is null ? "vacío"
                : valor.Value.ToString("#,0.####", EsAr);

        private static List<Interfaces.LogAuditoriaFila> FilasAuditoriaAplicar(
            ListaPreciosPropuestaDTO dto, string campo,
            List<ListaPreciosFilaDTO> cambian,
            Dictionary<string, PrecioVivo> vivos, int cantidad)
        {
            // Una línea por artículo y una de cabecera.
            List<Interfaces.LogAuditoriaFila> rows = [];
            rows.Add(new Interfaces.LogAuditoriaFila(
                TextoAuditoria($"Aprobó el borrador y se escribieron {cantidad} artículos.", dto),
                cantidad, dto.Id, null, null));
            foreach (ListaPreciosFilaDTO fila in cambian)
            {
                // An article missing from vivos gets a null previous value, shown as "vacío" and
                // tagged "-".
                _ = vivos.TryGetValue(fila.CodigoInterno, out PrecioVivo? vivo);
                decimal? anterior = vivo?.Valor;
                string linea = $"Aprobó el borrador {dto.Id}. {campo} {fila.CodigoInterno}: " +
                    $"vio {NumAr(fila.Antes)}, en la base había {NumAr(anterior)}, " +
                    $"quedó {NumAr(fila.Despues)}.";
                // The blank check also ensures vivo was found, so vivo.Texto is not read on a
                // missing article.
                if (!string.IsNullOrWhiteSpace(vivo?.Texto))
                {
                    linea += $" Texto anterior: {vivo.Texto.Trim()}.";
                }
                // The bracketed tag repeats field, article, old and new values in invariant form
                // with up to eight decimals, independent of the readable text before it.
                linea += $" [rev {campo} {fila.CodigoInterno} {NumInv(anterior)} {NumInv(fila.Despues)}]";
                rows.Add(new Interfaces.LogAuditoriaFila(linea, null, fila.CodigoInterno, null, null));
            }
            return rows;
        }

        private Interfaces.MovPreciosAlta AltaLista(
            ListaPreciosPropuestaDTO dto, short usuari, string campo,
            List<ListaPreciosFilaDTO> filas,
            Dictionary<string, PrecioVivo> vivos)
        {
            List<Interfaces.MovPreciosLineaAlta> lineas = [];
            foreach (ListaPreciosFilaDTO fila in filas)
            {
                _ = vivos.TryGetValue(fila.CodigoInterno, out PrecioVivo? vivo);
                // Only BONIFI and PORUTI keep text forms. For them every row must carry a Despues
                // value, since it is read with Value.
                bool esTexto = campo == "BONIFI" || campo == "PORUTI";
                lineas.Add(new Interfaces.MovPreciosLineaAlta
                {
                    Articulo = fila.CodigoInterno,
                    Campo = campo,
                    Antes = vivo?.Valor,
                    Despues = fila.Despues,
                    TextoAnterior = esTexto ? vivo?.Texto : null,
                    TextoNuevo = esTexto
                        ? fila.Despues!.Value.ToString(EsAr)
                        : null
                });
            }
            // The original Excel is attached only when _excels returns one for this alias, user
            // and draft; otherwise the movement has no files.
            List<Interfaces.MovPreciosArchivoAlta> archivos = [];
            (string nombre, byte[] contenido)? guardado =
                _excels.TomarOriginal(AliasActual(), UsuarioActual(), dto.Id);
            if (guardado is not null)
            {
                archivos.Add(new Interfaces.MovPreciosArchivoAlta
                {
                    Nombre = guardado.Value.nombre,
                    Tipo = "EXCEL",
                    Contenido = guardado.Value.contenido
                });
            }
            return new Interfaces.MovPreciosAlta
            {
                Usuario = usuari,
                Importacion = dto.ImportacionNumero,
                Rubro = dto.RubroNumero,
                Campo = campo,
                Proveedor = NombreProveedor(dto.Archivo, dto.Rubro),
                Pedido = dto.Pedido,
                Borrador = dto.Id,
                Origen = "LISTA",
                Lineas = lineas,
                Archivos = archivos
            };
        }

        private string AliasActual()
        {
            // A missing context, user or claim gives an empty alias instead of null.
            return _http.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value ?? "";
        }

        private string UsuarioActual()
        {
            // This reads the "User" claim as text, unlike UsuariActual, which reads the numeric
            // "UserId" claim.
            return _http.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "User")?.Value ?? "";
        }

        private static string TextoAuditoria(string accion, ListaPreciosPropuestaDTO dto,
                                             int? importacion = null, string? etiqueta = null)
        {
            System.Text.StringBuilder texto = new();
            texto.AppendLine(accion);
            texto.Append("Archivo: ").AppendLine(dto.Archivo);
            texto.Append("Campo: ").Append(dto.CampoDestino).Append(" (").Append(dto.CampoEtiqueta).AppendLine(")");
            if (!string.IsNullOrWhiteSpace(dto.Rubro))
            {
                texto.Append("Rubro: ").AppendLine(dto.Rubro);
            }
            texto.Append("Código por: ").AppendLine(dto.CodigoPor);
            texto.Append("Borrador: ").AppendLine(dto.Id);
            // A null import fails the "is > 0" pattern, so the import line appears only for
            // positive numbers.
            if (importacion is > 0)
            {
                texto.Append("Importación: ").Append(importacion.Value).Append(' ').AppendLine(etiqueta);
            }
            // Lo que el usuario pidió queda en la bitácora palabra por palabra.
            string pedido = string.IsNullOrWhiteSpace(dto.Pedido)
                ? "(no quedó el texto del pedido)" : dto.Pedido.Trim();
            texto.Append("Pedido: ").Append(pedido);
            const int limiteBitacora = 10000;
            string armado = texto.ToString();
            // The assembled text, including the user's request word for word, is cut to 10000
            // characters.
            return armado.Length > limiteBitacora ? armado[..limiteBitacora] : armado;
        }

        // Lo que quedó recordado aprobado, dicho de forma reconocible la
        // próxima vez.
        private static string TextoRecordado(MemoriaProveedor memoria,
                                             CruceElegido cruce, decimal factor)
        {
            // Example: "Usé lo que quedó aprobado para Acme la vez anterior: rubro 12, unión por
            // código, factor 1,5." The category part is left out when it has no text, and the
            // factor part when it equals 1.
            System.Text.StringBuilder texto = new System.Text.StringBuilder("Usé lo que quedó aprobado para ")
                .Append(memoria.Proveedor).Append(" la vez anterior");
            texto.Append(": ");
            if (!string.IsNullOrWhiteSpace(cruce.Rubro.Texto))
            {
                texto.Append("rubro ").Append(cruce.Rubro.Texto).Append(", ");
            }
            texto.Append("unión por ").Append(EtiquetaClave(cruce.Clave));
            if (factor != 1m)
            {
                texto.Append(", factor ")
                    .Append(factor.ToString("0.####", EsAr));
            }
            return texto.Append('.').ToString();
        }

        private static string NumInv(decimal? valor)
            => valor is null ? "-"
                : valor.Value.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);

        private static void Asignar(ArticulosModel art, string campo, decimal valor)
        {
            // The text is formatted for every field but only stored for BONIFI and PORUTI, whose
            // text columns then mirror the number.
            string texto = valor.ToString(EsAr);
            // An unknown field changes nothing on the article.
            switch (campo)
            {
                case "COSREP":
                    art.Cosrep = valor;
                    break;
                case "PRELIS":
                    art.Prelis = valor;
                    break;
                case "BONIFI":
                    art.Bonifi = valor;
                    art.Strbon = texto;
                    break;
                case "PORUTI":
                    art.Poruti = valor;
                    art.Struti = texto;
                    break;
            }
        }
    }
}
