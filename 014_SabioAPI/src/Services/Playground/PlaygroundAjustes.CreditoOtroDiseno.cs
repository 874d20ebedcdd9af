using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Playground;

namespace SabioAPI.Services.Playground;

// Otro diseño del crédito global de PlaygroundAjustes, sacado de PlaygroundAjustes.cs: lee el alta de
// la demo con IPlaygroundService.Demos, PreguntasAsync y EscenarioAsync y el monto de
// PlaygroundAjusteDTO.Importe/Quien, que ningún archivo tiene. «credito» lo hace AjustarLimiteAsync
// (PlaygroundAjustes.LimiteCredito.cs). Queda fuera de la compilación (ver SabioAPI.csproj).
public sealed partial class PlaygroundAjustes
{
    /// <summary>
    /// Credito global de la demo: las cuentas pasan a tomar el límite de este monto. La
    /// interpretacion del monto depende de si el alta de la demo resta lo ya pedido del
    /// crédito de la cuenta.
    /// </summary>
    private async Task<string> CreditoAsync(string alias, PlaygroundAjusteDTO c, CancellationToken ct)
    {
        var da = c.Importe ?? throw new ArgumentException("Decí el importe en `importe` (numérico; `0` para sacar el límite).");
        // Zero is accepted and means the accounts end up with no credit. Only negative amounts are
        // rejected.
        if (da < 0) throw new ArgumentException("El límite de credito no puede ser negativo.");

        var demo = playground.Demos().Find(d => string.Equals(d.Alias, alias, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("No hay una demo «" + alias + "».");

        var preguntas = await playground.PreguntasAsync(demo.Alias, ct);
        if (!preguntas.Success)
            throw new InvalidOperationException("No pude leer las preguntas de la demo: " + (preguntas.Detalle ?? preguntas.Operacion));
        var respuestas = preguntas.Preguntas.Find(p => p.Codigo == PreguntaQuienCompra)?.Respuestas.Select(r => r.Texto).ToList() ?? [];
        // An explicit Quien must match one of the answers, ignoring case. Without one, the vendor
        // answer is preferred, then the first answer, then an empty string when the question does
        // not exist.
        var respuesta = !string.IsNullOrWhiteSpace(c.Quien)
            ? respuestas.Find(r => string.Equals(r, c.Quien, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("«" + c.Quien + "» no es una respuesta del flujo de alta. Son: " + string.Join(", ", respuestas) + ".")
            : respuestas.Contains(OpcionVendedores) ? OpcionVendedores : respuestas.FirstOrDefault() ?? "";

        // The onboarding scenario is read only to know whether the amount is checked against what
        // has already been ordered. This changes the wording of the reply, not what is written.
        var escenario = await playground.EscenarioAsync(demo.Alias, respuesta, false, ct);
        if (!escenario.Success)
            throw new InvalidOperationException("No pude leer el alta de esa demo: " + (escenario.Detalle ?? escenario.Operacion));

        // El monto vale distinto según el alta: con limclcred el chequeo global de la demo
        // resta lo ya pedido antes de comparar; con exedecred compara contra el límite solo.
        bool limclcred = escenario.CreditoDelPedidoResta;
        string que = da == 0 ? "queda sin crédito" : $"toma un límite de {da}";
        int clientes = 0;
        bool primera = true;
        string que2 = que;
        string que3 = que;
        while (primera)
        {
            await using var db = dbFactory.CreateDbContext(demo.Alias);
            primera = false;
            // Every account is updated, not only the client accounts (Tipo 1). The count shown to
            // the user is this total.
            var cuentasDelTotal = await db.Cuentas.Select(c => c.Numint).ToListAsync(ct);
            clientes = cuentasDelTotal.Count;
            if (clientes > 0)
            {
                await PonerLimiteAsync(db, cuentasDelTotal, da, ct);
            }

            que2 = (limclcred ? "«limclcred» (el chequeo global resta lo ya pedido antes de comparar)" : "«exedecred»") + " paga en pesos: " + que;
            que3 = limclcred ? (da == 0 ? "limclcred=-1" : "limclcred>=" + da) : (da == 0 ? "exedecred=1" : "exedecred=0");
        }

        return $"Crédito global de la demo «{demo.Alias}»: {que2}. Los {clientes} clientes (cuentas) tienen ahora {que3}.";
    }
}
