namespace ZalneVo.Core.Notifications;

/// <summary>
/// Envía alertas por email.
/// </summary>
public interface IEmailNotifier
{
    /// <summary>
    /// Envía un email de alerta.
    /// </summary>
    Task SendAlertAsync(string subject, string body);
}
