/*
 * Builds a generic host rooted at the program's own folder, registers ZalneVoWorker as a hosted
 * service and runs until shutdown.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ZalneVo.Service;

// appsettings.json and licenses/ stand beside the program.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});
builder.Services.AddHostedService<ZalneVoWorker>();
await builder.Build().RunAsync();
