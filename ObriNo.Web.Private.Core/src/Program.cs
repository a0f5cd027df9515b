/*
 * Starts the private web app. It registers controllers, SignalR, the timing service client, a
 * SQLite script runner for web.db, and the database, authentication, DNS and settings services,
 * all as singletons, plus a hosted hub publisher. It then initializes the database and maps the
 * controllers and the timing client hub before running.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using ObriNo.Core.Data;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Web.Private.Core.Data;
using ObriNo.Web.Private.Core.Hubs;
using ObriNo.Web.Private.Core.Infrastructure;
using ObriNo.Web.Private.Core.Services;
using ObriNoService.Client;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers();
builder.Services.AddSignalR();
builder.Services.AddHttpContextAccessor();
builder.Services.AddSingleton<IPrivenexLoggerFactory, PrivenexLog4NetLoggerFactory>();
builder.Services.AddSingleton<ITimingServiceClient>(_ => new TimingServiceClient(Log4NetLogger.LoggerFor<TimingServiceClient>(), "WebPrivate"));
// The web database sits beside the timing database (where backup and restore look for it); its
// scripts ship in DbScripts/sqlite.
builder.Services.AddSingleton<IDbScriptRunner>(_ => new SqLiteDbScriptRunner(Log4NetLogger.LoggerFor<SqLiteDbScriptRunner>(),
    PrivenexFolders.GetDbPath("web.db", null), Path.Combine(AppContext.BaseDirectory, "DbScripts"), false));
builder.Services.AddSingleton<IDb, Db>();
// Must stay a singleton: its token key is made per instance, so a new instance would no longer
// verify tokens already issued.
builder.Services.AddSingleton<IAuthenticationService, AuthenticationService>();
builder.Services.AddSingleton<IDnsClient, DnsClient>();
builder.Services.AddSingleton<ITimingSettings, TimingSettings>();
builder.Services.AddHostedService<TimingServiceClientHubPublisher>();

var app = builder.Build();

// Runs before app.Run, so the database is ready before any request reaches a controller.
app.Services.GetRequiredService<IDb>().Initialize();
app.MapControllers();
app.MapHub<TimingClientHub>("/timingClientHub");

app.Run();
