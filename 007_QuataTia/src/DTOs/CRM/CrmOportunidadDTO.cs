/*
 * Shapes the opportunity list filter, the opportunity as it is read, and the bodies used to save
 * one, change its status or mark it done. Every filter field is nullable, so an unset field stays
 * null rather than zero. The read shape derives its title and description from Problema, while the
 * save shape has no such properties.
 */
using System;

namespace QuataTia.DTOs.CRM
{
    public class CrmOportunidadesFiltroDTO
    {
        public int? Tipo { get; set; }
        /// <summary>
        /// The value SinResponsable, which is short.MaxValue or 32767, stands for no responsible,
        /// as that constant's note explains.
        /// </summary>
        public int? Responsable { get; set; }
        public int? Estado { get; set; }
        public int? Cuenta { get; set; }
        public string? Texto { get; set; }
        public int? DiasSinActividad { get; set; }
        /// <summary>
        /// Nullable booleans give three states: null leaves the choice unset, while true or false
        /// states it.
        /// </summary>
        public bool? IncluirRealizadas { get; set; }
        public bool? MostrarVencidas { get; set; }
        public int? Max { get; set; }
        /// <summary>El responsable por su nombre, además del número (se traduce a sus alias).</summary>
        public string? ResponsableNombre { get; set; }
        /// <summary>Los números de responsable que cuentan para el filtro (el pedido y sus alias).</summary>
        public int[]? Responsables { get; set; }
        /// <summary>El número que marca «sin responsable» en la columna heredada, que es un short.</summary>
        public const int SinResponsable = short.MaxValue;
    }

    public class CrmOportunidadDTO
    {
        public int Numero { get; set; }
        public int Tipo { get; set; }
        
        public string TipoNombre { get; set; } = string.Empty;
        
        public int Cuenta { get; set; }
        
        public string CuentaNombre { get; set; } = string.Empty;
        
        public int Estado { get; set; }
        
        public string EstadoNombre { get; set; } = string.Empty;
        
        public int Responsable { get; set; }
        
        public string ResponsableNombre { get; set; } = string.Empty;
        
        public int Motivo { get; set; }
        
        public string MotivoNombre { get; set; } = string.Empty;
        
        public int Usuario { get; set; }
        
        public string UsuarioNombre { get; set; } = string.Empty;
        
        public DateTime? FechaAlta { get; set; }
        
        public string Problema { get; set; } = string.Empty;

        public string Solucion { get; set; } = string.Empty;

        /// <summary>
        /// Computed on every read from Problema through CrmPlanner and has no setter. It cannot be
        /// set apart from Problema, and changing Problema changes both Titulo and Descripcion.
        /// </summary>
        public string Titulo => CrmPlanner.Titulo(Problema);
        public string Descripcion => CrmPlanner.Descripcion(Problema);
        public DateTime? Vencimiento { get; set; }
        public DateTime? Realizada { get; set; }
        public bool Pago { get; set; }
        public bool Vencida { get; set; }
        public CrmPlannerResumenDTO? Planner { get; set; }
        public bool Editable { get; set; }
    }

    public class CrmOportunidadGuardarDTO
    {
        public int Tipo { get; set; }
        public int Cuenta { get; set; }
        public int Estado { get; set; }
        public int Responsable { get; set; }
        public int Motivo { get; set; }
        /// <summary>
        /// Nullable here, while the read shape's Problema defaults to an empty string, so a body
        /// may leave it out.
        /// </summary>
        public string? Problema { get; set; }
        public string? Solucion { get; set; }
        public DateTime? FechaAlta { get; set; }
        public DateTime? Vencimiento { get; set; }
        
        public DateTime? Realizada { get; set; }
        public bool Pago { get; set; }
    }

    public class CrmOportunidadEstadoDTO
    {
        /// <summary>
        /// A plain int, so a body without it arrives as zero.
        /// </summary>
        public int Estado { get; set; }
    }

    public class CrmOportunidadRealizarDTO
    {
        public DateTime? Realizada { get; set; }
        public string? Solucion { get; set; }
        /// <summary>
        /// Nullable, so a body can mark the opportunity done without naming a new status.
        /// </summary>
        public int? Estado { get; set; }
    }
}
