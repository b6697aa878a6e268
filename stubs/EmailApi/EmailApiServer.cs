// STAND-IN: the transactional e-mail API the alert notifier posts to, on 127.0.0.1. It sends no
// mail: a POST of the JSON e-mail with an api-key header is answered 201 and its sender, recipient,
// subject and body are printed and kept; without the api-key header (or, when the stand-in was
// given a key, with another key) it answers 401.
using System.Net;
using System.Text;
using System.Text.Json;

namespace ZalneVo.Stubs.EmailApi;

/// <summary>
/// Serves a background loop on a local port: a key-checked POST to the e-mail path becomes a
/// ReceivedEmail kept in Emails under a lock and answered 201; other requests get 404.
/// </summary>
public record ReceivedEmail(string Sender, string Recipient, string Subject, string Body);

public sealed class EmailApiServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string? _key;

    public List<ReceivedEmail> Emails { get; } = new();
    public string Url { get; }

    public EmailApiServer(int port, string? key = null)
    {
        _key = key;
        Url = $"http://127.0.0.1:{port}/v3/smtp/email";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            try { await AnswerAsync(context); }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var apiKey = request.Headers["api-key"];
        if (request.HttpMethod != "POST" || request.Url?.AbsolutePath != "/v3/smtp/email")
        {
            await ReplyAsync(context, 404, """{"code":"not_found"}""");
            return;
        }
        if (string.IsNullOrEmpty(apiKey) || (_key != null && apiKey != _key))
        {
            await ReplyAsync(context, 401, """{"code":"unauthorized","message":"Key not found"}""");
            return;
        }

        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var json = JsonDocument.Parse(await reader.ReadToEndAsync()).RootElement;
        // Only the first recipient in to is kept, though the real API takes several.
        var email = new ReceivedEmail(
            json.GetProperty("sender").GetProperty("email").GetString() ?? "",
            json.GetProperty("to")[0].GetProperty("email").GetString() ?? "",
            json.GetProperty("subject").GetString() ?? "",
            json.GetProperty("htmlContent").GetString() ?? "");
        lock (Emails) Emails.Add(email);
        Console.WriteLine($"De: {email.Sender}\nPara: {email.Recipient}\nAsunto: {email.Subject}\n{email.Body}\n");
        await ReplyAsync(context, 201, $$"""{"messageId":"<{{Guid.NewGuid():N}}@localhost>"}""");
    }

    private static async Task ReplyAsync(HttpListenerContext context, int status, string body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        var bytes = Encoding.UTF8.GetBytes(body);
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    public void Dispose() => _listener.Close();
}
