using AppBackend.Exceptions;
using AppBackend.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;

namespace AppBackend.Configs
{
    /**
     * A container of configuration of WageComponents mapping to types in R2P.
     */
    public class WageComponentMappings : IWageComponentMappings
    {
        /**
         * WageComponents mappings config.
         */
        private List<IWageComponentMapping> _wageComponents = new List<IWageComponentMapping>();
        /**
         * Indexes for wage components by GalvedexNr
         */
        private Dictionary<int, IWageComponentMapping> _galvedexWageComponents = new Dictionary<int, IWageComponentMapping>();
        /**
         * Indexes for wage components by R2PId
         */
        private Dictionary<int, IWageComponentMapping> _r2pWageComponents = new Dictionary<int, IWageComponentMapping>();

        public IEnumerable<IWageComponentMapping> WageComponents
        {
            get { return this._wageComponents; }
            // Copies the given sequence into a list; the lookup dictionaries are not rebuilt, so
            // GetByGalvedexNr and GetByR2PId keep returning entries from ReadConfigFromXmlNode.
            set { this._wageComponents = value.ToList(); }
        }

        /// <summary>
        /// Reads each &lt;Skladnik&gt; element and indexes it by GalvedexNr and by R2PId. Duplicate
        /// numbers in either field are rejected.
        /// </summary>
        public void ReadConfigFromXmlNode(XPathNavigator node)
        {
            if (node == null)
                throw new ConfigNodeNotFoundException(
                    code: "COMP_C_MISS_NODE_COMPONENTS",
                    message: "Nie odnaleziono tagu <MapowanieSkladnikow>",
                    devMessage: "Nie odnaleziono tagu <MapowanieSkladnikow>"
                );
            XPathNavigator nava = null;

            foreach (XPathNavigator item in node.Select("Skladnik"))
            {
                // Default values
                WageComponentMapping wage = new WageComponentMapping {
                    AggregateForIdenticalDates = false
                };

                nava = item.SelectSingleNode("Nazwa");
                if (nava == null)
                    throw new ConfigNodeNotFoundException(
                        code: "COMP_C_MISS_NODE_NAME",
                        message: "Nie odnaleziono tagu <Nazwa> (linia " + ((IXmlLineInfo)item).LineNumber + ")",
                        devMessage: "Nie odnaleziono tagu <Nazwa> (linia " + ((IXmlLineInfo)item).LineNumber + ")"
                    );
                wage.Name = nava.Value;
                // An empty <Nazwa> is rejected; GetByName depends on names being set.
                if (wage.Name == "")
                    throw new ConfigValidateException(
                        code: "COMP_C_NAME_INVALID",
                        message: "Tag <Nazwa> nie może być pusty (linia " + ((IXmlLineInfo)nava).LineNumber + ")",
                        devMessage: "Tag <Nazwa> nie może być pusty (linia " + ((IXmlLineInfo)nava).LineNumber + ")"
                    );

                nava = item.SelectSingleNode("IdR2P");
                if (nava == null)
                    throw new ConfigNodeNotFoundException(
                        code: "COMP_C_MISS_NODE_IDRP2",
                        message: "Nie odnaleziono tagu <IdR2P>.",
                        devMessage: "Nie odnaleziono tagu <IdR2P>."
                    );
                try
                {
                    wage.R2PId = int.Parse(nava.Value);
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    throw new ConfigValidateException(
                        code: "COMP_C_IDR2P_INVALID",
                        message: "Niepoprawna wartość tagu <IdR2P> (linia " + ((IXmlLineInfo)nava).LineNumber + ")",
                        devMessage: "Niepoprawna wartość tagu <IdR2P> (linia " + ((IXmlLineInfo)nava).LineNumber + ")"
                    );
                }

                nava = item.SelectSingleNode("NrGalvedex");
                if (nava == null)
                    throw new ConfigNodeNotFoundException(
                        code: "COMP_C_MISS_NODE_NRINELO",
                        message: "Nie odnaleziono tagu <NrGalvedex>.",
                        devMessage: "Nie odnaleziono tagu <NrGalvedex>."
                    );
                try
                {
                    wage.GalvedexNr = int.Parse(nava.Value);
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    throw new ConfigValidateException(
                        code: "COMP_C_NRINELO_INVALID",
                        message: "Niepoprawna wartość tagu <NrGalvedex> (linia " + ((IXmlLineInfo)nava).LineNumber + ")",
                        devMessage: "Niepoprawna wartość tagu <NrGalvedex> (linia " + ((IXmlLineInfo)nava).LineNumber + ")"
                    );
                }

                nava = item.SelectSingleNode("SumujKwotyDlaIdentycznychOkresow");
                // When the element is missing, AggregateForIdenticalDates keeps its default of
                // false.
                if (nava != null) // Not required
                {
                    // Only the exact upper-case values TAK and NIE are accepted.
                    if (nava.Value != "TAK" && nava.Value != "NIE")
                        throw new ConfigValidateException(
                            code: "COMP_C_AGGREGATE_DEINTICAL_INVALID",
                            message: "Niepoprawna wartość tagu <SumujKwotyDlaIdentycznychOkresow> (linia "
                                + ((IXmlLineInfo)nava).LineNumber + "), dozwolone tylko TAK lub NIE",
                            devMessage: "Niepoprawna wartość tagu <SumujKwotyDlaIdentycznychOkresow> (linia "
                                + ((IXmlLineInfo)nava).LineNumber + "), dozwolone tylko TAK lub NIE"
                        );

                    if (nava.Value == "TAK")
                        wage.AggregateForIdenticalDates = true;
                }

                // index
                try
                {
                    // Dictionary.Add throws ArgumentException on a duplicate key, and that
                    // exception is what detects a repeated NrGalvedex.
                    _galvedexWageComponents.Add((int)wage.GalvedexNr, wage);
                }
                catch (System.ArgumentException)
                {
                    throw new ConfigValidateException(
                        code: "COMP_C_NRINELO_REPEAT",
                        message: "W składniku (linia " + ((IXmlLineInfo)item).LineNumber + ") powtórzył się NrGalvedex",
                        devMessage: "W składniku (linia " + ((IXmlLineInfo)item).LineNumber + ") powtórzył się NrGalvedex"
                    );
                }
                try
                {
                    // A duplicate IdR2P is detected here, but the entry was already added to the
                    // GalvedexNr index, so a failed call leaves the two indexes out of step.
                    _r2pWageComponents.Add((int)wage.R2PId, wage);
                }
                catch (System.ArgumentException)
                {
                    throw new ConfigValidateException(
                        code: "COMP_C_IDR2P_REPEAT",
                        message: "W składniku (linia " + ((IXmlLineInfo)item).LineNumber + ") powtórzył się IdR2P",
                        devMessage: "W składniku (linia " + ((IXmlLineInfo)item).LineNumber + ") powtórzył się IdR2P"
                    );
                }

                // The entry is added to the list only after both index insertions succeed.
                _wageComponents.Add(wage);
            }
        }

        /// <summary>
        /// Returns null when no mapping has this number.
        /// </summary>
        public IWageComponentMapping GetByGalvedexNr(int galvedexNr)
        {
            if (!this._galvedexWageComponents.TryGetValue(galvedexNr, out var rtn))
                return null;
            return rtn;
        }

        public IWageComponentMapping GetByR2PId(int r2pId)
        {
            if (!this._r2pWageComponents.TryGetValue(r2pId, out var rtn))
                return null;
            return rtn;
        }

        public IWageComponentMapping GetByName(string name)
        {
            // Returns the first mapping with this name, or null; names are not checked for
            // uniqueness.
            return this._wageComponents.Find(x => x.Name == name);
        }
    }

    /**
     * Class holds information about mapping a WageComponent to R2P.
     */
    public class WageComponentMapping : IWageComponentMapping
    {
        /**
         * Name of the wage component used by a Source.
         */
        public string Name { get; set; }

        /**
         * Number of the wage component used by a Source (NrGalvedex).
         */
        public int? GalvedexNr { get; set; }

        /**
         * Id of component in R2P.
         */
        public int? R2PId { get; set; }

        /**
         * Flag - if true: Amount of identical periods of this wage component should be
         * aggregated (sumed) and then imported
         */
        public bool AggregateForIdenticalDates { get; set; }
    }
}
