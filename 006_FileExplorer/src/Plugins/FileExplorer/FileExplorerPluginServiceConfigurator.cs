/*
 * Registers FileExplorerRetriever as the single shared IDocumentRetreiver instance in the
 * dependency injection container when the plugin configures its services.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
namespace Plugins.FileExplorer
{
	public class FileExplorerPluginServiceConfigurator : IServiceConfigurator
	{
		public void ConfigureServices(IServiceCollection services)
		{
			services.AddSingleton<IDocumentRetreiver, FileExplorerRetriever>();
		}
	}
}
