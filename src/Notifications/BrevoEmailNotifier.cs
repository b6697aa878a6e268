/*
 * Sends an alert email to one admin address through the Brevo HTTP API. SendAlertAsync returns
 * early, logging the reason, when notifications are disabled or the API key or admin email is
 * blank. Otherwise it posts JSON with sender, recipient, subject and the body wrapped in an HTML
 * page. An error status or an exception is logged and never thrown to the caller.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZalneVo.Core.Configuration;

namespace ZalneVo.Core.Notifications;

public class BrevoEmailNotifier : IEmailNotifier
{
    /// <summary>
    /// A single static HttpClient is shared by all instances, so connections are reused across
    /// alerts instead of being opened for each call.
    /// </summary>
    private static readonly HttpClient _http = new();
    private readonly ILogger<BrevoEmailNotifier> _logger;
    private readonly NotificationOptions         _options;

    public BrevoEmailNotifier(ILogger<BrevoEmailNotifier> logger,
        NotificationOptions options)
    {
        _logger  = logger;
        _options = options;
    }

    public async Task SendAlertAsync(string subject, string body)
    {
        // The checks run in this order: disabled, missing key, missing recipient. The first one
        // that applies sets the log level and ends the call.
        if (!_options.Enabled)
        {
            _logger.LogDebug("Notificaciones deshabilitadas");
            return;
        }
        if (string.IsNullOrWhiteSpace(_options.ApiKey))
        {
            _logger.LogWarning("Brevo ApiKey no configurada — no se envía email");
            return;
        }
        if (string.IsNullOrWhiteSpace(_options.AdminEmail))
        {
            _logger.LogWarning("AdminEmail no configurado — no se envía email");
            return;
        }

        try
        {
            // The anonymous property names become the JSON keys exactly as written, because the
            // default JsonSerializer options apply no naming policy.
            var payload = new
            {
                sender  = new { email = _options.FromAddress, name = _options.FromName },
                to      = new[] { new { email = _options.AdminEmail, name = _options.AdminName } },
                subject = subject,
                htmlContent = WrapHtml(body)
            };

            var json    = JsonSerializer.Serialize(payload);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            var request = new HttpRequestMessage(HttpMethod.Post,
                _options.ApiUrl);
            // The key goes on this request only, because default headers on the shared static
            // client would affect every caller.
            request.Headers.Add("api-key", _options.ApiKey);
            request.Headers.Add("accept",  "application/json");
            request.Content = content;

            var response = await _http.SendAsync(request);

            if (response.IsSuccessStatusCode)
                _logger.LogInformation("Alerta enviada vía Brevo API Asunto:{subject}", subject);
            else
            {
                // On a non-success status the response body is read, so the API's own error text
                // appears in the log.
                var error = await response.Content.ReadAsStringAsync();
                _logger.LogError("Error Brevo API {code}: {error}",
                    (int)response.StatusCode, error);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error enviando alerta Brevo");
        }
    }

    /// <summary>
    /// Inserts body into the content div without HTML encoding, so callers may pass markup. The
    /// doubled braces produce literal CSS braces in the interpolated string.
    /// </summary>
    private static string WrapHtml(string body) => $@"
<!DOCTYPE html>
<html>
<head>
  <meta charset='utf-8'>
  <style>
    body {{ font-family: Arial, sans-serif; font-size: 14px; color: #333; }}
    .header {{ background: #1a3a5c; color: white; padding: 16px 24px; }}
    .content {{ padding: 24px; }}
    .footer {{ background: #f5f5f5; padding: 12px 24px; font-size: 11px; color: #888; }}
  </style>
</head>
<body>
  <div class='header'><h2 style='margin:0'>ZalneVo Middleware</h2></div>
  <div class='content'>{body}</div>
  <div class='footer'>Mensaje automático — no responda este correo.</div>
</body>
</html>";
}
