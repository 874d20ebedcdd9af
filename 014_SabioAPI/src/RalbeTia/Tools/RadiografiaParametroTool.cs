/*
 * Read-only agent tool that shows what a general configuration parameter holds right now, field by
 * field, next to what the product catalog says about it, so the agent can see what a change would
 * overwrite. ExecuteAsync normalizes the code, fetches the stored snapshot from
 * IConfiguracionIAService and looks up the catalog document text. A null snapshot gives a "not
 * loaded" reply whose wording depends on whether ConfiguracionCatalogo or the document knows the
 * code. Otherwise every filled field is listed, and fields that CamposSecretos marks as secret
 * show only their length. Both replies start with the other-company notice from
 * ConfiguracionToolJson and return structured flags.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using RalbeTia.Sdk.Tools;
using SabioAPI.Interfaces;
using SabioAPI.Services;
using SabioAPI.Services.Comprobantes;
using SabioAPI.Services.Domain;

namespace SabioAPI.RalbeTia.Tools
{
    /// <summary>
    /// Qué tiene cargado hoy un parámetro y qué dice el catálogo de códigos.
    /// El significado de cada casillero es propio de cada parámetro —en uno NUMER1 son
    /// días de atraso y en otro un código de AFIP—, así que sin verlo no hay forma de
    /// saber qué se está pisando.
    /// </summary>
    public sealed class RadiografiaParametroTool : IAgentTool
    {
        /// <summary>
        /// Descriptor uses this constant as the tool name.
        /// </summary>
        public const string ToolName = "radiografia_parametro";

        /// <summary>
        /// Source of the stored parameter snapshot.
        /// </summary>
        private readonly IConfiguracionIAService _configuracion;
        /// <summary>
        /// Used only to build the other-company notice at the top of each reply.
        /// </summary>
        private readonly IConfiguracionEmpresasService _empresas;
        /// <summary>
        /// Used only to decide which text fields of this parameter count as secrets.
        /// </summary>
        private readonly IClavesAutorizacionService _claves;

        public RadiografiaParametroTool(
            IConfiguracionIAService configuracion,
            IConfiguracionEmpresasService empresas,
            IClavesAutorizacionService claves)
        {
            _configuracion = configuracion;
            _empresas = empresas;
            _claves = claves;
        }

        /// <summary>
        /// The schema requires codigo. The 10-character limit in its description is not checked in
        /// this class.
        /// </summary>
        public ToolDescriptor Descriptor { get; } = new()
        {
            Name = ToolName,
            Description =
                "Qué tiene cargado hoy un parámetro general, casillero por casillero, y lo que dice de\r\n" +
                "él el catálogo (Agente/ParametrosCatalogo.md): qué hace, qué es cada casillero y si es\r\n" +
                "uno de los que ningún código lee.\r\n" +
                "\r\n" +
                "Llamala SIEMPRE antes de proponer un cambio. El significado de cada casillero es\r\n" +
                "propio de cada parámetro —NUMER1 son días en uno y un código de AFIP en otro—, así\r\n" +
                "que sin mirar qué hay no se puede saber qué se está pisando. Si trae lo del catálogo,\r\n" +
                "no lo busques en el código ni vuelvas a leer el catálogo.\r\n" +
                "\r\n" +
                "Las claves no se muestran: sale cuántos caracteres tiene, nunca el valor.\r\n" +
                "\r\n" +
                "Si el parámetro no está en esta base, la respuesta lo dice: puede haber que crearlo,\r\n" +
                "y crear la fila ya prende la función para varios parámetros.",
            ParametersSchema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["codigo"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] = "Código del parámetro (máximo 10 caracteres).",
                    },
                },
                ["required"] = new JsonArray("codigo"),
            },
            Category = ToolCategory.Read,
            RequiredCapability = "agent.configuracion",
            RequiereAlcanceEmpresa = true,
            Limits = new ToolLimits(8000, 60),
        };

        public string DescribeCall(JsonElement arguments)
        {
            // A missing codigo, or one that is not a JSON string (for example the number 5), gives
            // the generic label.
            if (!arguments.TryGetProperty("codigo", out var codigo) ||
                codigo.ValueKind != JsonValueKind.String)
            {
                return "Mirando un parámetro general";
            }

            return $"Mirando el parámetro {codigo.GetString()}";
        }

        public async Task<ToolResult> ExecuteAsync(
            JsonElement arguments,
            ToolExecutionContext context,
            CancellationToken cancellationToken)
        {
            // A missing or non-string codigo becomes an empty string. Otherwise it is trimmed and
            // upper-cased, so " abc " becomes "ABC" before it reaches the service and catalog
            // lookups.
            var codigo = (arguments.TryGetProperty("codigo", out var c) && c.ValueKind == JsonValueKind.String
                ? c.GetString() ?? string.Empty
                : string.Empty).Trim().ToUpperInvariant();

            // A null result means this company has no row for the code.
            var dto = await _configuracion.RadiografiaParametroAsync(
                    context.Principal.AliasDatos, codigo, cancellationToken)
                .ConfigureAwait(false);

            // Looked up before the branch because both the missing and the existing replies use
            // it.
            var proposito = ParametrosCatalogoDoc.Describir(codigo);
            if (dto is null)
            {
                var enCatalogo = ConfiguracionCatalogo.Buscar(codigo);
                // If neither ConfiguracionCatalogo nor the catalog document knows the code, the
                // reply suggests a literal codigo_grep before creating it. Otherwise it says the
                // product knows the code and adds the catalog name when ConfiguracionCatalogo has
                // an entry.
                var base_ = enCatalogo is null && proposito is null
                    ? $"Esta empresa no tiene cargado {codigo}, y el catálogo del producto tampoco lo conoce. " +
                      "Antes de crearlo, confirmá que algo lo lea: codigo_grep con el código (literal=true); " +
                      "sin resultados, no lo lee nadie."
                    : $"Esta empresa no tiene cargado {codigo}, pero el producto sí lo conoce" +
                      (enCatalogo is null ? "" : $" ({enCatalogo.Nombre})") + ". " +
                      "Para varios parámetros, crear la fila ya prende la función.";
                var sb = new StringBuilder(ConfiguracionToolJson.DeOtraEmpresa(context, _empresas)).Append(base_);
                if (proposito is not null)
                {
                    sb.Append("\n\n### Qué dice el catálogo\n").Append(proposito);
                }

                // en_catalogo is true when either catalog source knows the code, even though the
                // row is missing.
                return ToolResult.Ok(sb.ToString(), new Dictionary<string, object?>
                {
                    ["existe"] = false,
                    ["en_catalogo"] = enCatalogo is not null || proposito is not null,
                });
            }

            // Set of field names, such as "TEXTO1", whose values must be masked.
            var secretos = ConfiguracionIAService.CamposSecretos(_claves, dto.Codigo, dto.Descri);

            var text = new StringBuilder(ConfiguracionToolJson.DeOtraEmpresa(context, _empresas));
            text.Append("## ").Append(dto.Codigo).Append(" — ").Append(dto.Descri).Append('\n');
            text.Append('\n')
                .Append(dto.EnCatalogoDelProducto
                    ? $"El catálogo de códigos del producto lo conoce ({dto.Proposito})."
                    : "El catálogo de códigos del producto NO lo incluye.")
                .Append('\n');

            // Uses CamposConValor to decide between the "all empty" line and the list. The list
            // itself checks each field on its own.
            if (dto.CamposConValor.Count == 0)
            {
                text.Append("\nTodos los casilleros están vacíos.\n");
            }
            else
            {
                text.Append("\nCasilleros con valor:\n");
                // Booleans and numbers are printed only when not null, and dates as dd/MM/yyyy.
                if (dto.Boole1 is not null) text.Append("- BOOLE1: ").Append(dto.Boole1).Append('\n');
                if (dto.Boole2 is not null) text.Append("- BOOLE2: ").Append(dto.Boole2).Append('\n');
                if (dto.Numer1 is not null) text.Append("- NUMER1: ").Append(Numero(dto.Numer1)).Append('\n');
                if (dto.Numer2 is not null) text.Append("- NUMER2: ").Append(Numero(dto.Numer2)).Append('\n');
                if (dto.Fecha1 is not null) text.Append("- FECHA1: ").Append(dto.Fecha1.Value.ToString("dd/MM/yyyy")).Append('\n');
                if (dto.Fecha2 is not null) text.Append("- FECHA2: ").Append(dto.Fecha2.Value.ToString("dd/MM/yyyy")).Append('\n');

                // Text fields go through Texto, which skips blank values and masks secrets.
                Texto(text, "TEXTO1", dto.Texto1, secretos);
                Texto(text, "TEXTO2", dto.Texto2, secretos);
                Texto(text, "MEMO1", dto.Memo1, secretos);
                Texto(text, "MEMO2", dto.Memo2, secretos);
                Texto(text, "CONFIG", dto.Config, secretos);
            }

            // Service warnings are listed as given, one per line.
            if (dto.Avisos.Count > 0)
            {
                text.Append("\nPara tener en cuenta:\n");
                foreach (var aviso in dto.Avisos)
                {
                    text.Append("- ").Append(aviso).Append('\n');
                }
            }

            if (proposito is not null)
            {
                // Catalog text tells the agent that it already knows what each field means.
                text.Append("\n### Qué dice el catálogo\n").Append(proposito)
                    .Append("\nCon esto alcanza para saber qué es cada casillero: no lo busques en el código.\n");
            }
            else
            {
                // Without a catalog entry the agent is told how to look for readers in the code,
                // and to propose the change anyway with a caveat.
                text.Append("\nEl catálogo no lo describe. Si tenés codigo_grep, buscá el código (literal=true); si sólo ")
                    .Append("aparece Esquema/ConfigCodigos.cs, buscá también el nombre de la constante y leé lo que lo usa. ")
                    .Append("Sin lectores, es «sin lector conocido»: proponé igual con esa salvedad.\n");
            }

            // Shown whenever at least one field is secret, whether or not that field currently has
            // a value.
            if (secretos.Count > 0)
            {
                text.Append(
                    "\nEs una clave: no repitas ni el valor anterior ni el nuevo en el texto para el usuario.\n");
            }

            // en_catalogo counts the product catalog flag from the service or the catalog document
            // text.
            return ToolResult.Ok(text.ToString(), new Dictionary<string, object?>
            {
                ["existe"] = true,
                ["campos_con_valor"] = dto.CamposConValor.Count,
                ["en_catalogo"] = dto.EnCatalogoDelProducto || proposito is not null,
            });
        }

        /// <summary>
        /// Values that are empty or whitespace only are skipped. For a secret field only the
        /// trimmed length is shown, so "  abc123 " reports 6 characters. Other values go through
        /// Corto.
        /// </summary>
        private static void Texto(StringBuilder sb, string campo, string? valor, HashSet<string> secretos)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return;
            }

            var linea = secretos.Contains(campo)
                ? $"clave cargada ({valor.Trim().Length} caracteres; no se muestra)"
                : Corto(valor);
            sb.Append("- ").Append(campo).Append(": ").Append(linea).Append('\n');
        }

        /// <summary>
        /// The "0.####" format keeps up to four decimals and drops trailing zeros: 30.50 prints
        /// "30.5" and 1.123456 rounds to "1.1235". The decimal separator follows the current
        /// culture.
        /// </summary>
        private static string Numero(decimal? valor)
        {
            return valor?.ToString("0.####") ?? "";
        }

        private static string Corto(string? texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
            {
                return "";
            }

            // Values longer than 120 UTF-16 characters are cut to the first 120 with "…" added, so
            // a 200-character value shows 120 characters plus the ellipsis.
            return texto.Length <= 120 ? texto : texto.Substring(0, 120) + "…";
        }
    }
}
