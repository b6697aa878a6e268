namespace ZalneVo.Core.Health;

/// <summary>Resultado de la verificación de licencia de una interfaz.</summary>
public enum LicenseCheckResult
{
    /// <summary>
    /// ExpiredInGrace marks an expired licence that is still in its grace period; ExpiredGraceOver
    /// marks one whose grace period has ended.
    /// </summary>
    Valid,
    ExpiredInGrace,
    ExpiredGraceOver,
    Invalid
}
