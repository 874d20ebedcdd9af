using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data.Common;

namespace SabioDbContext
{
    public partial class SabioDbContext
    {
        /// <summary>Valores numerados de los formularios de configuración (FORMULARIOS_PARAM).</summary>
        public virtual DbSet<FormulariosParamModel> Formularios { get; set; }

        /// <summary>
        /// Primer Id de formulario libre: uno más que el mayor guardado, y nunca menos que <paramref name="desde"/>.
        /// </summary>
        public short FormNuevoId(long desde)
        {
            short mayor = Formularios.AsNoTracking().Select(f => (short?)f.Id).Max() ?? 0;
            return (short)Math.Max(desde, mayor + 1);
        }

        /// <summary>
        /// Marca habilitado el formulario <paramref name="id"/>: su valor <paramref name="nro"/> queda en 1.
        /// </summary>
        public async Task SetHabil(int nro, short id)
        {
            FormulariosParamModel fila = await Formularios.FirstOrDefaultAsync(f => f.Id == id && f.Nro == nro);
            if (fila == null)
            {
                Formularios.Add(new FormulariosParamModel { Id = id, Nro = (short)nro, Valor = 1 });
            }
            else
            {
                fila.Valor = 1;
            }
        }

        /// <summary>
        /// Próximo número de valor libre del formulario <paramref name="id"/>: uno más que el mayor guardado, y nunca
        /// menos que <paramref name="desde"/>.
        /// </summary>
        public async Task<short> FormSaveNuevoId(short id, int desde)
        {
            short mayor = await Formularios.AsNoTracking().Where(f => f.Id == id).Select(f => (short?)f.Nro).MaxAsync() ?? 0;
            return (short)Math.Max(desde, mayor + 1);
        }

        /// <summary>
        /// Lee el valor <paramref name="nro"/> del formulario <paramref name="id"/> en <paramref name="valor"/>;
        /// si no está guardado, <paramref name="valor"/> queda como vino. Devuelve 1 si lo encontró, 0 si no.
        /// </summary>
        public int FormSaveRun(short id, int nro, ref short valor)
        {
            FormulariosParamModel fila = Formularios.AsNoTracking().FirstOrDefault(f => f.Id == id && f.Nro == nro);
            if (fila == null)
            {
                return 0;
            }

            valor = fila.Valor;
            return 1;
        }

        /// <summary>Igual que <see cref="FormSaveRun"/>, devuelto como tarea.</summary>
        public Task<int> FormSaveRunAsync(short id, int nro, ref short valor)
        {
            return Task.FromResult(FormSaveRun(id, nro, ref valor));
        }

        /// <summary>
        /// Modelo de datos de UAUD01MD: los casos de uso llevan su ícono (USECASE.IMAGE1, que el tablero muestra).
        /// Si la base no tiene la columna, la agrega.
        /// </summary>
        public async Task EnsureUavDashboardIconSchemaAsync()
        {
            var entidad = Model.FindEntityType(typeof(UsecaseModel));
            var propiedad = entidad.FindProperty(nameof(UsecaseModel.Image1));
            ISqlGenerationHelper sql = this.GetService<ISqlGenerationHelper>();
            string tabla = sql.DelimitIdentifier(entidad.GetTableName());
            string columna = sql.DelimitIdentifier(propiedad.GetColumnName());

            DbConnection cn = Database.GetDbConnection();
            bool abrio = cn.State != System.Data.ConnectionState.Open;
            if (abrio)
            {
                await cn.OpenAsync();
            }

            try
            {
                using (DbCommand prueba = cn.CreateCommand())
                {
                    prueba.CommandText = $"SELECT {columna} FROM {tabla} WHERE 1 = 0";
                    try
                    {
                        await prueba.ExecuteNonQueryAsync();
                        return;
                    }
                    catch (DbException)
                    {
                        // The column is missing: it is added below.
                    }
                }

                using (DbCommand alta = cn.CreateCommand())
                {
                    alta.CommandText = $"ALTER TABLE {tabla} ADD {columna} VARCHAR({propiedad.GetMaxLength() ?? 40})";
                    await alta.ExecuteNonQueryAsync();
                }
            }
            finally
            {
                if (abrio)
                {
                    await cn.CloseAsync();
                }
            }
        }
    }
}
