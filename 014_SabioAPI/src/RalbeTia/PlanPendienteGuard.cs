using System;
using System.Collections.Generic;
using System.Linq;
using RalbeTia.Sdk.Core;
using RalbeTia.Sdk.Evaluation;
using RalbeTia.Sdk.Tools;
using QuataTia.DTOs.RalbeTia;

namespace SabioAPI.RalbeTia
{
    /// <summary>
    /// No deja cerrar un turno que tocó tarjetas del canvas sin un plan redactado después del último
    /// cambio, mientras queden renglones sin hacer. Se aplica sólo cuando el turno tiene redactar_plan
    /// y no hubo grabación.
    /// </summary>
    public sealed class PlanPendienteGuard : ITurnClosureGuard
    {
        private readonly PlanIAStore _planes;
        private readonly PlanIAComposer _composer;

        public PlanPendienteGuard(PlanIAStore planes, PlanIAComposer composer)
        {
            _planes = planes;
            _composer = composer;
        }

        public string? MotivoParaNoCerrar(AgentTurnRequest request, DateTimeOffset inicioTurno, IReadOnlyList<IAgentTool> toolset, TurnToolLog registroDelTurno)
        {
            // Sin redactar_plan en el set no hay forma de cumplir: para los proyectos que no trabajan
            // con un plan la regla se desprende sola.
            if (!toolset.Any(t => string.Equals(t.Descriptor.Name, "redactar_plan", StringComparison.OrdinalIgnoreCase)))
                return null;

            // Si el turno grabó, no se exige el plan.
            if (registroDelTurno.HuboGrabacion(0))
                return null;

            PlanIARegistro? plan = _planes.PorSesion(request.Principal.Alias, request.Principal.Usuario, request.SessionId);
            // sin plan, o sin tarjetas tocadas en este turno: no hay nada que cerrar.
            if (plan is null || plan.UltimaTarjetaUtc < inicioTurno.UtcDateTime)
                return null;
            // Plan redactado después de la última mutación de tarjetas: ya está al día.
            if (plan.Plan is not null && plan.Plan.CreadoUtc >= plan.UltimaTarjetaUtc)
                return null;

            // Lo único que este refuerzo garantiza: que no queden renglones sueltos detrás de un plan que se dio por hecho
            List<PlanIARenglon> renglones = _composer.Renglones(request.Principal.AliasDatos, request.Principal.Usuario);
            // With every row done there is nothing left loose, so the turn may close even with a
            // stale plan.
            if (!renglones.Any(r => !r.Hecho))
                return null;

            // A non-null return keeps the turn open and is the instruction for the model to draft
            // the plan and close.
            return "En este turno quedaron renglones en tarjetas del canvas y el plan no se cerró. Llamá `redactar_plan` ahora: título; en no_se_hace cada punto del pedido que no quedó en ninguna tarjeta, con el motivo que dieron los especialistas; en decisiones lo que dijeron que el usuario debe decidir, atado al renglón. Después cerrá con ## Conclusión en una oración en negrita y, debajo, lo que los especialistas marcaron «Para el usuario:» en una o dos líneas, sin pegar sus informes.";
        }
    }
}
