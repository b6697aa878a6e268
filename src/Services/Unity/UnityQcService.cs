using Microsoft.Extensions.Logging;
using ZalneVo.Core.Configuration;

namespace ZalneVo.Core.Services.Unity;

/// <summary>
/// Registro de QC a escribir en el archivo Unity
/// </summary>
public class UnityQcRecord
{
    public DateTime FechaResultado { get; set; }
    public string Equipo { get; set; } = string.Empty;
    public string NumeroLote { get; set; } = string.Empty;
    public string NumeroMuestra { get; set; } = string.Empty;
    public string CodigoTest { get; set; } = string.Empty;
    public string NombreTest { get; set; } = string.Empty;
    public string ResultadoCuantitativo { get; set; } = string.Empty;
    public string RatioSCO { get; set; } = string.Empty;
    public string AnalyzerAlias { get; set; } = string.Empty;
    public string AnalyzerType { get; set; } = string.Empty;
}

/// <summary>
/// Configuración de archivos Unity QC para un analizador específico
/// </summary>
public class UnityQcConfig
{
    public bool Enabled { get; set; } = false;
    public string OutputPath { get; set; } = "unity_qc";
    public string FileNamePattern { get; set; } = "{alias}_{date:yyyyMMdd}.txt";
    /// <summary>
    /// Orden de campos separados por coma: Fecha,Equipo,Lote,Muestra,CodigoTest,NombreTest,ResCuantitativo,RatioSCO
    /// </summary>
    public string FieldOrder { get; set; } = "Fecha,Equipo,Lote,Muestra,CodigoTest,NombreTest,ResCuantitativo,RatioSCO";
    /// <summary>
    /// Separador de campos: pipe, tab, o cualquier string
    /// </summary>
    public string FieldSeparator { get; set; } = "|";
    /// <summary>
    /// Si true, agrega al archivo del día existente. Si false, crea archivo nuevo por ejecución.
    /// </summary>
    public bool AppendToExisting { get; set; } = true;
}

/// <summary>
/// Servicio que escribe resultados de control de calidad en formato Unity.
/// Cada analizador tiene su propio archivo.
/// </summary>
public class UnityQcService
{
    private readonly ILogger<UnityQcService> _logger;
    private readonly UnityQcInterfaceConfig _config;
    private readonly string _analyzerAlias;
    private readonly string _baseOutputPath;
    /// <summary>
    /// Records are buffered in memory until FlushAsync runs, so anything not yet flushed is lost
    /// when the process ends.
    /// </summary>
    private readonly List<UnityQcRecord> _pending = new();
    /// <summary>
    /// The semaphore lets only one flush touch the output file at a time. The lock on _pending only
    /// protects the buffer.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public UnityQcService(
        ILogger<UnityQcService> logger,
        UnityQcInterfaceConfig config,
        string analyzerAlias)
    {
        _logger     = logger;
        _config     = config;
        _analyzerAlias = analyzerAlias;
        // A relative OutputPath is resolved against the application base directory, not against
        // the current working directory.
        _baseOutputPath = Path.IsPathRooted(config.OutputPath)
            ? config.OutputPath
            : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, config.OutputPath);

        Directory.CreateDirectory(_baseOutputPath);
    }

    /// <summary>
    /// Registra un resultado QC para escribir en el próximo flush
    /// </summary>
    public void AddQcRecord(UnityQcRecord record)
    {
        // The alias on a record is always overwritten with this service's analyzer, whatever the
        // caller set.
        record.AnalyzerAlias = _analyzerAlias;
        lock (_pending)
        {
            _pending.Add(record);
        }
        _logger.LogDebug(
            "Unity QC: registro pendiente agregado Alias:{alias} Test:{test} Lote:{lote}",
            _analyzerAlias, record.CodigoTest, record.NumeroLote);
    }

    /// <summary>
    /// Escribe todos los registros pendientes al archivo Unity
    /// </summary>
    public async Task FlushAsync()
    {
        List<UnityQcRecord> toWrite;
        lock (_pending)
        {
            if (_pending.Count == 0) return;
            // The buffer is copied and cleared under the lock, so records added during a slow
            // write go into the next flush. If the write fails, the copied records are put back
            // in front for the next flush and the error goes to the caller.
            toWrite = new List<UnityQcRecord>(_pending);
            _pending.Clear();
        }

        await _writeLock.WaitAsync();
        try
        {
            var filePath = ResolveFilePath();
            var lines    = toWrite.Select(FormatRecord).ToList();

            // With AppendToExisting false, WriteAllLinesAsync replaces the file. This only gives
            // one file per run when the pattern uses {datetime:yyyyMMddHHmmss}; with the default
            // daily pattern each flush overwrites that day's file.
            if (_config.AppendToExisting)
                await File.AppendAllLinesAsync(filePath, lines);
            else
                await File.WriteAllLinesAsync(filePath, lines);

            _logger.LogInformation(
                "Unity QC: {count} registro(s) escritos → {file}",
                toWrite.Count, filePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Unity QC: error escribiendo archivo Alias:{alias}", _analyzerAlias);
            lock (_pending) _pending.InsertRange(0, toWrite);
            throw;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public bool IsEnabled => _config.Enabled;

    private string ResolveFilePath()
    {
        var datePart     = DateTime.Now.ToString("yyyyMMddHHmmss");
        var dateOnlyPart = DateTime.Today.ToString("yyyyMMdd");

        // Only these three exact placeholders are replaced, and any other token stays literally in
        // the file name. For example, alias "C1" with the default pattern on 2024-03-05 gives
        // "C1_20240305.txt".
        var fileName = _config.FileNamePattern
            .Replace("{alias}",                _analyzerAlias)
            .Replace("{date:yyyyMMdd}",        dateOnlyPart)
            .Replace("{datetime:yyyyMMddHHmmss}", datePart);

        return Path.Combine(_baseOutputPath, fileName);
    }

    private string FormatRecord(UnityQcRecord r)
    {
        var sep    = _config.FieldSeparator;
        // Field names are trimmed and empty entries dropped, and an unknown name yields an empty
        // field. So "Fecha, Lote,Foo" becomes "20240305101500|L1|" with the default pipe
        // separator.
        var values = _config.FieldOrder.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(col => col switch
            {
                "Fecha"            => r.FechaResultado.ToString("yyyyMMddHHmmss"),
                "Equipo"           => r.Equipo,
                "Lote"             => r.NumeroLote,
                "Muestra"          => r.NumeroMuestra,
                "CodigoTest"       => r.CodigoTest,
                "NombreTest"       => r.NombreTest,
                "ResCuantitativo"  => r.ResultadoCuantitativo,
                "RatioSCO"         => r.RatioSCO,
                _                  => string.Empty,
            });

        return string.Join(sep, values);
    }
}
