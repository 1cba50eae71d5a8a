/*
 * Starts the agent as a hosted application registered as the CalvoVanAgent service. It adds the
 * adapter reader, the shared status object, the worker and, on Windows, the status pipe server.
 * Progress is appended to a startup log in the running account's application-data folder, so the
 * log shows how far startup got. Settings come from the shared program-data appsettings.json when
 * that file exists, otherwise from the install directory. An EventLog platform error makes it
 * rebuild the host with console logging only; any other exception is logged there and rethrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using CalvoVan.Agent;
using CalvoVan.Agent.Ipc;
using CalvoVan.Network.Adapters;

// The folder belongs to the account the process runs as, so under a service account the log lands
// in that account's profile.
var logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalvoVan");
var startupLog = Path.Combine(logDirectory, "agent-startup.log");
var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
var appDataConfig = Path.Combine(commonAppData, "CalvoVan", "appsettings.json");
var programFilesConfig = Path.Combine(AppContext.BaseDirectory, "appsettings.json");

try
{
    Directory.CreateDirectory(logDirectory);
    // One timestamp is taken for the whole try block, so every entry made before Run shows the
    // start time, not the time of its own step.
    var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
    File.AppendAllText(startupLog, "\n[" + timestamp + "] ===== Agent startup started =====\n");
    File.AppendAllText(startupLog, $"[{timestamp}] BaseDirectory: {AppContext.BaseDirectory}\n");
    File.AppendAllText(startupLog, $"[{timestamp}] ProcessId: {Process.GetCurrentProcess().Id}\n");

    var host = Host.CreateApplicationBuilder(args);
    File.AppendAllText(startupLog, "[" + timestamp + "] Builder created\n");

    host.Services.AddWindowsService(options =>
    {
        options.ServiceName = "CalvoVanAgent";
    });
    File.AppendAllText(startupLog, "[" + timestamp + "] WindowsService added\n");

    // Load config from the shared data folder if present, otherwise from the install directory
    File.AppendAllText(startupLog, $"[{timestamp}] Checking AppData: {appDataConfig}\n");
    // Only one of the two files is added here. The shared copy is chosen outright over the install
    // copy rather than layered on it.
    if (File.Exists(appDataConfig))
    {
        File.AppendAllText(startupLog, $"[{timestamp}] AppData config found ({new FileInfo(appDataConfig).Length} bytes), loading...\n");
        host.Configuration.AddJsonFile(appDataConfig, optional: true, reloadOnChange: false);
    }
    else
    {
        File.AppendAllText(startupLog, $"[{timestamp}] AppData config NOT found, checking Program Files: {programFilesConfig}\n");
        if (File.Exists(programFilesConfig))
        {
            File.AppendAllText(startupLog, $"[{timestamp}] Program Files config found ({new FileInfo(programFilesConfig).Length} bytes), loading...\n");
            host.Configuration.AddJsonFile(programFilesConfig, optional: true, reloadOnChange: false);
        }
        else
        {
            // No file is added on this path, but the host is still built and run.
            File.AppendAllText(startupLog, "[" + timestamp + "] WARNING: No config found in either location! Agent will not connect.\n");
        }
    }

    File.AppendAllText(startupLog, "[" + timestamp + "] Adding services: NetworkAdapterService, AgentStatus, Worker, AgentPipeServer...\n");
    host.Services.AddSingleton<NetworkAdapterService>();
    File.AppendAllText(startupLog, "[" + timestamp + "] NetworkAdapterService added\n");
    host.Services.AddSingleton<AgentStatus>();
    File.AppendAllText(startupLog, "[" + timestamp + "] AgentStatus added\n");
    host.Services.AddHostedService<Worker>();
    File.AppendAllText(startupLog, "[" + timestamp + "] Worker added\n");

    // The pipe server is registered only on Windows, which matches the Windows-only drain call it
    // makes.
    if (OperatingSystem.IsWindows())
    {
        host.Services.AddHostedService<AgentPipeServer>();
        File.AppendAllText(startupLog, "[" + timestamp + "] AgentPipeServer added\n");
    }

    File.AppendAllText(startupLog, "[" + timestamp + "] Building host...\n");
    var app = host.Build();
    File.AppendAllText(startupLog, "[" + timestamp + "] Host built successfully, starting services...\n");
    // Run blocks until the host shuts down. The next line is reached only after a normal stop.
    app.Run();
    File.AppendAllText(startupLog, "[" + timestamp + "] Host stopped (normal exit)\n");
}
catch (PlatformNotSupportedException ex) when (ex.Message.Contains("EventLog"))
{
    // This write has its own try so that a logging failure cannot stop the rebuild below.
    try
    {
        File.AppendAllText(startupLog, "EventLog not available: " + ex.Message + "\nRebuilding without EventLog...\n");
    }
    catch
    {
    }

    // Exceptions raised by this rebuild are not caught by the general handler below, because they
    // leave this catch directly.
    var builder = Host.CreateApplicationBuilder(args);
    // If the shared file is missing, the install path is passed even when it does not exist
    // either; optional: true makes a missing file harmless.
    builder.Configuration.AddJsonFile(File.Exists(appDataConfig) ? appDataConfig : programFilesConfig, optional: true, reloadOnChange: false);
    builder.Services.AddWindowsService(options =>
    {
        options.ServiceName = "CalvoVanAgent";
    });
    builder.Services.AddSingleton<NetworkAdapterService>();
    builder.Services.AddSingleton<AgentStatus>();
    builder.Services.AddHostedService<Worker>();
    if (OperatingSystem.IsWindows())
    {
        builder.Services.AddHostedService<AgentPipeServer>();
    }
    // Clearing the default providers leaves the console as the only logger, so the EventLog
    // provider is not built again.
    builder.Logging.ClearProviders();
    builder.Logging.AddConsole();
    builder.Build().Run();
}
catch (Exception ex)
{
    // This try keeps a failure while writing the log from replacing the original exception, which
    // is rethrown below.
    try
    {
        // The folder is created again because the failure may have come from its first creation.
        Directory.CreateDirectory(logDirectory);
        // A fresh timestamp here records when the failure happened.
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        File.AppendAllText(startupLog, "\n[" + timestamp + "] ===== FATAL ERROR =====\n");
        File.AppendAllText(startupLog, $"[{timestamp}] Exception Type: {ex.GetType().FullName}\n");
        File.AppendAllText(startupLog, $"[{timestamp}] Message: {ex.Message}\n");
        File.AppendAllText(startupLog, $"[{timestamp}] StackTrace:\n{ex.StackTrace}\n");
        if (ex.InnerException is not null)
        {
            File.AppendAllText(startupLog, $"[{timestamp}] InnerException Type: {ex.InnerException.GetType().FullName}\n");
            File.AppendAllText(startupLog, $"[{timestamp}] InnerException Message: {ex.InnerException.Message}\n");
            File.AppendAllText(startupLog, $"[{timestamp}] InnerException StackTrace:\n{ex.InnerException.StackTrace}\n");
        }

        // The walk starts at depth 2 and stops before depth 5, logging types and messages only.
        // With six nested exceptions, depth 1 is logged above, depths 2 to 4 here, and depth 5 is
        // omitted.
        var inner = ex.InnerException?.InnerException;
        for (var depth = 2; inner is not null && depth < 5; inner = inner.InnerException, depth++)
        {
            File.AppendAllText(startupLog, $"[{timestamp}] InnerException[{depth}] Type: {inner.GetType().FullName}\n");
            File.AppendAllText(startupLog, $"[{timestamp}] InnerException[{depth}] Message: {inner.Message}\n");
        }
    }
    catch
    {
    }

    // The bare throw keeps the original stack trace, so the process still ends with the unhandled
    // exception.
    throw;
}
