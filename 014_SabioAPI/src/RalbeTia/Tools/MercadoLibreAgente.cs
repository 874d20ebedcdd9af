using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using SabioAPI.Extensions;
using SabioAPI.Services;
using SabioAPI.Services.MercadoLibre;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.MercadoLibre;

namespace SabioAPI.RalbeTia.Tools;

/// <summary>Lo que comparten las herramientas de Mercado Libre: el permiso, la respuesta y los sellos.</summary>
/// <remarks>
/// La cuenta de Mercado Libre es del ALIAS, no del usuario que mira el panel.
/// </remarks>
internal static partial class MercadoLibreAgente
{
    internal static readonly TimeSpan Vigencia = TimeSpan.FromMinutes(30);

    internal static readonly ConcurrentDictionary<string, Previa> Previas = new(StringComparer.OrdinalIgnoreCase);

    private static readonly JsonSerializerOptions Muestra = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Por alias y usuario: dos usuarios del mismo alias tienen cada uno su previa.</summary>
    internal static string Clave(ToolExecutionContext context)
        => context.Principal.Alias + "|" + context.Principal.Usuario;

    /// <summary>
    /// Solo el rol InternoRoot o quien tenga permiso a alguno de los casos de uso que abren Mercado Libre
    /// (<see cref="MercadoLibreMenu.CodigosAsync"/>); null si puede seguir.
    /// </summary>
    internal static async Task<ToolResult?> SinPermisoAsync(IHttpContextAccessor http, ISistemaConfigService sistema,
        ISabioDbContextFactory dbFactory, ToolExecutionContext context)
    {
        // La cuenta que se toca es la de la empresa de la sesión, no la de una empresa consultada.
        if (context.Principal.ConsultaOtraEmpresa)
            return ToolResult.Error("Mercado Libre se maneja en la empresa de tu sesión, no en la consultada.");

        var sesion = http.HttpContext?.User;
        var alias = sesion?.GetAlias()?.Trim();
        if (!string.Equals(alias, context.Principal.Alias, StringComparison.OrdinalIgnoreCase))
            return ToolResult.Error("Mercado Libre se maneja desde una charla con la sesión abierta (no en segundo plano).");

        if (sesion!.IsInRole("InternoRoot"))
            return null;

        await using var db = dbFactory.CreateDbContext(context.Principal.Alias);
        foreach (var codigo in await MercadoLibreMenu.CodigosAsync(db, context.Principal.Alias))
        {
            if (await sistema.TienePermisoAsync(context.Principal.Alias, codigo))
                return null;
        }

        return ToolResult.Error("El usuario no tiene permiso para la app de Mercado Libre: lo da Seguridad. No busques otro camino.");
    }

    /// <summary>Una respuesta que no salió corta la herramienta con lo que dijo el servicio.</summary>
    internal static void Fallo(ResponseModelDTO? respuesta)
    {
        if (respuesta is null || !respuesta.Success || respuesta.Error is not null)
            throw new ArgumentException(respuesta?.Error?.Detail ?? "Mercado Libre no contestó: probá de nuevo en un rato.");
    }

    /// <summary>Muestra los datos como JSON, con las listas largas recortadas.</summary>
    internal static ToolResult Mostrar(string titulo, object datos, bool hayMas = false)
    {
        var nodo = JsonSerializer.SerializeToNode(datos, datos.GetType(), Muestra);
        var recortado = nodo is not null && TiendanubeAgente.Recortar(nodo);
        return ToolResult.Ok($"## {titulo}\n\n```json\n{nodo?.ToJsonString(Muestra)}\n```", null, hayMas || recortado);
    }

    /// <summary>Un atributo de la ficha o de la categoría como lo lee el agente; con `buscar`, solo los valores que lo contienen.</summary>
    internal static object Atributo(MercadoLibreAtributoDTO atributo, string? buscar = null)
    {
        var valores = string.IsNullOrWhiteSpace(buscar)
            ? atributo.Valores
            : atributo.Valores.Where(v => v.Texto.Contains(buscar, StringComparison.OrdinalIgnoreCase)).ToList();
        return new
        {
            id = atributo.Id,
            nombre = atributo.Nombre,
            valor = atributo.Valor,
            obligatorio = atributo.Obligatorio ? true : (bool?)null,
            recomendado = atributo.Recomendado ? true : (bool?)null,
            deVariante = atributo.DeVariante ? true : (bool?)null,
            tipo = atributo.Tipo,
            valores = valores.Count > 0 ? valores.Select(v => new { id = v.Clave, nombre = v.Texto }).ToList() : null,
            unidades = atributo.Unidades.Count > 0 ? atributo.Unidades : null,
        };
    }

    /// <summary>Sello corto de las etiquetas: lo que se confirma tiene que ser lo mismo que se mostró.</summary>
    internal static string Huella(IEnumerable<string> etiquetas)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', etiquetas)))).Substring(0, 12).ToLowerInvariant();

    /// <summary>Una etiqueta HTML en un texto que tiene que ir plano.</summary>
    [GeneratedRegex(@"<\s*/?\s*[a-zA-Z][^>]*>")]
    internal static partial Regex Html();

    /// <summary>Datos de contacto o links, que Mercado Libre no deja en la descripción: mails, direcciones web y teléfonos.</summary>
    [GeneratedRegex(@"(https?://\S+|www\.\S+|[\w.+-]+@[\w-]+(\.[\w-]+)+|\+?\d[\d\s().-]{7,}\d)", RegexOptions.IgnoreCase)]
    internal static partial Regex Contacto();

    /// <summary>Lo previsualizado: se aplica en otro turno, dentro de <see cref="Vigencia"/> y con la misma huella.</summary>
    internal sealed record Previa(string TurnId, DateTime Cuando, string Huella, List<Operacion> Operaciones);

    internal sealed record Operacion(string Etiqueta, Func<CancellationToken, Task<string>> Aplicar);
}
