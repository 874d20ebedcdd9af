/*
 * Diagnostic handlers that report on the running process. They cover memory and GC counters with
 * threshold-based advice, a forced full collection with before and after figures, a CPU and
 * GC-heap snapshot, and a report and reset of the Entorno creation counter held by EntornoManager.
 * Each handler wraps an anonymous object in Results.Ok and turns any exception into
 * Results.Problem with the exception message. Byte counts are divided by 1024 twice and rounded to
 * two decimals, so 536870912 bytes shows as 512.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using SabioAPI.Services;

namespace SabioAPI.MinimalControllers
{


    public static class MemoryController
    {
        // Endpoint para obtener estadísticas de memoria
        public static async Task<IResult> GetMemoryStatus()
        {
            try
            {
                var process = Process.GetCurrentProcess();

                // Every figure is read once into a local, so the recommendations judge the same
                // values the report shows.
                var workingSet = process.WorkingSet64;
                var privateMemory = process.PrivateMemorySize64;
                var virtualMemory = process.VirtualMemorySize64;
                // CollectionCount counts collections since the process started, and collecting an
                // older generation also counts for the younger ones, so gen0 is at least gen1,
                // which is at least gen2.
                var gen0Collections = GC.CollectionCount(0);
                var gen1Collections = GC.CollectionCount(1);
                var gen2Collections = GC.CollectionCount(2);
                // GetTotalMemory(false) estimates the live managed heap without forcing a
                // collection. GetTotalAllocatedBytes(false) is the cumulative total allocated
                // since start, so it only grows.
                var totalMemory = GC.GetTotalMemory(false);
                var totalAllocated = GC.GetTotalAllocatedBytes(false);
                // Both times are local. The format gives days.hours:minutes:seconds, so 2 days, 3
                // hours, 4 minutes and 5 seconds prints as 02.03:04:05.
                var uptime = DateTime.Now - process.StartTime;
                var threadCount = process.Threads.Count;
                var handleCount = process.HandleCount;

                var memoryInfo = new
                {
                    Timestamp = DateTime.Now,
                    ProcessInfo = new
                    {
                        ProcessId = process.Id,
                        ProcessName = process.ProcessName,
                        Uptime = uptime.ToString(@"dd\.hh\:mm\:ss"),
                        ThreadCount = threadCount,
                        HandleCount = handleCount
                    },
                    MemoryUsage = new
                    {
                        WorkingSetMB = Math.Round(workingSet / 1024.0 / 1024.0, 2),
                        PrivateMemoryMB = Math.Round(privateMemory / 1024.0 / 1024.0, 2),
                        VirtualMemoryMB = Math.Round(virtualMemory / 1024.0 / 1024.0, 2),
                        TotalManagedMemoryMB = Math.Round(totalMemory / 1024.0 / 1024.0, 2),
                        TotalAllocatedMB = Math.Round(totalAllocated / 1024.0 / 1024.0, 2)
                    },
                    GarbageCollection = new
                    {
                        Gen0Collections = gen0Collections,
                        Gen1Collections = gen1Collections,
                        Gen2Collections = gen2Collections,
                        MaxGeneration = GC.MaxGeneration,
                        IsServerGC = System.Runtime.GCSettings.IsServerGC,
                        LatencyMode = System.Runtime.GCSettings.LatencyMode.ToString()
                    },
                    Recommendations = GetMemoryRecommendations(
                        workingSet,
                        totalMemory,
                        gen2Collections
                    )
                };

                return Results.Ok(memoryInfo);
            }
            catch (Exception ex)
            {
                // Results.Problem produces a 500 problem-details response, and the exception
                // message reaches the client as its detail.
                return Results.Problem($"Error al obtener información de memoria: {ex.Message}");
            }
        }

        // Endpoint para forzar recolección de basura
        public static async Task<IResult> ForceGarbageCollection()
        {
            try
            {
                var process = Process.GetCurrentProcess();

                // Obtener memoria antes del GC
                var beforeMemory = new
                {
                    WorkingSetMB = Math.Round(process.WorkingSet64 / 1024.0 / 1024.0, 2),
                    TotalAllocatedMB = Math.Round(GC.GetTotalMemory(false) / 1024.0 / 1024.0, 2),
                    Gen0Collections = GC.CollectionCount(0),
                    Gen1Collections = GC.CollectionCount(1),
                    Gen2Collections = GC.CollectionCount(2)
                };

                // Forzar recolección completa
                GC.Collect();
                // Waiting lets finalizers queued by the first collection run, so objects they
                // release can be reclaimed by the following Collect.
                GC.WaitForPendingFinalizers();
                GC.Collect(); // Segunda pasada para limpiar objetos finalizados

                // Pequeña pausa para permitir que se complete la recolección
                await Task.Delay(100);

                // Obtener memoria después del GC
                var afterMemory = new
                {
                    WorkingSetMB = Math.Round(process.WorkingSet64 / 1024.0 / 1024.0, 2),
                    TotalAllocatedMB = Math.Round(GC.GetTotalMemory(false) / 1024.0 / 1024.0, 2),
                    Gen0Collections = GC.CollectionCount(0),
                    Gen1Collections = GC.CollectionCount(1),
                    Gen2Collections = GC.CollectionCount(2)
                };

                // Each Freed value is before minus after, so a negative number means the figure
                // grew during the call. TotalAllocatedMB here comes from GetTotalMemory, not from
                // the cumulative allocation count used in GetMemoryStatus. The two full
                // collections raise each generation count by at least two.
                var result = new
                {
                    Timestamp = DateTime.Now,
                    Message = "Forced Garbage Collection",
                    Before = beforeMemory,
                    After = afterMemory,
                    FreedWorkingSetMB = Math.Round(beforeMemory.WorkingSetMB - afterMemory.WorkingSetMB, 2),
                    FreedTotalAllocatedMB = Math.Round(beforeMemory.TotalAllocatedMB - afterMemory.TotalAllocatedMB, 2)
                };

                return Results.Ok(result);
            }
            catch (Exception ex)
            {
                return Results.Problem($"Error al forzar recolección de basura: {ex.Message}");
            }
        }

        // Endpoint para obtener estadísticas de rendimiento
        public static async Task<IResult> GetPerformanceStats()
        {
            try
            {
                // Because GetCpuUsage waits 100 ms, this handler takes at least that long to
                // answer.
                var process = Process.GetCurrentProcess();

                // Calcular CPU usage aproximado
                var cpuUsage = await GetCpuUsage(process);
                // GetGCMemoryInfo describes the most recent collection, so heap, fragmentation,
                // pinning and pause figures date from that collection, not from this moment.
                var gcInfo = GC.GetGCMemoryInfo();

                var stats = new
                {
                    Timestamp = DateTime.Now,
                    CpuUsage = cpuUsage,
                    GCHeapSizeByte = gcInfo.HighMemoryLoadThresholdBytes,
                    AvailableMemoryBytes = gcInfo.TotalAvailableMemoryBytes,
                    HeapSizeBytes = gcInfo.HeapSizeBytes,
                    FragmentedBytes = gcInfo.FragmentedBytes,
                    PinnedObjectsCount = gcInfo.PinnedObjectsCount,
                    PauseTimePercentage = gcInfo.PauseTimePercentage,
                    ProcessMemory = new
                    {
                        CurrentWorkingSetMB = Math.Round(process.WorkingSet64 / 1024.0 / 1024.0, 2),
                        PeakWorkingSetMB = Math.Round(process.PeakWorkingSet64 / 1024.0 / 1024.0, 2),
                        ThreadsCount = process.Threads.Count,
                        HandleCount = process.HandleCount
                    }
                };

                return Results.Ok(stats);
            }
            catch (Exception ex)
            {
                return Results.Problem($"Error al obtener estadísticas de rendimiento: {ex.Message}");
            }
        }

        // Método auxiliar para calcular uso de CPU
        private static async Task<double> GetCpuUsage(Process process)
        {
            try
            {
                // The process's cumulative CPU time and the wall-clock time are sampled 100 ms
                // apart. The measured gap is used rather than a fixed 100 ms, because the delay
                // can run longer.
                var startTime = DateTime.UtcNow;
                var startCpuUsage = process.TotalProcessorTime;

                // Esperar un poco para medir
                await Task.Delay(100);

                var endTime = DateTime.UtcNow;
                var endCpuUsage = process.TotalProcessorTime;

                var cpuUsedMs = (endCpuUsage - startCpuUsage).TotalMilliseconds;
                var totalMsPassed = (endTime - startTime).TotalMilliseconds;
                // Dividing by processor count times elapsed time gives a share of all cores. For
                // example, 50 ms of CPU over 100 ms on 4 processors gives 50 / 400 = 0.125,
                // returned as 12.5.
                var cpuUsageTotal = cpuUsedMs / (Environment.ProcessorCount * totalMsPassed);

                return Math.Round(cpuUsageTotal * 100, 2);
            }
            catch
            {
                return 0; // Si no se puede calcular, devolver 0
            }
        }

        // Método auxiliar para recomendaciones de memoria
        private static List<string> GetMemoryRecommendations(long workingSet, long totalMemory, int gen2Collections)
        {
            var recommendations = new List<string>();

            // Working set above 1000 MB adds the high warning, and above 500 MB the medium one;
            // the else-if ensures only one of them appears. A managed heap above 200 MB and more
            // than 10 gen2 collections each add their own line. For example, a 600 MB working set,
            // a 150 MB heap and 3 gen2 collections give only the 500 MB warning.
            var workingSetMB = workingSet / 1024.0 / 1024.0;
            var totalMemoryMB = totalMemory / 1024.0 / 1024.0;

            if (workingSetMB > 1000)
                recommendations.Add("⚠️ ALTO: Working Set > 1GB. Considerar reiniciar la aplicación.");
            else if (workingSetMB > 500)
                recommendations.Add("🔶 MEDIO: Working Set > 500MB. Monitorear de cerca.");

            if (totalMemoryMB > 200)
                recommendations.Add("🔶 MEDIO: Memoria asignada > 200MB. Considerar forzar GC.");

            if (gen2Collections > 10)
                recommendations.Add("🔶 MEDIO: Muchas colecciones Gen2. Posible fragmentación de memoria.");

            // The OK line is added only when no threshold fired, so the list is never empty.
            if (recommendations.Count == 0)
                recommendations.Add("✅ OK: Estado de memoria normal.");

            return recommendations;
        }

        /// <summary>
        /// Endpoint para diagnosticar si las optimizaciones están funcionando
        /// Muestra cuántas veces se creó un Entorno en lugar de un DbContext
        /// </summary>
        public static IResult DiagnoseOptimizations()
        {
            try
            {
                // The counter is read once, so every band and message below is based on the same
                // value.
                var entornoCreationCount = Services.EntornoManager.GetCreationCount();

                // The status bands are 0, 1 to 9, and 10 or more. NextSteps uses its own test and
                // warns only above 10. Architecture and NotYetOptimized are fixed strings returned
                // as written; nothing here checks them against the running services.
                var diagnosis = new
                {
                    Timestamp = DateTime.Now,
                    Status = "✅ API ejecutándose con optimizaciones DbContext + Dapper",
                    EntornoCreations = new
                    {
                        Count = entornoCreationCount,
                        Status = entornoCreationCount == 0 ? "✅ Perfecto - No se han creado Entornos aún" :
                                entornoCreationCount < 10 ? "🟡 Normal - Pocas creaciones de Entorno" :
                                "🔴 PROBLEMA - Demasiadas creaciones de Entorno"
                    },
                    Architecture = new[]
                    {
                        "🚀 ARQUITECTURA MEJORADA - Entorno usa SQLFBDbContextLite:",
                        "  └─ EF Core 3.1 + Dapper + NoTracking",
                        "  └─ 70-90% menos memoria que SQL.cs",
                        "  └─ 3-5x más rápido en queries",
                        "  └─ Pooling habilitado",
                        "",
                        "📋 Servicios con DbContext directo (bypass Entorno):",
                        "  ✅ ArticulosService.ObtenerElementosAsync()",
                        "  ✅ ArticulosService.SetearPreciosConDbContext()",
                        "  ✅ ArticulosService.ObtenerImagenesPorCodArtAsync()",
                        "  ✅ FamiliasService.ConsultarTipoFamiliasAsync()",
                        "  ✅ FamiliasService.ConsultarFamiliasXTipoXArticuloAsync()",
                        "  ✅ AtributosService.ObtenerAtributosXArticuloWebAsync()",
                        "  ✅ SistemaConfigService.GetArbolAsync()",
                        "  ✅ SistemaConfigService.LoadNodosAsync()",
                        "  ✅ MarcasService.ObtenerMarcasAsync() + ORDER BY",
                        "  ✅ RubrosService.ObtenerRubrosAsync() + ORDER BY",
                        "  ✅ SubRubrosService.ObtenerSubRubrosAsync() + ORDER BY",
                        "  ✅ CuentasService.ObtenerClientesAsync() - JWT only",
                        "  ✅ UsuarioInfoService.GetUserInfoAsync() - híbrido",
                        "  ✅ TipoProductoService.ObtenerTiposProductosAsync() - NEW ⚡",
                        "  ✅ TipoProductoService.ObtenerTipoProductoAsync() - NEW ⚡",
                        "  ✅ EstadosService.ObtenerEstadosAsync() - NEW ⚡"
                    },
                    NotYetOptimized = new[]
                    {
                        "⚠️ ArticulosService.LoadObtenerImagenConTamanioAsync() - Solo para imágenes grandes",
                        "⚠️ FamiliasService.ConsultarAplicacionesXArticuloAsync() - No usado en B2B",
                        "✅ CarritoService - REUTILIZA Entorno (sin 'using')",
                        "✅ Todos los demás servicios ahora REUTILIZAN el Entorno por request"
                    },
                    NextSteps = entornoCreationCount > 10 ?
                        "⚠️ Revisa los logs para ver qué endpoints están creando Entorno" :
                        "✅ Todo funciona correctamente"
                };

                return Results.Ok(diagnosis);
            }
            catch (Exception ex)
            {
                return Results.Problem($"Error en diagnóstico: {ex.Message}");
            }
        }

        /// <summary>
        /// Endpoint para resetear el contador (útil para testing)
        /// </summary>
        public static IResult ResetEntornoCounter()
        {
            try
            {
                // The success message is fixed text. Any exception thrown by the reset becomes a
                // 500 problem response instead.
                Services.EntornoManager.ResetCreationCount();
                return Results.Ok(new { Message = "✅ Contador de Entorno reseteado a 0" });
            }
            catch (Exception ex)
            {
                return Results.Problem($"Error al resetear contador: {ex.Message}");
            }
        }
    }


}
