using Microsoft.EntityFrameworkCore;

namespace SabioDbContext
{
    public partial class SabioDbContext
    {
        /// <summary>
        /// Tipo de TABLAS bajo el que se guardan los códigos de las cuentas, configurado en el
        /// parámetro TIPOTABLACUENTAS (Texto1). Vacío si no está configurado.
        /// </summary>
        public async Task<string> ObtenerCodigoTipoTablaCuentasAsync()
        {
            var texto = await Parametros.AsNoTracking()
                .Where(p => p.Codigo == "TIPOTABLACUENTAS")
                .Select(p => p.Texto1)
                .FirstOrDefaultAsync();
            return texto?.Trim() ?? string.Empty;
        }
    }
}
