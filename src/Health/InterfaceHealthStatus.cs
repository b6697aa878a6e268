namespace ZalneVo.Core.Health;

/// <summary>Estados posibles para una interfaz.</summary>
public enum InterfaceHealthStatus
{
    /// <summary>
    /// Probing sits between reachable and Unreachable states while a check runs.
    /// </summary>
    Online,
    Active,
    Probing,
    Unreachable,
    Error,
    Disabled
}
