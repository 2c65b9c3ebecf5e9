using Evrerel.ImportExport.Parser;

namespace Microsoft.Extensions.DependencyInjection
{
    /// <summary>
    /// Registers the file converters of this library in a service collection.
    /// </summary>
    public class FileConverterBuilder
    {
        public FileConverterBuilder(IServiceCollection services)
        {
            Services = services;
        }

        public IServiceCollection Services { get; set; }

        public void AddExcelParser<T>() where T : class, IExcelParser
        {
            Services.AddTransient<IExcelParser, T>();
        }
    }
}
