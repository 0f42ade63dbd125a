using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SimOs.Core;
using SimOs.Core.Logging;
using SimOs.Models.Enums;

namespace SimOs;

public partial class App
{
    /// <summary>
    /// Log entries go to the app's log file (the <see cref="ApplicationLogWriter"/> singleton) and
    /// the debugger. Debug entries are kept in Development; the "Logging" settings can override.
    /// </summary>
    private static void ConfigureLogging(HostBuilderContext context, ILoggingBuilder logging)
    {
        logging.ClearProviders();
        logging.SetMinimumLevel(ApplicationEnvironment.Config == ApplicationEnvironmentType.Development
            ? LogLevel.Debug
            : LogLevel.Information);
        logging.AddConfiguration(context.Configuration.GetSection("Logging"));
        logging.AddDebug();
        logging.Services.AddSingleton<ILoggerProvider>(provider => provider.GetRequiredService<ApplicationLogWriter>());
    }
}
