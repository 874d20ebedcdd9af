/*
 * Holds a visual's configuration and places a newly added visual on the 12-column desktop grid.
 * TamanoInicial gives a width and height from the type, and from the style for slicers. Lugar then
 * scans the occupied cells for the first spot where a rectangle of that size fits.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuataTia.DTOs.Tableros
{
    /// <summary>Un visual de la página: qué muestra y cómo.</summary>
    public class TableroVisualDTO
    {
        public string Id { get; set; } = string.Empty;
        public string Tipo { get; set; } = string.Empty;
        public string Titulo { get; set; }
        public string Subtitulo { get; set; }
        public List<string> Dimensiones { get; set; } = new List<string>();
        public List<string> Valores { get; set; } = new List<string>();
        public string Eje { get; set; }
        public string Serie { get; set; }
        public string Comparar { get; set; }
        public string Meta { get; set; }
        public int? Top { get; set; }
        public bool Otros { get; set; } = true;
        public string Orden { get; set; }
        public List<TableroFiltroDTO> Filtros { get; set; } = new List<TableroFiltroDTO>();
        public string Clic { get; set; } = "filtra";
        public string DobleClic { get; set; }
        public string Alcance { get; set; } = "pagina";
        public string Formato { get; set; }
        public string Texto { get; set; }
        public string Tendencia { get; set; }
        public string Campo { get; set; }
        public string Estilo { get; set; }
        public bool Multiple { get; set; } = true;
        public TableroFiltroDTO Defecto { get; set; }
        public string Color { get; set; }
        public string Tarjeta { get; set; }
        public Dictionary<string, string> Opciones { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>Tamaño y lugar de un visual que se está agregando.</summary>
    public static class TableroGrilla
    {
        /// <summary>Cuánto ocupa un visual nuevo, en columnas y filas de la grilla.</summary>
        public static (int Ancho, int Alto) TamanoInicial(TableroVisualDTO v)
        {
            switch (v.Tipo)
            {
                case "kpi": case "medidor": return (3, 3);
                case "segmentador":
                    // Slicers are sized by style: a list is narrow and tall, a period picker is
                    // wide and short, and any other style is 4 by 2.
                    return v.Estilo switch { "lista" => (3, 6), "periodo" => (6, 2), _ => (4, 2) };
                case "texto": return (6, 2);
                case "tabla": case "matriz": return (12, 7);
                case "embudo": case "dona": return (4, 6);
                default: return (6, 6);
            }
        }

        /// <summary>El primer lugar libre leyendo de izquierda a derecha y de arriba hacia abajo; si no cabe nada, al pie del último.</summary>
        public static (int X, int Y) Lugar(IReadOnlyList<TableroCeldaDTO> ocupadas, int w, int h)
        {
            // Scans up to 400 rows, trying each column where the width still fits. Right and
            // bottom edges are exclusive, so cells that only touch don't collide. Example: one
            // cell at X=0, W=6, Y=0, H=6 and a new 6 by 6 visual overlap for x = 0 to 5, so the
            // result is (6, 0).
            for (var y = 0; y < 400; y++)
            {
                for (var x = 0; x + w <= TableroReglas.Columnas; x++)
                    if (!ocupadas.Any(c => x < c.X + c.W && c.X < x + w && y < c.Y + c.H && c.Y < y + h))
                        return (x, y);
            }
            // Reached when nothing fits in those rows, for example a width over 12. The visual
            // then goes to column 0 below the lowest bottom edge, or to row 0 when the grid is
            // empty.
            return (0, ocupadas.Count == 0 ? 0 : ocupadas.Max(c => c.Y + c.H));
        }
    }
}
