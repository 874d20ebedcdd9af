namespace SabioAPI.Services.Motores.Medidor;

/// <summary>El cliente del servidor del marcer: marca una pantalla sin pasar por el flujo del LLM.</summary>
public interface IMarcadorInterno
{
    Task<MarcaInterna> MarcarAsync(MarcaInternoRequest pedido, CancellationToken ct = default);
}
