using System;
using System.Threading;
using System.Threading.Tasks;
using SabioDbContext;

namespace SabioAPI.Interfaces;

/// <summary>
/// Proveedor único del id (PK) de cada entidad a partir de sus generadores.
/// </summary>
public interface IPkSequenceService
{
    /// <summary>Siguiente valor del generador asociado a la entidad.</summary>
    Task<int> GetNextAsync(SabioDbContext.SabioDbContext db, Type entityType, CancellationToken cancellationToken = default);

    /// <summary>
    /// Generic form of the Type-based overload above. TEntity is limited to reference types.
    /// </summary>
    Task<int> GetNextAsync<TEntity>(SabioDbContext.SabioDbContext db, CancellationToken cancellationToken = default) where TEntity : class;

    /// <summary>Siguiente valor de un generador conocido por su nombre.</summary>
    Task<int> GetNextByNameAsync(SabioDbContext.SabioDbContext db, string generatorName, CancellationToken cancellationToken = default);

    /// <summary>Reserva un bloque de <paramref name="cantidad"/> claves del generador
    /// <paramref name="generatorName"/> y devuelve la primera clave del bloque.</summary>
    /// <param name="db">Contexto sobre el que se trabaja.</param>
    /// <param name="generatorName">Nombre del generador.</param>
    /// <param name="cantidad">Cantidad de claves a reservar.</param>
    Task<int> ReservarBloqueAsync(SabioDbContext.SabioDbContext db, string generatorName, int cantidad, CancellationToken cancellationToken = default);

    /// <summary>Como GetNextAsync pero con valor <c>long</c>.</summary>
    Task<long> GetNextLargoAsync<TEntity>(SabioDbContext.SabioDbContext db, CancellationToken cancellationToken = default) where TEntity : class;

    /// <summary>Como <see cref="ReservarBloqueAsync"/> pero con valor <c>long</c>.</summary>
    Task<long> ReservarBloqueLargoAsync(SabioDbContext.SabioDbContext db, string generatorName, int cantidad, CancellationToken cancellationToken = default);

    /// <summary>El siguiente valor del generador sin avanzarlo.</summary>
    Task<int> PeekByNameAsync(SabioDbContext.SabioDbContext db, string generatorName, CancellationToken cancellationToken = default);

    /// <summary>Como <see cref="PeekByNameAsync"/> pero a partir de la cola "Creando".</summary>
    Task<int> PeekCreandoByNameAsync(SabioDbContext.SabioDbContext db, string generatorName, CancellationToken cancellationToken = default);

    /// <summary>Fija el próximo valor a ofrecer de un generador.</summary>
    Task SetByNameAsync(SabioDbContext.SabioDbContext db, string generatorName, int valor, CancellationToken cancellationToken = default);

    /// <summary>Si el generador ya existe.</summary>
    Task<bool> ExisteAsync(SabioDbContext.SabioDbContext db, string generatorName, CancellationToken cancellationToken = default);

    /// <summary>Crea el generador.</summary>
    Task CrearAsync(SabioDbContext.SabioDbContext db, string generatorName, CancellationToken cancellationToken = default);

    /// <summary>El valor actual del generador, sin asignarlo.</summary>
    Task<int> ActualAsync(SabioDbContext.SabioDbContext db, string generatorName, CancellationToken cancellationToken = default);

    /// <summary>Deja el generador de modo que la id a ofrecer sea <paramref name="valor"/>.</summary>
    Task FijarAsync(SabioDbContext.SabioDbContext db, string generatorName, int valor, CancellationToken cancellationToken = default);
}
