/*
 * Registers the Acrobat retriever with dependency injection as a document retriever.
 */
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Acrobat
{
    public class AcrobatPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // Singleton, so one instance keeps its last window title cache across calls.
            services.AddSingleton<ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.IDocumentRetreiver, AcrobatRetreiver>();
        }
    }
}
