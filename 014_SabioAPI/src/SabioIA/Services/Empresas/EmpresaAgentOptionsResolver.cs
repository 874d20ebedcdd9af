using Microsoft.Extensions.Options;
using SabioAPI.RalbeTia;
using RalbeTia.Sdk.Configuration;

namespace SabioAPI.SabioIA.Services.Empresas;

/// <summary>
/// La <see cref="IAgentOptionsResolver"/> del SDK, con la IA de la empresa del turno y el
/// modelo central del turno metidos DENTRO de las opciones del SDK.
/// </summary>
public sealed class EmpresaAgentOptionsResolver : IAgentOptionsResolver
{
   private readonly IOptions<RalbeTiaOptions> _global;
   private readonly IaEmpresaConfig _empresas;
   private readonly IaEmpresaActual _actual;
   private readonly AgentTurnAliasScope _turno;

   public EmpresaAgentOptionsResolver(IOptions<RalbeTiaOptions> global, IaEmpresaConfig empresas, IaEmpresaActual actual, AgentTurnAliasScope turno)
    {
       _global = global;
       _empresas = empresas;
       _actual = actual;
       _turno = turno;
    }

   /// <summary>Lo ya armado por esta instancia: se resuelve una sola vez.</summary>
   private RalbeTiaOptions? _vigente;

   /// <summary>
   /// Resolved once per instance. Later changes to the turn or to the current company during this
   /// instance's life are not picked up.
   /// </summary>
   public RalbeTiaOptions Current => _vigente ??= Resolver();

   /// <summary>Las opciones de la empresa, con la llave y la URL del modelo central cuando el turno tiene uno.</summary>
   /// <remarks>
   /// No corre ninguna consulta: elige las opciones con las que se va a correr.
   /// </remarks>
   private RalbeTiaOptions Resolver()
   {
      // The company options come first and the central model goes on top, so the central model
      // replaces the company's Anthropic key and URL.
      var empresa = _empresas.Agents(_actual.Alias, _global.Value);

      var central = _turno.ModeloCentral;
      // With no central model, the company options are returned as they are. For a call without a
      // company, these are the server options themselves.
      if (central is null) return empresa;

      // Copy again, because the object from Agents may be the shared server options.
      var opciones = empresa.Copiar();
      opciones.AnthropicApiKey = central.Pase;
      opciones.AnthropicBaseUrl = central.UrlBase;
      return opciones;
   }
}
