namespace ZalneVo.Core.Health;

/// <summary>
/// Licences are checked per installation, analyzer alias and analyzer type together.
/// </summary>
public interface ILicenseService
{
    /// <summary>
    /// Verifica la licencia de una interfaz de analizador.
    /// </summary>
    LicenseCheckResult CheckInterface(string installationId, string analyzerAlias, string analyzerType);

    InterfaceLicenseStatus GetStatus(string installationId, string analyzerAlias, string analyzerType);
    /// <summary>
    /// Returns one status for each interface licensed under the installation.
    /// </summary>
    List<InterfaceLicenseStatus> GetAllStatuses(string installationId);

    /// <summary>Importa un archivo de licencia.</summary>
    (bool Success, string Message) ImportLicense(string licenseFileContent);

    /// <summary>Crea una licencia de desarrollo.</summary>
    void CreateDevelopmentLicense(string installationId, string analyzerAlias, string analyzerType, int daysValid = 365);
}
