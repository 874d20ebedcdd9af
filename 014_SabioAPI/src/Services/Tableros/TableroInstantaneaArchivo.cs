using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using SabioAPI.Services.Cubos;

namespace SabioAPI.Services.Tableros;

/// <summary>
/// La instantánea de un cubo a disco, en formato propio: columnas como bloques binarios,
/// comprimidas con brotli. Las dimensiones se guardan dictionary-encoded tal y como viven
/// en memoria —diccionario + códigos—, así que leerlas no exige parsear texto.
/// </summary>
/// <remarks>
/// Las fechas van como su <c>DayNumber</c> en 32 bits.
/// </remarks>
internal static class TableroInstantaneaArchivo
{
    /// <summary>
    /// The first int32 of the decompressed stream; Leer rejects any file whose first value differs.
    /// </summary>
    private const int Firma = 0x31425453; // "STB1"

    private const byte TipoDimension = 1;

    private const byte TipoNumero = 2;

    private const byte TipoFecha = 3;

    /// <summary>
    /// Escribe <paramref name="datos"/> en <paramref name="ruta"/> con brotli rápido
    /// (<c>Fastest</c>). Se escribe primero a un temporal junto al destino y luego se
    /// reemplaza el destino, para que nunca quede a medio escribir.
    /// </summary>
    public static void Escribir(string ruta, CuboDatos datos)
    {
        // GetDirectoryName must return non-null here, so ruta must include a directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
        // A random suffix keeps concurrent writers of the same path from sharing a temporary file.
        var tmp = ruta + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        using (var archivo = File.Create(tmp))
        using (var comp = new BrotliStream(archivo, CompressionLevel.Fastest))
        using (var w = new BinaryWriter(comp, Encoding.UTF8))
        {
            w.Write(Firma);
            w.Write(datos.Filas);
            w.Write(datos.MsCarga);
            w.Write(datos.Columnas.Count);
            foreach (CuboColumna columna in datos.Columnas)
            {
                switch (columna)
                {
                    case CuboColumnaDimension d:
                        w.Write(TipoDimension);
                        w.Write(d.Nombre);
                        // The order written here (labels, a flag, the optional int64 values for
                        // each label, then one code per row) must match Leer exactly. Row counts
                        // are not stored per column; every column is assumed to hold exactly Filas
                        // values.
                        w.Write(d.Etiquetas.Length);
                        foreach (string e in d.Etiquetas) w.Write(e);
                        w.Write(d.ValoresEnteros is not null);
                        if (d.ValoresEnteros is not null)
                            foreach (long v in d.ValoresEnteros) w.Write(v);
                        foreach (int c in d.Codigos) w.Write(c);
                        break;
                    case CuboColumnaNumero n:
                        w.Write(TipoNumero);
                        w.Write(n.Nombre);
                        foreach (double v in n.Valores) w.Write(v);
                        break;
                    case CuboColumnaFecha f:
                        w.Write(TipoFecha);
                        w.Write(f.Nombre);
                        foreach (int v in f.Dias) w.Write(v);
                        break;
                }
            }
        }
        // The move happens only after the using blocks have flushed and closed the Brotli stream;
        // moving earlier would publish a truncated file.
        File.Move(tmp, ruta, overwrite: true);
    }

    public static CuboDatos? Leer(string ruta)
    {
        if (!File.Exists(ruta)) return null;
        try
        {
            using var archivo = File.OpenRead(ruta);
            using var comp = new BrotliStream(archivo, CompressionMode.Decompress);
            using var r = new BinaryReader(comp, Encoding.UTF8);
            // A wrong signature means an unknown file, so the method returns null and the caller
            // falls back to reading the database.
            if (r.ReadInt32() != Firma) return null;
            int filas = r.ReadInt32();
            long msCarga = r.ReadInt64();
            int columnas = r.ReadInt32();
            var lista = new List<CuboColumna>(columnas);
            for (int i = 0; i < columnas; i++)
            {
                byte tipo = r.ReadByte();
                string nombre = r.ReadString();
                switch (tipo)
                {
                    case TipoDimension:
                    {
                        string[] etiquetas = new string[r.ReadInt32()];
                        for (int e = 0; e < etiquetas.Length; e++) etiquetas[e] = r.ReadString();
                        long[]? enteros = null;
                        if (r.ReadBoolean())
                        {
                            enteros = new long[etiquetas.Length];
                            for (int e = 0; e < enteros.Length; e++) enteros[e] = r.ReadInt64();
                        }
                        // Each column is read with the header's row count, so a mismatch between
                        // the writer's row count and the column length misaligns everything after
                        // it.
                        var codigos = new int[filas];
                        for (int f = 0; f < filas; f++) codigos[f] = r.ReadInt32();
                        lista.Add(new CuboColumnaDimension(nombre, codigos, etiquetas, enteros));
                        break;
                    }
                    case TipoNumero:
                    {
                        var valores = new double[filas];
                        for (int f = 0; f < filas; f++) valores[f] = r.ReadDouble();
                        lista.Add(new CuboColumnaNumero(nombre, valores));
                        break;
                    }
                    case TipoFecha:
                    {
                        var dias = new int[filas];
                        for (int f = 0; f < filas; f++) dias[f] = r.ReadInt32();
                        lista.Add(new CuboColumnaFecha(nombre, dias));
                        break;
                    }
                    default:
                        // Unknown column type: the column's length cannot be known, so the rest of
                        // the stream cannot be read.
                        return null; // Formato posterior: mejor releer que interpretar mal.
                }
            }
            return new CuboDatos(lista, filas, msCarga);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            // Instantánea truncada o dañada: se deja trazado y se vuelve a leer de la base.
            Comunes.MyLogger.logger.Warning(ex,
                "Tableros · no se pudo leer la instantánea {Ruta}: se vuelve a leer de la base", ruta);
            return null;
        }
    }
}
