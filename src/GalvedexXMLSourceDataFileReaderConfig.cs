using AppBackend.Interfaces;
using System.Linq;
using System.Runtime.InteropServices;

namespace AppBackend
{
    // Queries should be XPath 1.0
    // Do a deep copy when editing changes are applied to settings file and the reader shouldn't be rebuilt in memory
    public class GalvedexXMLSourceDataFileReaderConfig
    {
      

        // Configuration for a single Wage Component
        public class WageComponentConf
        {
            // Tag where all information about single Wage Component is located in XML file e.g. //RozliczenieSkladnika
            public XPathQuery MainTagQuery = new();
            // Number of Wage Component XPath expression e.g. ./NumerSkladnikaWynagrodzenia/text()
            public XPathQuery WageComponentNumberQuery = new();
            // Amount of Wage Component XPath expression e.g. ./Kwota/text()
            public XPathQuery AmountQuery = new();
            // Start date XPath expression
            public XPathQuery StartDateQuery = new();
            // End date XPath expression
            public XPathQuery EndDateQuery = new();
        }

        // Configuration for Worker's Data
        public class WorkerConf
        {
            // Tag where all information about single Worker is located in XML file e.g. //PobranieDanych
            public XPathQuery MainTagQuery = new();
            // Query for main R2P id
            public XPathQuery R2PIdQuery = new();
            // Query for worker's first name
            public XPathQuery FirstNameQuery = new();
            // Query for worker's last name
            public XPathQuery LastNameQuery = new();
            // Query for worker's Elo identifier (may be unique between the companies
            // sharing their database but not beetween all Elo users)
            public XPathQuery IdentifierQuery = new();
            // Query for worker's pesel number
            public XPathQuery PeselQuery = new();
            // Query for worker's rcp card number
            public XPathQuery RCPCardNumberQuery = new();
            // Optional - config used for reading wage components from source files
            public WageComponentConf WageComponent;
            // Optional - config used for reading virtual diet wage components from source files
            public WageComponentConf VirtualDiet;
        }

        /// <summary>
        /// Null when the worker section is not configured.
        /// </summary>
        public WorkerConf Worker;
    }
}
