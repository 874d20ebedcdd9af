using Microsoft.AspNetCore.Http;

using SabioAPI.Extensions;

using Comunes.Models.Menu;

using QuataTia.DTOs.SistemaConfig;
using SabioDbContext;

using QuataTia;

namespace SabioAPI.Services;

/// <summary>
/// Arma el flujo de trabajo entre comprobantes a partir de las reglas guardadas en el parámetro
/// <c>REGLACOMPR</c> (texto con reglas <c>ORI-&gt;DES</c> separadas por <c>;</c>), valida que estén bien
/// formadas y que no formen ciclos, y devuelve los comprobantes involucrados.
/// </summary>
public class FlujoTrabajoService : ServiceErrorBase, IFlujoTrabajoService
{
    /// <summary>La clave de parámetro que guarda las reglas del flujo.</summary>
    private const string ParametroReglas = "REGLACOMPR";

    /// <summary>Cantidad máxima de niveles que se recorren al buscar ciclos.</summary>
    private const int MaxNiveles = 20;

    public FlujoTrabajoService(
        Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor,
        ISistemaConfigService sistemaConfig)
    {
        _httpContextAccessor = httpContextAccessor;
        _sistemaConfig = sistemaConfig;
    }

    private Microsoft.AspNetCore.Http.IHttpContextAccessor _httpContextAccessor;
    private ISistemaConfigService _sistemaConfig;

    public async Task<QuataTia.DTOs.SistemaConfig.FlujoTrabajoResponseDTO> ObtenerFlujoAsync()
    {
        // Both the company alias and the parameter lookups are lower-cased.
        var alias = _httpContextAccessor.HttpContext?.User?
            .Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();
        if (string.IsNullOrEmpty(alias))
            return new() { Success = false, Error = CreateUnauthorizedError("No hay empresa en la sesión. Volvé a iniciar sesión.") };

        try
        {
            var parametros = await _sistemaConfig.GetParametrosAsync(alias);
            var texto = parametros.TryGetValue(ParametroReglas, out var p) ? p.Texto1 ?? "" : "";
            // A missing or blank parameter means there is no workflow. That is a success, not an
            // error.
            if (string.IsNullOrWhiteSpace(texto))
                return new() { Success = true, HayReglas = false };

            var comprobantes = await _sistemaConfig.GetComprobantesAsync(alias);
            var reglas = new List<FlujoReglaDTO>();
            var usados = new List<SabioDbContext.ComprobantesModel>();

            foreach (var parte in texto.Split(';'))
            {
                if (string.IsNullOrWhiteSpace(parte)) continue;
                var regla = parte.Trim();
                // Length 8 after trimming fits two three-character codes around "->", as in
                // "ABC->XYZ". Spaces inside the rule make it fail this check.
                if (!regla.Contains("->") || regla.Length != 8)
                    return ErrorDeConfiguracion($"La regla {parte} esta mal formada.");

                var ambos = regla.Split(new[] { "->" }, StringSplitOptions.None);
                var codOrigen = ambos[0].Trim().ToUpperInvariant();
                var codDestino = ambos[1].Trim().ToUpperInvariant();
                if (!comprobantes.TryGetValue(codOrigen, out var origen))
                    return ErrorDeConfiguracion($"El comprobante {codOrigen} no existe.");
                if (!comprobantes.TryGetValue(codDestino, out var destino))
                    return ErrorDeConfiguracion($"El comprobante {codDestino} no existe.");
                // Only types up to 2 are accepted, which the message ties to sales or purchases.
                if (origen.Tipo > 2 || destino.Tipo > 2)
                    return ErrorDeConfiguracion($"La regla {parte} debe ser de ventas o compras.");
                if (string.Equals(codOrigen, codDestino, StringComparison.OrdinalIgnoreCase))
                    return ErrorDeConfiguracion("El comprobante de origen y destino son iguales " + parte);
                // Only the direct inverse of an earlier rule is rejected here. Longer loops are
                // caught by BuscarCiclo.
                if (reglas.Any(r => Igual(r.Origen, codDestino) && Igual(r.Destino, codOrigen)))
                    return ErrorDeConfiguracion($"La regla {parte} es inversa a una ya existente.");

                reglas.Add(new FlujoReglaDTO { Origen = codOrigen, Destino = codDestino });
                // A code can be added more than once here. The loop further down removes the
                // repeats.
                usados.Add(origen);
                usados.Add(destino);
            }

            if (reglas.Count == 0)
                return new() { Success = true, HayReglas = false };

            foreach (var r in reglas)
                r.EsInicial = !reglas.Any(x => Igual(x.Destino, r.Origen));
            if (!reglas.Any(r => r.EsInicial))
                return ErrorDeConfiguracion(
                    "No se encontró un comprobante inicial, recuerde que no puede haber flujos de trabajo cíclicos. \r\n Para recomenzar un circuito use copiar a partir de otro.");

            // This check runs after the initial-rule check, so BuscarCiclo always starts from at
            // least one initial rule.
            var ciclo = BuscarCiclo(reglas);
            if (ciclo is not null)
                    return ErrorDeConfiguracion($"Se encontró un flujo de trabajo cíclico con la regla: {ciclo.Origen}->{ciclo.Destino}\r\nRecuerde que para comenzar un nuevo circuito de trabajo puede usar copiar a partir de otro.");

            var nodos = await _sistemaConfig.LoadNodosAsync(false);
            var dtos = new List<FlujoComprobanteDTO>();
            var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Duplicates are dropped while keeping the order of first appearance across the rules.
            foreach (var c in usados)
            {
                var codigo = c.Codigo.Trim();
                if (vistos.Add(codigo))
                    dtos.Add(ADto(c, codigo, nodos));
            }

            // Reglas keeps the order of the parameter text, with EsInicial already filled in.
            return new() { Success = true, HayReglas = true, Reglas = reglas, Comprobantes = dtos };
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, "Error al armar el flujo de trabajo del alias {Alias}", alias);
            return new() { Success = false, Error = CreateGenericError("No se pudo leer el flujo de trabajo.", ex, 500) };
        }
    }

    /// <summary>
    /// Recorre las reglas por niveles a partir de las iniciales. Si una regla lleva a un comprobante que
    /// ya fue origen antes en su mismo camino, hay un ciclo y se devuelve esa regla.
    /// </summary>
    private static QuataTia.DTOs.SistemaConfig.FlujoReglaDTO? BuscarCiclo(List<FlujoReglaDTO> reglas)
    {
        // Level 0 holds the initial rules. Each later level holds the rules reached from each rule
        // of the previous level, with the origins of the rules that led to it.
        var niveles = new List<List<(FlujoReglaDTO Regla, List<string> Origenes)>>
            { reglas.Where(r => r.EsInicial).Select(r => (r, new List<string> { r.Origen })).ToList() };
        // A rule that no initial rule leads to can only be reached from a loop.
        var visitadas = new HashSet<FlujoReglaDTO>(niveles[0].Select(p => p.Regla));
        // The walk stops after 20 levels. A loop that starts deeper than that is not reported.
        for (int nivel = 1; nivel <= MaxNiveles; nivel++)
        {
            var siguientes = new List<(FlujoReglaDTO Regla, List<string> Origenes)>();
            foreach (var (previa, origenes) in niveles[nivel - 1])
            {
                // Every rule whose origin matches is followed from each previous rule.
                foreach (var siguiente in reglas.Where(r => Igual(r.Origen, previa.Destino)))
                {
                    // A destination that matches an origin earlier on the same path closes a loop.
                    if (origenes.Any(o => Igual(siguiente.Destino, o)))
                        return siguiente;
                    siguientes.Add((siguiente, [.. origenes, siguiente.Origen]));
                    visitadas.Add(siguiente);
                }
            }
            niveles.Add(siguientes);
                       if (siguientes.Count == 0) return reglas.FirstOrDefault(r => !visitadas.Contains(r));
        }
                   return null;
    }

    private static FlujoComprobanteDTO ADto(
        SabioDbContext.ComprobantesModel c,
        string codigo,
        List<Nodo> nodos)
    {
        // Only comprobantes whose table is MOVCONTABLES use frmVenCom. All other comprobantes use
        // frmNoCon.
        var formul = string.Equals((c.Tabla ?? "").Trim(), "MOVCONTABLES", StringComparison.OrdinalIgnoreCase)
            ? "frmVenCom" : "frmNoCon";
        var label = (c.Label ?? "").Trim();
        return new()
        {
            Codigo = codigo,
            Label = label.Length > 0 ? label : (c.Descri ?? "").Trim(),
            Tabla = (c.Tabla ?? "").Trim(),
            Tipo = c.Tipo,
            Signo = (c.Signo ?? "").Trim(),
            Afestk = c.Afestk,
            Sigstk = (c.Sigstk ?? "").Trim(),
            Cprstk = c.Cprstk ?? 0,
            Sigcpr = (c.Sigcpr ?? "").Trim(),
            Descpr = c.Descpr ?? false,
            Presup = c.Presup ?? 0,
            Formul = formul,
            UseCase = BuscarUseCase(nodos, formul, codigo),
        };
    }

    /// <summary>
    /// Busca el nodo de menú con el formulario indicado cuyo código termina en <c>"-"+codigo</c> y
    /// devuelve ese código, o vacío si no hay ninguno.
    /// </summary>
    private static string BuscarUseCase(List<Nodo> nodos, string formul, string codigo)
    {
        if (nodos is null || nodos.Count == 0) return "";
        // The "-" prefix makes code "ABC" match "X-ABC" but not "XABC".
        var sufijo = "-" + codigo;
        var nodo = nodos.Find(n =>
            (n.Formul ?? "").Trim().Equals(formul, StringComparison.OrdinalIgnoreCase)
            && (n.Codigo ?? "").Trim().EndsWith(sufijo, StringComparison.OrdinalIgnoreCase));
        return nodo is null ? "" : (nodo.Codigo ?? "").Trim();
    }

    // Comparación de códigos de comprobante sin distinguir mayúsculas.
    private static bool Igual(string a, string b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Success stays true on purpose. The error travels in ErrorReglas and HayReglas is set.
    /// </summary>
    private static FlujoTrabajoResponseDTO ErrorDeConfiguracion(string mensaje)
        => new() { Success = true, HayReglas = true, ErrorReglas = mensaje };
}
