using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Comunes;
using RalbeTia.Sdk.Core;
using RalbeTia.Sdk.Tools;
using SabioAPI.Services.Playground;
using QuataTia.DTOs.Playground;

namespace SabioAPI.RalbeTia
{
    /// <summary>
    /// Después de cada <i>escritura</i> exitosa en una demo del playground vacía sus cachés, para que
    /// la pantalla muestre los datos nuevos y no los que tenía guardados.
    ///
    /// <para>
    /// Es infraestructura, no prompt: una guardia que dependa de que el modelo se acuerde falla en
    /// la corrida más difícil de vigilar.
    /// </para>
    /// </summary>
    public sealed class RefrescarPlaygroundHook : IToolHook
    {
        private readonly SabioAPI.Interfaces.IPlaygroundService _playground;

        public RefrescarPlaygroundHook(SabioAPI.Interfaces.IPlaygroundService playground) => _playground = playground;

        public async ValueTask<ToolResult> DespuesAsync(ToolHookContext contexto, ToolResult resultado, CancellationToken cancellationToken)
        {
            // Only successful write tools run by a team principal trigger a refresh; everything
            // else passes through unchanged.
            if (resultado.IsError || contexto.Tool.Category != ToolCategory.Write || !contexto.Ejecucion.Principal.EsEmpresaEquipo)
                return resultado;
            Dictionary<string, PlaygroundDemoDTO> demos = PlaygroundBases.PorAlias(_playground);
            if (demos.Count == 0) return resultado;

            // El alias de datos del principal si es una demo; si no, la demo que nombra el argumento `demo`.
            string? alias;
            // The principal's own data alias wins over the `demo` argument when both name a demo.
            if (demos.ContainsKey(contexto.Ejecucion.Principal.AliasDatos))
                alias = contexto.Ejecucion.Principal.AliasDatos;
            else
            {
                string? demo = ToolArguments.GetString(contexto.Argumentos, "demo");
                // An empty `demo` argument or a name that resolves to no demo leaves the alias
                // null and skips the refresh.
                alias = string.IsNullOrEmpty(demo) ? null : PlaygroundResolverDemo.Resolver(_playground, demo).Item1?.Alias;
            }
            if (alias == null) return resultado;

            try
            {
                await _playground.LimpiarCachesAsync(alias, cancellationToken);
                // A new result is built so the model is told of the refresh; the other fields are
                // copied over from the original result.
                return new ToolResult
                {
                    ModelContent = resultado.ModelContent + "\n(La demo quedó refrescada: se vaciaron sus cachés, la pantalla ya lo muestra al recargar.)",
                    Facts = resultado.Facts, Truncated = resultado.Truncated, Huella = resultado.Huella, HerramientasACargar = resultado.HerramientasACargar,
                };
            }
            catch (Exception ex) when (ex is System.InvalidOperationException or System.Net.Http.HttpRequestException or TaskCanceledException)
            {
                // No se pudo refrescar: se avisa y se sigue
                MyLogger.logger.Warning(ex, "Playground: no se pudieron vaciar los cachés de {Alias} después de {Tool}", alias, contexto.Tool.Name);
                // A failed refresh does not turn the write into an error; the original result is
                // returned as it was.
                return resultado;
            }
        }
    }
}
