using System.Globalization;
using System.Text;
using Microsoft.Extensions.Configuration;
using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda.Automatizaciones
{
    public sealed partial class AutomatizacionesService : ServiceErrorBase, IAutomatizacionesService
    {
        /// <summary>Quién corre la automatización: su responsable si tiene uno; si no, quien la creó.</summary>
        private static int Corredor(AutomatizacionConfigDTO config)
            => config.Responsable > 0 ? config.Responsable : config.CreadoPor;

        /// <summary>Si la empresa tiene la Agenda (sin ella sólo quedan los encargos a Selrovik).</summary>
        private bool ConAgenda(string alias) => AgendaService.Habilitada(_configuration, alias);

        /// <summary>El texto para comparar «contiene»: sin espacios de más, en minúsculas y sin tildes.</summary>
        private static string Normal(string? texto)
            => string.Concat((texto ?? string.Empty).Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD)
                .Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark));
    }
}
