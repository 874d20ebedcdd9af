using System;
using System.Reflection;
using System.Collections.Generic;
using Comunes;
using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using QuataTia.DTOs.OBJ;
using SabioAPI.Interfaces;

namespace SabioAPI.Services
{
    /// <summary>
    /// Servicio para extraer metadata de entidades EF Core usando Reflection
    /// </summary>
    public class MetadataExtractionService : IMetadataExtractionService
    {
        /// <summary>
        /// Cache shared by every call on this instance; entries are never removed, so the cache
        /// holds one entry per distinct entity name for the instance's lifetime.
        /// </summary>
        private readonly ConcurrentDictionary<string, EntityMetadataDTO> _metadataCache
            = new ConcurrentDictionary<string, EntityMetadataDTO>();

        /// <summary>
        /// Extrae metadata completo de una entidad usando Reflection
        /// </summary>
        public EntityMetadataDTO ExtractMetadata(Type entityType, DbContext dbContext = null)
        {
            // Verificar si ya está en cache
            string cacheKey = entityType.Name;

            // The cache key is the simple type name only, so two entity types with the same name
            // in different namespaces share one entry, and whichever is described first wins. The
            // dbContext is consulted only on the first call for a name; later calls return the
            // cached result even if a different context or none is passed.
            return _metadataCache.GetOrAdd(cacheKey, _ =>
            {
                var metadata = new EntityMetadataDTO
                {
                    EntityName = entityType.Name,
                    TableName = ExtractTableName(entityType),
                    Columns = new List<ColumnMetadataDTO>()
                };

                // Extraer metadata de cada propiedad
                var properties = entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance);

                // Every public instance property becomes a column, including navigation and
                // collection properties, because nothing here filters by mapped type.
                foreach (var property in properties)
                {
                    var columnMetadata = ExtractColumnMetadata(property, dbContext);
                    metadata.Columns.Add(columnMetadata);
                }

                return metadata;
            });
        }

        #region Private Methods

        /// <summary>
        /// Extrae el nombre de tabla desde Attributes o usa el nombre de la clase por defecto
        /// </summary>
        private string ExtractTableName(Type entityType)
        {
            var tableAttr = entityType.GetCustomAttribute<System.ComponentModel.DataAnnotations.Schema.TableAttribute>();
            // With no Table attribute, or one with a null Name, the class name is used as the
            // table name.
            return tableAttr?.Name ?? entityType.Name;
        }

        /// <summary>
        /// Extrae metadata de una propiedad específica
        /// </summary>
        private ColumnMetadataDTO ExtractColumnMetadata(PropertyInfo property, DbContext dbContext = null)
        {
            var columnMetadata = new ColumnMetadataDTO
            {
                PropertyName = property.Name,
                DisplayName = ExtractDisplayName(property),
                ColumnName = ExtractColumnName(property),
                DataType = ExtractDataType(property),
                IsPrimaryKey = IsPrimaryKey(property),
                IsForeignKey = IsForeignKey(property),
                IsRequired = IsRequired(property),
                IsNullable = IsNullable(property),
                MaxLength = ExtractMaxLength(property, dbContext)
            };

            // Extraer información de Foreign Key si aplica
            if (columnMetadata.IsForeignKey)
            {
                // Only reached when IsForeignKey found the attribute, so the null fallback in
                // ExtractForeignKeyInfo does not apply on this path.
                var fkInfo = ExtractForeignKeyInfo(property);
                columnMetadata.ForeignKeyTable = fkInfo.Tabla;
                columnMetadata.ForeignKeyField = fkInfo.Campo;
            }

            return columnMetadata;
        }

        /// <summary>
        /// Prioridad: DisplayAttribute > PropertyName
        /// </summary>
        private string ExtractDisplayName(PropertyInfo property)
        {
            var displayAttr = property.GetCustomAttribute<DisplayAttribute>();
            return displayAttr?.Name ?? property.Name;
        }

        /// <summary>
        /// Prioridad: ColumnAttribute > PropertyName
        /// </summary>
        private string ExtractColumnName(PropertyInfo property)
        {
            var columnAttr = property.GetCustomAttribute<System.ComponentModel.DataAnnotations.Schema.ColumnAttribute>();
            return columnAttr?.Name ?? property.Name;
        }

        /// <summary>
        /// Retorna el nombre del tipo .NET base (sin Nullable)
        /// </summary>
        private string ExtractDataType(PropertyInfo property)
        {
            // Unwraps Nullable<T>, so int and int? both report "Int32"; nullability is reported
            // separately by IsNullable.
            var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            return propertyType.Name;
        }

        /// <summary>
        /// Verifica si una propiedad es clave primaria (IsPrimaryKey o Key)
        /// </summary>
        private bool IsPrimaryKey(PropertyInfo property)
        {
            // Verificar atributo personalizado IsPrimaryKey
            var primaryKeyAttr = property.GetCustomAttribute<IsPrimaryKeyAttribute>();
            // Either the custom attribute or the standard Key attribute marks a key; composite
            // keys yield several columns flagged true.
            if (primaryKeyAttr != null) return true;

            // Verificar atributo estándar Key de Data Annotations
            var keyAttr = property.GetCustomAttribute<KeyAttribute>();
            return keyAttr != null;
        }

        /// <summary>
        /// Verifica si una propiedad es clave foránea (IsForeignKey)
        /// </summary>
        private bool IsForeignKey(PropertyInfo property)
        {
            var foreignKeyAttr = property.GetCustomAttribute<IsForeignKeyAttribute>();
            return foreignKeyAttr != null;
        }

        /// <summary>
        /// Extrae información de la referencia FK (tabla y campo relacionados)
        /// </summary>
        private (string Tabla, string Campo) ExtractForeignKeyInfo(PropertyInfo property)
        {
            var foreignKeyAttr = property.GetCustomAttribute<IsForeignKeyAttribute>();
            if (foreignKeyAttr != null)
            {
                return (foreignKeyAttr.Tabla, foreignKeyAttr.Campo);
            }

            return (null, null);
        }

        /// <summary>
        /// Verifica si una propiedad es requerida (Required)
        /// </summary>
        private bool IsRequired(PropertyInfo property)
        {
            var requiredAttr = property.GetCustomAttribute<RequiredAttribute>();
            return requiredAttr != null;
        }

        /// <summary>
        /// Verifica si una propiedad es nullable (tipo Nullable&lt;T&gt; o tipo referencia)
        /// </summary>
        private bool IsNullable(PropertyInfo property)
        {
            // Verificar si es tipo Nullable<T> (int?, DateTime?, etc.)
            var underlyingType = Nullable.GetUnderlyingType(property.PropertyType);
            if (underlyingType != null) return true;

            // Verificar si es tipo de referencia (string, object, etc.)
            if (!property.PropertyType.IsValueType) return true;

            return false;
        }

        /// <summary>
        /// Extrae la longitud máxima de una propiedad (MaxLength o desde configuración EF Core)
        /// </summary>
        private int? ExtractMaxLength(PropertyInfo property, DbContext dbContext = null)
        {
            // Primero verificar atributo MaxLength
            var maxLengthAttr = property.GetCustomAttribute<MaxLengthAttribute>();
            // An explicit MaxLength attribute takes priority over the EF Core model, so the
            // context is not queried for attributed properties.
            if (maxLengthAttr != null)
            {
                return maxLengthAttr.Length;
            }

            // Si no hay atributo, intentar obtener desde EF Core metadata
            if (dbContext != null && property.DeclaringType != null)
            {
                try
                {
                    // Looked up by the declaring type, so a property inherited from a base class
                    // is searched on that base type in the model, not on the entity passed to
                    // ExtractMetadata.
                    var entityType = dbContext.Model.FindEntityType(property.DeclaringType);
                    if (entityType != null)
                    {
                        var efProperty = entityType.FindProperty(property.Name);
                        if (efProperty != null)
                        {
                            var maxLength = efProperty.GetMaxLength();
                            if (maxLength.HasValue)
                            {
                                return maxLength.Value;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure reading the EF model only logs a warning and falls through to
                    // null, so one unreadable property does not abort describing the whole entity.
                    MyLogger.logger.Warning(ex, "MetadataExtractionService: No se pudo obtener MaxLength desde EF Core para {Type}.{Property}",
                        property.DeclaringType?.Name, property.Name);
                }
            }

            // Null means no limit was found by either source.
            return null;
        }

        #endregion
    }
}
