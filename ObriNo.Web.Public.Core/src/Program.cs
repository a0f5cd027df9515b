/*
 * Starts the public web app. It registers controllers with an error-logging filter, SignalR, the
 * timing service client named "WebPublic", the DNS client and two hosted hub publishers. After
 * Build it calls AddPrivenexLogging on the logger factory, then maps the timing client and eflag
 * hubs and runs.
 */
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Web.Public.Core.Filters;
using ObriNo.Web.Public.Core.Hubs;
using ObriNo.Web.Public.Core.Infrastructure.Logging;
using ObriNo.Web.Public.Core.Services;
using ObriNoService.Client;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers(options => options.Filters.Add<ErrorLoggingFilter>());
builder.Services.AddSignalR();
builder.Services.AddHttpContextAccessor();
builder.Services.AddSingleton<ITimingServiceClient>(_ => new TimingServiceClient(Log4NetLogger.LoggerFor<TimingServiceClient>(), "WebPublic"));
builder.Services.AddSingleton<IDnsClient, DnsClient>();
builder.Services.AddHostedService<TimingServiceClientHubPublisher>();
builder.Services.AddHostedService<EflagHubPublisher>();

var app = builder.Build();

app.Services.GetRequiredService<ILoggerFactory>().AddPrivenexLogging();
app.MapControllers();
app.MapHub<TimingClientHub>("/timingClientHub");
app.MapHub<EflagHub>("/eflagHub");

app.Run();
