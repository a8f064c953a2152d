/*
 * Contract for the full configuration: system settings, both mapping sets, the source file reader
 * and loading from a file.
 */
namespace AppBackend.Interfaces
{
    public interface IConfig
    {
        ISystemConfig System { get; set; }
        IWorkerSetMappings WorkerSetMappings { get; set; }
        IWageComponentMappings WageComponentMappings { get; set; }

        ISourceDataFileReader SourceDataFileReader { get; set; }
        void LoadConfig(string file);
    }
}
