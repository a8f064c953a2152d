using AppBackend.Exceptions;
using AppBackend.Interfaces;
using System.Xml.XPath;

namespace AppBackend.Configs
{
    /**
     * Container class for system configuration.
     * Reads XML configuration file.
     */
    public class Config : IConfig
    {
        /**
         * Some System related configuration
         */
        public ISystemConfig System { get; set; }

        /**
         * Configuration of worker set mappings from values used in Source to R2P values.
         */
        public IWorkerSetMappings WorkerSetMappings { get; set; }

        /**
         * Configuration of wage component mappings from values used in Source to R2P values.
         */
        public IWageComponentMappings WageComponentMappings { get; set; }

        /**
         * Configuration for reading source data files
         */
        public ISourceDataFileReader SourceDataFileReader { get; set; }

        /**
         * Loads configuration from the XML file.
         * @param file Path to the configuration file.
         */
        public void LoadConfig(string file)
        {
            XPathDocument xpathDoc = null;
            try
            {
                // Only a missing file is turned into ConfigNotFoundException; malformed XML and
                // other IO errors pass through as they are.
                xpathDoc = new XPathDocument(file);
            }
            catch (System.IO.FileNotFoundException)
            {
                throw new ConfigNotFoundException(
                    code: "CONFIG_NOT_FOUND",
                    message: "BŁĄD: Ładowanie przerwane - nie odnaleziono pliku konfiguracyjnego " + file,
                    devMessage: "BŁĄD: Ładowanie przerwane - nie odnaleziono pliku konfiguracyjnego " + file
                );
            }
            XPathNavigator nav = xpathDoc.CreateNavigator();
            // The root element must be <Konfiguracja>.
            nav = nav.SelectSingleNode("Konfiguracja");
            if (nav == null)
                throw new ConfigNodeNotFoundException(
                    code: "CONFIG_C_MISS_NODE",
                    message: "Nie odnaleziono tagu <Konfiguracja>",
                    devMessage: "Nie odnaleziono tagu <Konfiguracja>"
                );

            SystemConfig sysConfig = new SystemConfig();
            WorkerSetMappings workSetMappings = new WorkerSetMappings();
            WageComponentMappings wageCompMappings = new WageComponentMappings();
            // The reader is created with this Config before the sections are read, so it can reach
            // the other sections through it.
            GalvedexXMLSourceDataFileReader sourceDataFileReader = new GalvedexXMLSourceDataFileReader(this);

            // The properties are assigned before reading, so if a section throws, the earlier
            // sections stay populated and the later ones stay unread.
            this.System = sysConfig;
            this.WorkerSetMappings = workSetMappings;
            this.WageComponentMappings = wageCompMappings;
            this.SourceDataFileReader = sourceDataFileReader;

            // The sections are read in this order and each throws on a missing node, so the first
            // bad section stops the load.
            sysConfig.ReadConfigFromXmlNode(
                nav.SelectSingleNode("System")
            );
            workSetMappings.ReadConfigFromXmlNode(
                nav.SelectSingleNode("MapowaniePracowników")
            );
            wageCompMappings.ReadConfigFromXmlNode(
                nav.SelectSingleNode("MapowanieSkladnikow")
            );
            // This reader returns its parsed config instead of filling itself, so the result is
            // assigned back to it.
            sourceDataFileReader.Config = sourceDataFileReader.ReadConfigFromXmlNode(
                nav.SelectSingleNode("MapowanieZrodlowegoXML")
            );
        }
    }
}
