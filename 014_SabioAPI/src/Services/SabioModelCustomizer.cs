using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Linq.Expressions;

namespace SabioAPI.Services
{
	/// <summary>
	/// Ajusta el modelo para poder mapearlo en Postgres y en Firebird
	/// </summary>
	public sealed class SabioModelCustomizer : RelationalModelCustomizer
	{
		public SabioModelCustomizer(ModelCustomizerDependencies dependencies)
		: base(dependencies)
		{
		}

		/// <summary>
		/// Fija las precisiones de las columnas decimales de artículos, movimientos de precios y versiones.
		/// </summary>
		public override void Customize(ModelBuilder modelBuilder, DbContext context)
		{
			// The base call applies the entity configuration first so the precisions below
			// override it.
			base.Customize(modelBuilder, context);

			modelBuilder.Entity<SabioDbContext.ArticulosModel>(e =>
			{
				e.Property(a => a.Cosrep).HasColumnType("NUMERIC(15,4)");
				e.Property(a => a.Prelis).HasColumnType("NUMERIC(15,4)");
				e.Property(a => a.Poruti).HasColumnType("NUMERIC(15,4)");
				e.Property(a => a.Bonifi).HasColumnType("NUMERIC(6,2)");
			});

			modelBuilder.Entity<SabioDbContext.DetmovpreciosModel>(e =>
			{
				e.Property(d => d.Antes).HasColumnType("NUMERIC(15,4)");
				e.Property(d => d.Despues).HasColumnType("NUMERIC(15,4)");
			});

			modelBuilder.Entity<SabioDbContext.Versiones_DetModel>(e =>
			{
				e.Property(d => d.Antnum).HasColumnType("NUMERIC(18,4)");
				e.Property(d => d.Desnum).HasColumnType("NUMERIC(18,4)");
			});

			// Lower-casing and the converters below apply only to Postgres; Firebird keeps the
			// model unchanged.
			if (context.Database.IsNpgsql())
				AjustarParaPostgres(modelBuilder.Model);
		}

		/// <summary>
		/// En Postgres pasa a minúsculas tablas, vistas, columnas y tipos de columna, mapea los TimeSpan a
		/// <c>time without time zone</c> y lee los decimales como en Firebird.
		/// </summary>
		private static void AjustarParaPostgres(IMutableModel model)
		{
			foreach (IMutableEntityType entity in model.GetEntityTypes())
			{
				string? tabla = entity.GetTableName();
				if (tabla != null)
					entity.SetTableName(tabla.ToLowerInvariant());

				string? vista = entity.GetViewName();
				if (vista != null)
					entity.SetViewName(vista.ToLowerInvariant());

				foreach (IMutableProperty prop in entity.GetProperties())
				{
					string? columna = prop.GetColumnName();
					if (columna != null)
						prop.SetColumnName(columna.ToLowerInvariant());

					Type innerType = Nullable.GetUnderlyingType(prop.ClrType) ?? prop.ClrType;

					string? tipo = prop.GetColumnType();
					// Explicit types such as "NUMERIC(15,4)" are lowered too; only properties
					// without one get the TimeSpan mapping.
					if (tipo != null)
						prop.SetColumnType(tipo.ToLowerInvariant());
					else if (innerType == typeof(System.TimeSpan))
						prop.SetColumnType("time without time zone");

					// Properties that already have a converter keep it and are not given the
					// Firebird reading.
					if (innerType == typeof(decimal) && prop.GetValueConverter() == null)
						prop.SetValueConverter(DecimalComoFirebird);
				}
			}
		}

		/// <summary>
		/// Writes go through unchanged; only values read back are adjusted.
		/// </summary>
		private static readonly ValueConverter<decimal, decimal> DecimalComoFirebird = new(v => v, v => LecturaComoFirebird.Decimal(v));
	}
}
