/*
 * Builds a Serilog logger that writes compact JSON to the console and takes properties from
 * LogContext, then hosts it in a web app with the library's request logging. One GUID endpoint
 * logs inside two nested scopes.
 */
using Elladex.Logging;
using Serilog;
using Serilog.Events;
using Serilog.Formatting.Compact;

// A caller's part: a Serilog logger that takes LogContext properties and shows every property.
Log.Logger = new LoggerConfiguration()
    .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
    .Enrich.FromLogContext()
    .WriteTo.Console(new CompactJsonFormatter())
    .CreateLogger();

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSerilog();

var app = builder.Build();

app.UseElladexRequestLogging((diagnosticContext, httpContext) =>
    diagnosticContext.Set("UserAgent", httpContext.Request.Headers.UserAgent.ToString()));

app.MapGet("/companies/{id:guid}", (Guid id, HttpContext context) =>
{
    // Each scope's properties last only until its using block ends, so the Information event is
    // tagged but the Ok result is not.
    using (LoggingScopes.BeginCompanyIdScope(id))
    using (LoggingScopes.BeginUserIdScope(context.User))
    {
        Log.Information("Company {CompanyId} requested", id);
    }

    return Results.Ok(id);
});

app.Run();
