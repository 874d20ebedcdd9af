/*
 * Declares the in-memory model of a Firebird schema snapshot (tables with typed columns, indexes,
 * foreign keys, checks, generators, triggers and exception texts), plus small helpers that turn
 * parts of it into Postgres SQL. A lazily built list of embedded scripts is read from the assembly
 * once, on first access, and shared by all instances. Generated statements pass each identifier
 * through PostgresCrudo.Id rather than inserting raw names.
 */
using Comunes.Models;
using SabioAPI.GlobalUsings;
using SabioAPI.Services.Esquema;
using SabioAPI.Services.Consola.Estructura.Modelo;
using QuataTia.DTOs.Playground;
using SabioDbContext.Esquema;
using Serilog;
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using NL = Npgsql;

namespace SabioAPI.Services.Playground.Fabrica;

public sealed partial class PlaygroundMigracion:IProcesoLargo
{
	/// <summary>
	/// Lazy defers the resource scan until first use. The Lazy default is thread-safe, so
	/// concurrent callers share one read.
	/// </summary>
	private static readonly Lazy<IReadOnlyList<(string Nombre, string Contenido)>> Libreria=new(()=> {
		Assembly asm=typeof(PlaygroundMigracion).Assembly;
		// Only resources under the "migracion-postgres/" prefix are taken, sorted ordinally so the
		// list order does not depend on culture.
		return asm.GetManifestResourceNames()
			.Where(n=>n.StartsWith("migracion-postgres/", StringComparison.Ordinal))
			.OrderBy(n=>n,StringComparer.Ordinal)
			.Select(n=> {
				using Stream? s=asm.GetManifestResourceStream(n);
				using StreamReader r=new(s!);
				// The prefix is cut from the name, so "migracion-postgres/a.sql" is stored as
				// "a.sql" with the full text read to the end.
				return (n["migracion-postgres/".Length..],r.ReadToEnd());
			})
			.ToList();
	});
	/// <summary>
	/// Each expression has a composite-format {0} slot where a scale value is placed before the
	/// text can be used as SQL.
	/// </summary>
	internal static readonly (string Tabla,string Columna,string Expresion)[] ColumnasConEscalaDeOrigen={
			("V_ESTADISMOV_1","PORDES","cast(m.pordes as numeric(19,{0}))")
	};
	/// <summary>
	/// Fixed five-minute limit, held as a TimeSpan.
	/// </summary>
	private static readonly TimeSpan TopeVistaFirebird=TimeSpan.FromMinutes(5);

	/// <summary>
	/// Invariant culture keeps parsing independent of the server locale. Non-numeric text throws
	/// FormatException, and values outside the int range throw OverflowException.
	/// </summary>
	internal static int Entero(string s)
		=>int.Parse(s,CultureInfo.InvariantCulture);

	private sealed record Datos(string Alias,string Archivo,string Etiqueta,string Cliente,string Origen,string ErrorOrigen,string Destino,bool Reemplazar,EmpresaConfig Servidor,PlaygroundPostgresConfig Pg,string Dir,string Fbk,string Copia);

	internal sealed class Propio
	{
		public List<string> Tablas { get; set; }=[];
		public List<string> Columnas { get; set; }=[];
		public List<string> Vacias { get; set; }=[];
		public Diferido Diferido { get; set; }=new();
	}

	internal sealed class Diferido
	{
		public List<string> Indices { get; set; }=[];
		public List<string> Restricciones { get; set; }=[];
		public List<string> Triggers { get; set; }=[];
	}

	/// <summary>Foto del esquema Firebird: tablas, columnas, Ìndices, claves y chequeos. Sale de leer las tablas de sistema de la fuente.</summary>
	internal sealed class Catalogo
	{
		public List<Tabla> Tablas { get; set; }=[];

		public List<Indice> Indices { get; set; }=[];

		public List<ClaveForanea> ClavesForaneas { get; set; }=[];

		public List<Chequeo> Chequeos { get; set; }=[];

		public List<Generador> Generadores { get; set; }=[];

		public List<Disparador> Disparadores { get; set; }=[];

		/// <summary>
		/// Keys compare without case, so names differing only in letter case land on the same
		/// entry.
		/// </summary>
		public Dictionary<string,string> Excepciones { get; set; }=new(StringComparer.OrdinalIgnoreCase);
	}

	internal sealed class Tabla
	{
		public string Nombre { get; set; }="";
		public List<Columna> Columnas { get; set; }=[];
	}

	internal sealed class Columna
	{
		public string Nombre { get; set; }="";
		public int Tipo { get; set; }
		public int Subtipo { get; set; }
		public int Largo { get; set; }
		public int Escala { get; set; }
		public int Charset { get; set; }
		public bool NoNula { get; set; }
		public bool Calculada { get; set; }
		public string? Default { get; set; }
	}

	internal sealed class Indice
	{
		public string Tabla { get; set; }="";

		public string Nombre { get; set; }="";

		public bool Unico { get; set; }

		public bool Descendente { get; set; }

		public bool Inactivo { get; set; }

		public string Constraint { get; set; }="";

		public string NombreConstraint { get; set; }="";

		public string? Expresion { get; set; }

		public string? Condicion { get; set; }

		public List<string> Columnas { get; set; }=[];
	}

	internal sealed class ClaveForanea
	{
		public string Nombre { get; set; }="";
		public string Tabla { get; set; }="";
		public List<string> Columnas { get; set; }=[];
		public string Referida { get; set; }="";
		public List<string> ColumnasReferidas { get; set; }=[];
		/// <summary>
		/// Both actions start as RESTRICT and keep that value unless something sets them.
		/// </summary>
		public string AlModificar { get; set; }="RESTRICT";
		public string AlBorrar { get; set; }="RESTRICT";
	}

	internal sealed class Chequeo
	{
		public string Tabla { get; set; }="";

		public string Nombre { get; set; }="";

		public string Fuente { get; set; }="";
	}

	internal sealed class Generador
	{
		public string Nombre { get; set; }="";
		public long Valor { get; set; }
		/// <summary>
		/// Starts at 1 rather than 0 unless set otherwise.
		/// </summary>
		public long Incremento { get; set; }=1;
	}

	/// <summary>
	/// Trigger del catßlogo Firebird (RDB$TRIGGERS).
	/// </summary>
	internal sealed class Disparador
	{
		public string Nombre { get; set; } = "";
		public string? Tabla { get; set; }
		public int Tipo { get; set; }
		public int Posicion { get; set; }
		public bool Inactivo { get; set; }
		public bool SinCuerpo { get; set; }
	}

	/// <summary>Nombres Postgres de un vector de columnas.</summary>
	private static string Lista(IEnumerable<string> columnas)
		=>string.Join(", ",columnas.Select(PostgresCrudo.Id));

	/// <summary>Sentencia para añadir un chequeo tomada del origen.</summary>
	internal static string SentenciaChequeo(Chequeo ch)
		=>$"ALTER TABLE {PostgresCrudo.Id(ch.Tabla)} ADD CONSTRAINT {PostgresCrudo.Id(ch.Nombre)} {ch.Fuente.Trim()}";
}
