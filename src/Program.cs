/*
 * Sets up console logging and CORS services, then passes the built app and its configuration to
 * ConfigTusFiles before running.
 */
using GALREVAN.FileUploadTusIntegration.Business;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddCors();

var app = builder.Build();
app.ConfigTusFiles(app.Configuration);
app.Run();
