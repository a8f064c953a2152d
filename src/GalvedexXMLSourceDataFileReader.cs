/*
 * Reads XML source files into SourceFile objects holding workers and their dated, numbered amount
 * components, driven by XPath mappings from GalvedexXMLSourceDataFileReaderConfig.
 * ReadConfigFromXmlNode turns a mapping node into that config, which the constructors or a caller
 * store in Config. ReadFile then selects worker nodes with the worker main-tag query and, for each
 * one, calls ProcessWorker, then ProcessWageComponent and ProcessVirtualDiet on the nodes picked
 * by their own main-tag queries. Component numbers are checked against
 * _mainConfig.WageComponentMappings, which also supplies component names and decides whether
 * components with identical dates are merged. Each problem found while reading is appended to a
 * per-file notification list and raised through the Notification event, and Progress is raised
 * once per worker; Config must be set before ReadFile is called.
 */
using AppBackend.Exceptions;
using AppBackend.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;


namespace AppBackend
{
    /// <summary>
    /// One instance holds one mapping config and can read many files in turn, since ReadFile keeps
    /// all per-file data in locals and only the events and the two config fields are shared between
    /// calls.
    /// </summary>
    public class GalvedexXMLSourceDataFileReader : ISourceDataFileReader
    {
        /// <summary>
        /// Format string with one placeholder, filled in ReadFile with the file name alone (no
        /// folders) and sent as the Label of every Progress report for that file.
        /// </summary>
        public const string LoadingLabel = "Wczytywanie pliku \"{0}\"...";

        /// <summary>
        /// XPath mapping used by ReadFile and all three Process methods; the first two constructors
        /// set it, the third leaves it null, so a caller using that one must assign it, for example
        /// from ReadConfigFromXmlNode, before reading a file.
        /// </summary>
        public GalvedexXMLSourceDataFileReaderConfig Config;
        /// <summary>
        /// Supplies WageComponentMappings, looked up by component number to drop unmapped
        /// components, to name the kept ones and to decide merging in ReadFile.
        /// </summary>
        private IConfig _mainConfig;

        /// <summary>
        /// Raised for each notification right after it is added to the file's list, so listeners
        /// see the same entries in the same order while the file is still being read.
        /// </summary>
        public event EventHandler<INotification> Notification;
        /// <summary>
        /// Raised once per worker node after its components are read; a file whose worker query
        /// selects nothing raises no report.
        /// </summary>
        public event EventHandler<IReaderProgress> Progress;

        public GalvedexXMLSourceDataFileReader(GalvedexXMLSourceDataFileReaderConfig config, IConfig mainConfig)
        {
            Config = config;
            _mainConfig = mainConfig;
        }

        /// <summary>
        /// Any missing or empty mapping tag makes this constructor throw before _mainConfig is
        /// stored.
        /// </summary>
        public GalvedexXMLSourceDataFileReader(XPathNavigator config, IConfig mainConfig)
        {
            Config = ReadConfigFromXmlNode(config);
            _mainConfig = mainConfig;
        }

        /// <summary>
        /// Config stays null here, so reading a file fails on the first Config access until the
        /// field is assigned.
        /// </summary>
        public GalvedexXMLSourceDataFileReader(IConfig mainConfig)
        {
            _mainConfig = mainConfig;
        }

        /// <summary>
        /// Checks and converts a mapping node into three query groups: worker fields, wage
        /// component fields and virtual diet fields, each under its own child tag. Every listed tag
        /// must exist and be non-empty; the first problem found throws, so the caller gets either a
        /// complete config or an exception.
        /// </summary>
        public GalvedexXMLSourceDataFileReaderConfig ReadConfigFromXmlNode(XPathNavigator config)
        {
            // The result is returned and not stored in the Config field; the callers assign it.
            GalvedexXMLSourceDataFileReaderConfig readerConfig = new GalvedexXMLSourceDataFileReaderConfig();

            // A null node means the caller found no mapping tag; it is reported with the same
            // exception type as a missing child tag.
            if (config == null)
            {
                // Each exception carries a code plus two message texts, which are identical for
                // config errors.
                throw new ConfigNodeNotFoundException(
                    "RDR_C_MISS_NODE_SOURCEXML",
                    "Nie odnaleziono tagu <MapowanieZrodlowegoXML>",
                    "Nie odnaleziono tagu <MapowanieZrodlowegoXML>"
                );
            }

            // A plain name is a child-axis path, so Pracownik must be a direct child of the given
            // node, not a deeper descendant.
            XPathNavigator workerNode = config.SelectSingleNode("Pracownik");
            if (workerNode == null)
            {
                throw new ConfigNodeNotFoundException(
                    "RDR_C_MISS_NODE_WORKER",
                    "Nie odnaleziono tagu <Pracownik>",
                    "Nie odnaleziono tagu <Pracownik>"
                );
            }

            GalvedexXMLSourceDataFileReaderConfig.WorkerConf workerCfg = new GalvedexXMLSourceDataFileReaderConfig.WorkerConf();
            readerConfig.Worker = workerCfg;

            // The three arrays are parallel: index i pairs a query object with the tag it is read
            // from and the label used in error codes, so reordering one without the others would
            // load tags into the wrong fields.
            XPathQuery[] queries = new XPathQuery[] {
                workerCfg.MainTagQuery,
                workerCfg.R2PIdQuery,
                workerCfg.FirstNameQuery,
                workerCfg.LastNameQuery,
                workerCfg.IdentifierQuery,
                workerCfg.PeselQuery,
                workerCfg.RCPCardNumberQuery
            };
            string[] queryNodeNames = new string[]{
                "TagGlowny",
                "X_I",
                "Imie",
                "Nazwisko",
                "Identyfikator",
                "Pesel",
                "NrKartyRCP"
            };
            string[] queryLabels = new string[]{
                "MAIN_TAG",
                "R2P_ID",
                "FIRST_NAME",
                "LAST_NAME",
                "IDENTIFIER",
                "PESEL",
                "RCP_NUMBER"
            };

            XPathNavigator node = null;
            XPathNavigator nodeSel = null;
            for (int i = 0; i < queries.Length; i++)
            {
                // Only direct children are searched; if a tag appears twice, the first one in
                // document order is used.
                node = workerNode.SelectSingleNode(queryNodeNames[i]);
                if (node == null)
                {
                    throw new ConfigNodeNotFoundException(
                        "RDR_C_MISS_NODE_WORKER" + queryLabels[i],
                        "Nie odnaleziono tagu <" + queryNodeNames[i] + "> dla pracownika",
                        "Nie odnaleziono tagu <" + queryNodeNames[i] + "> dla pracownika"
                    );
                }
                else if (node.Value == "")
                {
                    // An element with empty text, such as <Imie/>, is rejected; whitespace-only
                    // text is not equal to "" and passes. The message includes the line number the
                    // node reports through IXmlLineInfo.
                    throw new ConfigValidateException(
                        "RDR_C_WORKER_"+ queryLabels[i] + "_INVALID",
                        string.Format("Tag <{0}> dla pracownika nie może być pusty (linia {1})", queryNodeNames[i], ((IXmlLineInfo)node).LineNumber),
                        string.Format("Tag <{0}> dla pracownika nie może być pusty (linia {1})", queryNodeNames[i], ((IXmlLineInfo)node).LineNumber)
                    );
                }

                // The optional wartosc attribute switches the tag between two meanings: when it
                // equals "tak" ignoring case, the tag text is stored as a fixed Value with IsValue
                // true; otherwise the text is stored as Query with IsValue false.
                nodeSel = node.SelectSingleNode("@wartosc");
                if (nodeSel != null && nodeSel.Value.ToLower().Equals("tak"))
                {
                    queries[i].IsValue = true;
                    queries[i].Value = node.Value;
                }
                else
                {
                    queries[i].IsValue = false;
                    queries[i].Query = node.Value;
                }
            }

            // The wage component mapping is nested inside the worker mapping tag, not beside it.
            XPathNavigator workerWageComponentNode = workerNode.SelectSingleNode("SkladnikPlacy");
            if (workerWageComponentNode == null)
            {
                throw new ConfigNodeNotFoundException(
                    "RDR_C_MISS_NODE_WAGE_COMPONENT",
                    "Nie odnaleziono tagu <SkladnikPlacy>",
                    "Nie odnaleziono tagu <SkladnikPlacy>"
                );
            }

            GalvedexXMLSourceDataFileReaderConfig.WageComponentConf wageCompCfg = new GalvedexXMLSourceDataFileReaderConfig.WageComponentConf();
            workerCfg.WageComponent = wageCompCfg;

            // The arrays are rebuilt for the wage component group; the same index pairing applies,
            // and the loop below repeats the worker checks with its own error codes and messages.
            queries = new XPathQuery[] {
                wageCompCfg.MainTagQuery,
                wageCompCfg.WageComponentNumberQuery,
                wageCompCfg.AmountQuery,
                wageCompCfg.StartDateQuery,
                wageCompCfg.EndDateQuery
            };
            queryNodeNames = new string[]{
                "TagGlowny",
                "NrSkladnika",
                "Kwota",
                "ZakresOd",
                "ZakresDo"
            };
            queryLabels = new string[]{
                "MAIN_TAG",
                "WAGE_COMP_NR",
                "AMOUNT",
                "START_DATE",
                "END_DATE"
            };
            // Same steps as the worker loop: missing tag and empty text throw, then wartosc
            // decides between a fixed value and a query.
            for (int i = 0; i < queries.Length; i++)
            {
                node = workerWageComponentNode.SelectSingleNode(queryNodeNames[i]);
                if (node == null)
                {
                    throw new ConfigNodeNotFoundException(
                        "RDR_C_MISS_NODE_WAGE_COMPONENT_" + queryLabels[i],
                        "Nie odnaleziono tagu <" + queryNodeNames[i] + "> dla składnika okresowego pracownika",
                        "Nie odnaleziono tagu <" + queryNodeNames[i] + "> dla składnika okresowego pracownika"
                    );
                }
                else if (node.Value == "")
                {
                    throw new ConfigValidateException(
                        "RDR_C_WAGE_COMPONENT_" + queryLabels[i] + "_INVALID",
                        string.Format("Tag <{0}> dla składnika okresowego pracownika nie może być pusty (linia {1})", queryNodeNames[i], ((IXmlLineInfo)node).LineNumber),
                        string.Format("Tag <{0}> dla składnika okresowego pracownika nie może być pusty (linia {1})", queryNodeNames[i], ((IXmlLineInfo)node).LineNumber)
                    );
                }

                // For example <Kwota wartosc="tak">0</Kwota> stores 0 as a fixed Value, while
                // <Kwota>Kwota</Kwota> stores the text as a Query.
                nodeSel = node.SelectSingleNode("@wartosc");
                if (nodeSel != null && nodeSel.Value.ToLower().Equals("tak"))
                {
                    queries[i].IsValue = true;
                    queries[i].Value = node.Value;
                }
                else
                {
                    queries[i].IsValue = false;
                    queries[i].Query = node.Value;
                }
            }

            // The virtual diet mapping uses the same five tags as the wage component mapping and
            // produces a second WageComponentConf, which ProcessVirtualDiet reads instead of the
            // wage component one.
            XPathNavigator virtualDietWageComponentNode = workerNode.SelectSingleNode("DietaWirtualna");
            if (virtualDietWageComponentNode == null)
            {
                throw new ConfigNodeNotFoundException(
                    "RDR_C_MISS_NODE_VIRT_DIET",
                    "Nie odnaleziono tagu <DietaWirtualna>",
                    "Nie odnaleziono tagu <DietaWirtualna>"
                );
            }

            GalvedexXMLSourceDataFileReaderConfig.WageComponentConf virtualWageCompCfg = new GalvedexXMLSourceDataFileReaderConfig.WageComponentConf();
            workerCfg.VirtualDiet = virtualWageCompCfg;

            queries = new XPathQuery[] {
                virtualWageCompCfg.MainTagQuery,
                virtualWageCompCfg.WageComponentNumberQuery,
                virtualWageCompCfg.AmountQuery,
                virtualWageCompCfg.StartDateQuery,
                virtualWageCompCfg.EndDateQuery
            };
            queryNodeNames = new string[]{
                "TagGlowny",
                "NrSkladnika",
                "Kwota",
                "ZakresOd",
                "ZakresDo"
            };
            queryLabels = new string[]{
                "MAIN_TAG",
                "WAGE_COMP_NR",
                "AMOUNT",
                "START_DATE",
                "END_DATE"
            };
            // Same checks as for wage components, with VIRT_DIET in the error codes so the two
            // groups can be told apart.
            for (int i = 0; i < queries.Length; i++)
            {
                node = virtualDietWageComponentNode.SelectSingleNode(queryNodeNames[i]);
                if (node == null)
                {
                    throw new ConfigNodeNotFoundException(
                        "RDR_C_MISS_NODE_VIRT_DIET_" + queryLabels[i],
                        "Nie odnaleziono tagu <" + queryNodeNames[i] + "> dla diety wirtualnej pracownika",
                        "Nie odnaleziono tagu <" + queryNodeNames[i] + "> dla diety wirtualnej pracownika"
                    );
                }
                else if (node.Value == "")
                {
                    throw new ConfigValidateException(
                        "RDR_C_VIRT_DIET_" + queryLabels[i] + "_INVALID",
                        string.Format("Tag <{0}> dla diety wirtualnej pracownika nie może być pusty (linia {1})", queryNodeNames[i], ((IXmlLineInfo)node).LineNumber),
                        string.Format("Tag <{0}> dla diety wirtualnej pracownika nie może być pusty (linia {1})", queryNodeNames[i], ((IXmlLineInfo)node).LineNumber)
                    );
                }

                nodeSel = node.SelectSingleNode("@wartosc");
                if (nodeSel != null && nodeSel.Value.ToLower().Equals("tak"))
                {
                    queries[i].IsValue = true;
                    queries[i].Value = node.Value;
                }
                else
                {
                    queries[i].IsValue = false;
                    queries[i].Query = node.Value;
                }
            }

            // ReadFile uses main tags only through their Query text as node selectors, and a main
            // tag marked as a fixed value gets no Query from this method; this check runs after
            // all three groups are read, so a missing or empty tag anywhere is reported first.
            if (workerCfg.MainTagQuery.IsValue || wageCompCfg.MainTagQuery.IsValue || virtualWageCompCfg.MainTagQuery.IsValue)
            {
                throw new ConfigValidateException();
            }
            return readerConfig;
        }

        /// <summary>
        /// Lists .xml files in the given folder only, without subfolders; the order of the returned
        /// paths is whatever the file system gives.
        /// </summary>
        public IEnumerable<string> GetFilesInDirectory(string path)
        {
            return System.IO.Directory.GetFiles(path, "*.xml");
        }

        /// <summary>
        /// Builds one worker from a worker node and never returns null: a field that is missing,
        /// whose query fails or whose value does not convert is left null and reported, and the
        /// remaining fields are still read. Notifications go to appendErrorsTo when it is given and
        /// always to the Notification event.
        /// </summary>
        private SourceDataWorker ProcessWorker(XPathNavigator workerNode, List<INotification> appendErrorsTo = null)
        {
            SourceDataWorker SourceWorker = new SourceDataWorker();

            // Index order fixes the slots read by the casts at the end; the main tag query is left
            // out because ReadFile already used it to find workerNode.
            XPathQuery[] queries = new XPathQuery[] {
                Config.Worker.R2PIdQuery,
                Config.Worker.FirstNameQuery,
                Config.Worker.LastNameQuery,
                Config.Worker.IdentifierQuery,
                Config.Worker.PeselQuery,
                Config.Worker.RCPCardNumberQuery
            };
            // Column 0 goes into notification codes, column 1 is the field name shown in message
            // text; rows follow the queries order.
            string[,] queryLabels = new string[,]{
                { "X_I",          "Id R2P (X_I)" },
                { "FIRST_NAME",   "Imię"         },
                { "LAST_NAME",    "Nazwisko"     },
                { "IDENTIFIER",   "Identyfikator"},
                { "PESEL",        "Pesel"        },
                { "RCP_CARD_NUMBER", "Numer karty RCP" },
            };
            // Only slot 0 is converted: a non-null value is parsed as int, so "125" becomes 125,
            // while null stays null and a missing X_I gives no second error. A null entry keeps
            // the string as read.
            Func<string, object>[] postprocessor = new Func<string, object>[] {
                (value) => { return value != null ? int.Parse(value) : (int?)null; },
                null, null, null, null, null
            };

            // The casts below read slots 0 to 5 by position.
            object[] values = new object[queries.Length];
            string value;
            XPathNavigator node;
            for (int i = 0; i < queries.Length; i++)
            {
                value = null;
                node = null;
                try
                {
                    // The node from GetNode is kept so a later conversion error can name the
                    // field's own line. When GetNode gives no node, GetValue supplies the value,
                    // and only its XPathQueryNodeNotFoundException marks the field as missing.
                    node = queries[i].GetNode(workerNode);
                    if (node != null) { value = node.Value; }
                    else
                    {
                        try {
                            value = queries[i].GetValue(workerNode);
                        }
                        catch (XPathQueryNodeNotFoundException)
                        {
                            // For workers a missing field is only a WARNING, because the worker is
                            // kept with that field null.
                            value = null;
                            Notification notif = new Notification(NotificationType.WARNING, "NODE_NOT_FOUND_FOR_FIELD_" + queryLabels[i, 0], "Nie znaleziono pola \"" + queryLabels[i, 1] + "\" dla pracownika w linii " + ((IXmlLineInfo)workerNode).LineNumber + " (przypisano wartość pustą)", "Nie znaleziono pola \"" + queryLabels[i, 1] + "\" dla pracownika w linii " + ((IXmlLineInfo)workerNode).LineNumber + " (przypisano wartość pustą)");
                            if (appendErrorsTo is object) appendErrorsTo.Add(notif);
                            Notification?.Invoke(this, notif);
                        }
                    }
                }
                catch (XPathQueryFailedToReadException e)
                {
                    // A failed query is an ERROR whose detailed text adds the query and exception;
                    // continue skips the conversion step, leaving this slot null, and the next
                    // field is still read.
                    values[i] = null;
                    Notification notif = new Notification(NotificationType.ERROR, "QUERY_FAILED_FOR_FIELD_" + queryLabels[i, 0], "Wywołanie zapytania dla pola \"" + queryLabels[i, 1] + "\" nie powiodło się dla pracownika w linii " + ((IXmlLineInfo)workerNode).LineNumber, "Wywołanie zapytania dla pola \"" + queryLabels[i, 1] + "\" nie powiodło się dla pracownika w linii " + ((IXmlLineInfo)workerNode).LineNumber + "\n\tKwerenda: " + queries[i].Query + "\n\tWyjątek: " + e.ToString());
                    if (appendErrorsTo is object) appendErrorsTo.Add(notif);
                    Notification?.Invoke(this, notif);
                    continue;
                }

                try
                {
                    // A conversion failure, such as "12a" in slot 0, nulls the slot and is
                    // reported with the field's own line when its node is known, otherwise with
                    // the worker's line.
                    if (postprocessor[i] != null) values[i] = postprocessor[i](value);
                    else values[i] = value;
                }
                catch (Exception e)
                {
                    values[i] = null;

                    if (node != null)
                    {
                        Notification notif = new Notification(NotificationType.ERROR, "VALUE_FAILED_FOR_FIELD_" + queryLabels[i, 0], "Odczytana wartość pola \"" + queryLabels[i, 1] + "\" (" + value + ") jest nieprawidłowa (linia " + ((IXmlLineInfo)node).LineNumber + ")", "Odczytana wartość pola \"" + queryLabels[i, 1] + "\" (" + value + ") jest nieprawidłowa (linia " + ((IXmlLineInfo)node).LineNumber + ")\n\tWyjątek przetwarzania: " + e.ToString());
                        if (appendErrorsTo is object) appendErrorsTo.Add(notif);
                        Notification?.Invoke(this, notif);
                    }
                    else
                    {
                        Notification notif = new Notification(NotificationType.ERROR, "VALUE_FAILED_FOR_FIELD_" + queryLabels[i, 0], "Odczytana wartość pola \"" + queryLabels[i, 1] + "\" (" + value + ") jest nieprawidłowa (pracownik w linii " + ((IXmlLineInfo)workerNode).LineNumber + ")", "Odczytana wartość pola \"" + queryLabels[i, 1] + "\" (" + value + ") jest nieprawidłowa (pracownik w linii " + ((IXmlLineInfo)workerNode).LineNumber + ")\n\tWyjątek przetwarzania: " + e.ToString());
                        if (appendErrorsTo is object) appendErrorsTo.Add(notif);
                        Notification?.Invoke(this, notif);
                    }
                }
            }

            // The int? cast unboxes either a boxed int or null, and the string casts accept null,
            // so a worker whose fields all failed is still built.
            SourceWorker.R2PId = (int?)values[0];
            SourceWorker.FirstName = (string)values[1];
            SourceWorker.LastName = (string)values[2];
            SourceWorker.Identifier = (string)values[3];
            SourceWorker.Pesel = (string)values[4];
            SourceWorker.RCPCardNumber = (string)values[5];

            return SourceWorker;
        }

        /// <summary>
        /// Builds one component from a component node, or returns null when it must be skipped: a
        /// missing required field, a failed query, a number without a mapping, or a value that does
        /// not convert. Each skip is reported before the null is returned, and ReadFile leaves
        /// skipped components out.
        /// </summary>
        private SourceDataWorkerWageComponent ProcessWageComponent(XPathNavigator wageComponentNode, List<INotification> appendErrorsTo = null)
        {
            SourceDataWorkerWageComponent SourceWageComponent = new SourceDataWorkerWageComponent();

            // The number comes first so an unmapped component is dropped before its dates and
            // amount are read; the order also fixes the slots cast at the end.
            XPathQuery[] queries = new XPathQuery[] {
                Config.Worker.WageComponent.WageComponentNumberQuery,
                Config.Worker.WageComponent.StartDateQuery,
                Config.Worker.WageComponent.EndDateQuery,
                Config.Worker.WageComponent.AmountQuery
            };
            string[,] queryLabels = new string[,]{
                { "WAGE_COMP_NUMBER",     "Numer składnika"},
                { "WAGE_COMP_START_DATE", "Zakres od"      },
                { "WAGE_COMP_END_DATE",   "Zakres do"      },
                { "WAGE_COMP_AMOUNT",     "Kwota"          },
            };
            // All four fields are converted. Dates use DateTime.Parse with the current culture.
            // The amount turns commas into dots and then parses with the invariant culture:
            // "1234,56" becomes 1234.56, while "1.234,56" becomes "1.234.56", fails and skips the
            // component.
            Func<string, object>[] postprocessor = new Func<string, object>[] {
                (value) => { return int.Parse(value); },
                (value) => { return DateTime.Parse(value); },
                (value) => { return DateTime.Parse(value); },
                (value) => { return decimal.Parse(value.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture); }
            };
            // One flag per field in queries order; true means a missing field drops the whole
            // component instead of leaving it null.
            bool[] isRequired = new bool[] { true, true, true, true };

            object[] values = new object[queries.Length];
            string value;
            XPathNavigator node;
            for (int i = 0; i < queries.Length; i++)
            {
                value = null;
                node = null;
                try
                {
                    // As in ProcessWorker, the node is kept for line numbers and GetValue is asked
                    // only when no node is found.
                    node = queries[i].GetNode(wageComponentNode);
                    if (node != null) { value = node.Value; }
                    else
                    {
                        try
                        {
                            value = queries[i].GetValue(wageComponentNode);                           
                        }
                        catch (XPathQueryNodeNotFoundException)
                        {

                            // A missing required field is an ERROR and ends the method at once;
                            // the remaining fields are not read.
                            if (isRequired[i])
                            {
                                Notification notif = new Notification(NotificationType.ERROR, "NODE_NOT_FOUND_FOR_FIELD_" + queryLabels[i, 0], "Nie znaleziono wymaganego pola \"" + queryLabels[i, 1] + "\" dla składnika w linii " + ((IXmlLineInfo)wageComponentNode).LineNumber + " (składnik pominięty)", "Nie znaleziono wymaganego pola \"" + queryLabels[i, 1] + "\" dla składnika w linii " + ((IXmlLineInfo)wageComponentNode).LineNumber + " (składnik pominięty)");
                                if (appendErrorsTo is object) appendErrorsTo.Add(notif);
                                Notification?.Invoke(this, notif);
                                return null;
                            }

                            Notification notif0 = new Notification(NotificationType.WARNING, "NODE_NOT_FOUND_FOR_FIELD_" + queryLabels[i, 0], "Nie znaleziono wymaganego pola \"" + queryLabels[i, 1] + "\" dla składnika w linii " + ((IXmlLineInfo)wageComponentNode).LineNumber + " (przypisano wartość pustą)", "Nie znaleziono wymaganego pola \"" + queryLabels[i, 1] + "\" dla składnika w linii " + ((IXmlLineInfo)wageComponentNode).LineNumber + " (przypisano wartość pustą)");
                            if (appendErrorsTo is object) appendErrorsTo.Add(notif0);
                            Notification?.Invoke(this, notif0);
                            value = null;
                        }
                    }

                    // The component number is checked against the mapping table right after it is
                    // read. Both failure cases share notif1, built up front with the field's line
                    // when its node is known, so an unparsable number and a number with no mapping
                    // give the same WARNING and the same skip. The check matches on the label
                    // text, so it depends on the label in queryLabels.
                    if (queryLabels[i, 0] == "WAGE_COMP_NUMBER")
                    {
                        Notification notif1 =
                            (node != null) ?
                            new Notification(NotificationType.WARNING, "VALUE_FAILED_FOR_FIELD_" + queryLabels[i, 0], "Brak mapowania dla numeru składnika " + value + ", linia " + ((IXmlLineInfo)node).LineNumber + " (składnik pominięty)", "Brak mapowania dla numeru składnika " + value + ", linia " + ((IXmlLineInfo)node).LineNumber + " (składnik pominięty)"):
                            new Notification(NotificationType.WARNING, "VALUE_FAILED_FOR_FIELD_" + queryLabels[i, 0], "Brak mapowania dla numeru składnika " + value + ", składnik w linii " + ((IXmlLineInfo)wageComponentNode).LineNumber + " (składnik pominięty)", "Brak mapowania dla numeru składnika " + value + ", składnik w linii " + ((IXmlLineInfo)wageComponentNode).LineNumber + " (składnik pominięty)");

                        try
                        {
                            // Uses the same parser that fills slot 0 later; text such as "15a"
                            // throws and reaches the catch below, and a parsed number such as 15
                            // with no entry in WageComponentMappings is skipped here, before dates
                            // are read.
                            int wageCompNumber = (int)postprocessor[i](value);
                            if (_mainConfig.WageComponentMappings.GetByGalvedexNr(wageCompNumber) == null)
                            {
                                if (appendErrorsTo is object) appendErrorsTo.Add(notif1);
                                Notification?.Invoke(this, notif1);
                                return null;
                            }
                        }
                        catch (Exception)
                        {
                            if (appendErrorsTo is object) appendErrorsTo.Add(notif1);
                            Notification?.Invoke(this, notif1);
                            return null;
                        }
                    }
                }
                catch (XPathQueryFailedToReadException e)
                {
                    // Unlike ProcessWorker, a failed query drops the whole component instead of
                    // leaving one field null.
                    values[i] = null;

                    Notification notif = new Notification(NotificationType.ERROR, "QUERY_FAILED_FOR_FIELD_" + queryLabels[i, 0], "Wywołanie zapytania dla pola \"" + queryLabels[i, 1] + "\" nie powiodło się dla składnika w linii " + ((IXmlLineInfo)wageComponentNode).LineNumber, "Wywołanie zapytania dla pola \"" + queryLabels[i, 1] + "\" nie powiodło się dla składnika w linii " + ((IXmlLineInfo)wageComponentNode).LineNumber + "\n\tKwerenda: " + queries[i].Query + "\n\tWyjątek: " + e.ToString());
                    if (appendErrorsTo is object) appendErrorsTo.Add(notif);
                    Notification?.Invoke(this, notif);
                    return null;
                }

                try
                {
                    // Every conversion failure returns null, so finishing the loop means every
                    // slot holds a converted value.
                    if (postprocessor[i] != null) values[i] = postprocessor[i](value);
                    else values[i] = value;
                }
                catch (Exception e)
                {
                    values[i] = null;

                    if (node != null)
                    {
                        Notification notif = new Notification(NotificationType.ERROR, "VALUE_FAILED_FOR_FIELD_" + queryLabels[i, 0], "Odczytana wartość pola \"" + queryLabels[i, 1] + "\" (" + value + ") jest nieprawidłowa (linia " + ((IXmlLineInfo)node).LineNumber + ") (składnik pominięty)", "Odczytana wartość pola \"" + queryLabels[i, 1] + "\" (" + value + ") jest nieprawidłowa (linia " + ((IXmlLineInfo)node).LineNumber + ") (składnik pominięty)\n\tWyjątek przetwarzania: " + e.ToString());
                        if (appendErrorsTo is object) appendErrorsTo.Add(notif);
                        Notification?.Invoke(this, notif);
                        return null;
                    }
                    else
                    {
                        Notification notif = new Notification(NotificationType.ERROR, "VALUE_FAILED_FOR_FIELD_" + queryLabels[i, 0], "Odczytana wartość pola \"" + queryLabels[i, 1] + "\" (" + value + ") jest nieprawidłowa (składnik w linii " + ((IXmlLineInfo)wageComponentNode).LineNumber + ") (składnik pominięty)", "Odczytana wartość pola \"" + queryLabels[i, 1] + "\" (" + value + ") jest nieprawidłowa (składnik w linii " + ((IXmlLineInfo)wageComponentNode).LineNumber + ") (składnik pominięty)\n\tWyjątek przetwarzania: " + e.ToString());
                        if (appendErrorsTo is object) appendErrorsTo.Add(notif);
                        Notification?.Invoke(this, notif);
                        return null;
                    }
                }
            }

            // No slot is null at this point, and each postprocessor returns a boxed int, DateTime
            // or decimal, matching these casts.
            SourceWageComponent.Number = (int)values[0];
            SourceWageComponent.StartDate = (DateTime)values[1];
            SourceWageComponent.EndDate = (DateTime)values[2];
            SourceWageComponent.Amount = (decimal)values[3];

            IWageComponentMapping wcMapping = _mainConfig.WageComponentMappings.GetByGalvedexNr(SourceWageComponent.Number);
            // The name comes from the mapping; when the lookup gives null, the number text, such
            // as "15", is used instead.
            SourceWageComponent.Name = wcMapping != null ? wcMapping.Name : SourceWageComponent.Number.ToString();

            return SourceWageComponent;
        }

        /// <summary>
        /// Reads a virtual diet node with the same fields, parsing, mapping check and skip rules as
        /// ProcessWageComponent, but using the VirtualDiet queries from Config. It returns the same
        /// component type, so ReadFile stores diets in the worker's component list.
        /// </summary>
        private SourceDataWorkerWageComponent ProcessVirtualDiet(XPathNavigator wageComponentNode, List<INotification> appendErrorsTo = null)
        {
            SourceDataWorkerWageComponent SourceWageComponent = new SourceDataWorkerWageComponent();

            // Number first, for the same early mapping check; slot order matters for the casts at
            // the end.
            XPathQuery[] queries = new XPathQuery[] {
                Config.Worker.VirtualDiet.WageComponentNumberQuery,
                Config.Worker.VirtualDiet.StartDateQuery,
                Config.Worker.VirtualDiet.EndDateQuery,
                Config.Worker.VirtualDiet.AmountQuery
            };
            string[,] queryLabels = new string[,]{
                { "WAGE_COMP_NUMBER",     "Numer składnika"},
                { "WAGE_COMP_START_DATE", "Zakres od"      },
                { "WAGE_COMP_END_DATE",   "Zakres do"      },
                { "WAGE_COMP_AMOUNT",     "Kwota"          },
            };
            // Same conversions as for wage components: current-culture dates and amounts with a
            // comma or a dot as decimal separator.
            Func<string, object>[] postprocessor = new Func<string, object>[] {
                (value) => { return int.Parse(value); },
                (value) => { return DateTime.Parse(value); },
                (value) => { return DateTime.Parse(value); },
                (value) => { return decimal.Parse(value.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture); }
            };
            bool[] isRequired = new bool[] { true, true, true, true };

            object[] values = new object[queries.Length];
            string value;
            XPathNavigator node;
            for (int i = 0; i < queries.Length; i++)
            {
                value = null;
                node = null;
                try
                {
                    node = queries[i].GetNode(wageComponentNode);
                    if (node != null) { value = node.Value; }
                    else
                    {
                        try
                        {
                            value = queries[i].GetValue(wageComponentNode);
                        }
                        catch (XPathQueryNodeNotFoundException)
                        {

                            if (isRequired[i])
                            {
                                Notification notif = new Notification(NotificationType.ERROR, "NODE_NOT_FOUND_FOR_FIELD_" + queryLabels[i, 0], "Nie znaleziono wymaganego pola \"" + queryLabels[i, 1] + "\" dla składnika w linii " + ((IXmlLineInfo)wageComponentNode).LineNumber + " (składnik pominięty)", "Nie znaleziono wymaganego pola \"" + queryLabels[i, 1] + "\" dla składnika w linii " + ((IXmlLineInfo)wageComponentNode).LineNumber + " (składnik pominięty)");
                                if (appendErrorsTo is object) appendErrorsTo.Add(notif);
                                Notification?.Invoke(this, notif);
                                return null;
                            }

                            Notification notif0 = new Notification(NotificationType.WARNING, "NODE_NOT_FOUND_FOR_FIELD_" + queryLabels[i, 0], "Nie znaleziono pola \"" + queryLabels[i, 1] + "\" dla składnika w linii " + ((IXmlLineInfo)wageComponentNode).LineNumber + " (przypisano wartość pustą)", "Nie znaleziono pola \"" + queryLabels[i, 1] + "\" dla składnika w linii " + ((IXmlLineInfo)wageComponentNode).LineNumber + " (przypisano wartość pustą)");
                            if (appendErrorsTo is object) appendErrorsTo.Add(notif0);
                            Notification?.Invoke(this, notif0);
                            value = null;
                        }
                    }

                    // A diet whose number has no entry in WageComponentMappings is skipped with a
                    // WARNING, just like an unmapped component, so diet numbers need mappings too.
                    if (queryLabels[i, 0] == "WAGE_COMP_NUMBER")
                    {
                        Notification notif1 =
                            (node != null) ?
                            new Notification(NotificationType.WARNING, "VALUE_FAILED_FOR_FIELD_" + queryLabels[i, 0], "Brak mapowania dla numeru składnika " + value + ", linia " + ((IXmlLineInfo)node).LineNumber + " (składnik pominięty)", "Brak mapowania dla numeru składnika " + value + ", linia " + ((IXmlLineInfo)node).LineNumber + " (składnik pominięty)") :
                            new Notification(NotificationType.WARNING, "VALUE_FAILED_FOR_FIELD_" + queryLabels[i, 0], "Brak mapowania dla numeru składnika " + value + ", składnik w linii " + ((IXmlLineInfo)wageComponentNode).LineNumber + " (składnik pominięty)", "Brak mapowania dla numeru składnika " + value + ", składnik w linii " + ((IXmlLineInfo)wageComponentNode).LineNumber + " (składnik pominięty)");

                        try
                        {
                            int wageCompNumber = (int)postprocessor[i](value);
                            if (_mainConfig.WageComponentMappings.GetByGalvedexNr(wageCompNumber) == null)
                            {
                                if (appendErrorsTo is object) appendErrorsTo.Add(notif1);
                                Notification?.Invoke(this, notif1);
                                return null;
                            }
                        }
                        catch (Exception)
                        {
                            if (appendErrorsTo is object) appendErrorsTo.Add(notif1);
                            Notification?.Invoke(this, notif1);
                            return null;
                        }
                    }
                }
                catch (XPathQueryFailedToReadException e)
                {
                    // A failed query drops the diet; its detailed message carries the query text
                    // and the exception.
                    values[i] = null;

                    Notification notif = new Notification(NotificationType.ERROR, "QUERY_FAILED_FOR_FIELD_" + queryLabels[i, 0], "Wywołanie zapytania dla pola \"" + queryLabels[i, 1] + "\" nie powiodło się dla składnika w linii " + ((IXmlLineInfo)wageComponentNode).LineNumber, "Wywołanie zapytania dla pola \"" + queryLabels[i, 1] + "\" nie powiodło się dla składnika w linii " + ((IXmlLineInfo)wageComponentNode).LineNumber + "\n\tKwerenda: " + queries[i].Query + "\n\tWyjątek: " + e.ToString());
                    if (appendErrorsTo is object) appendErrorsTo.Add(notif);
                    Notification?.Invoke(this, notif);
                    return null;
                }

                try
                {
                    if (postprocessor[i] != null) values[i] = postprocessor[i](value);
                    else values[i] = value;
                }
                catch (Exception e)
                {
                    values[i] = null;

                    if (node != null)
                    {
                        Notification notif = new Notification(NotificationType.ERROR, "VALUE_FAILED_FOR_FIELD_" + queryLabels[i, 0], "Odczytana wartość pola \"" + queryLabels[i, 1] + "\" (" + value + ") jest nieprawidłowa (linia " + ((IXmlLineInfo)node).LineNumber + ") (składnik pominięty)", "Odczytana wartość pola \"" + queryLabels[i, 1] + "\" (" + value + ") jest nieprawidłowa (linia " + ((IXmlLineInfo)node).LineNumber + ") (składnik pominięty)\n\tWyjątek przetwarzania: " + e.ToString());
                        if (appendErrorsTo is object) appendErrorsTo.Add(notif);
                        Notification?.Invoke(this, notif);
                        return null;
                    }
                    else
                    {
                        Notification notif = new Notification(NotificationType.ERROR, "VALUE_FAILED_FOR_FIELD_" + queryLabels[i, 0], "Odczytana wartość pola \"" + queryLabels[i, 1] + "\" (" + value + ") jest nieprawidłowa (składnik w linii " + ((IXmlLineInfo)wageComponentNode).LineNumber + ") (składnik pominięty)", "Odczytana wartość pola \"" + queryLabels[i, 1] + "\" (" + value + ") jest nieprawidłowa (składnik w linii " + ((IXmlLineInfo)wageComponentNode).LineNumber + ") (składnik pominięty)\n\tWyjątek przetwarzania: " + e.ToString());
                        if (appendErrorsTo is object) appendErrorsTo.Add(notif);
                        Notification?.Invoke(this, notif);
                        return null;
                    }
                }
            }

            // Every slot is filled here because any failure above has already returned null.
            SourceWageComponent.Number = (int)values[0];
            SourceWageComponent.StartDate = (DateTime)values[1];
            SourceWageComponent.EndDate = (DateTime)values[2];
            SourceWageComponent.Amount = (decimal)values[3];

            IWageComponentMapping wcMapping = _mainConfig.WageComponentMappings.GetByGalvedexNr(SourceWageComponent.Number);
            // Name fallback works as for wage components: mapping name, or the number as text.
            SourceWageComponent.Name = wcMapping != null ? wcMapping.Name : SourceWageComponent.Number.ToString();

            return SourceWageComponent;
        }

        /// <summary>
        /// Loads one file fully into memory, then walks it worker by worker. Failures in single
        /// fields or components become notifications, but a malformed XML file is not caught here
        /// and ends the call with the reader's exception.
        /// </summary>
        public ISourceFile ReadFile(string filePath)
        {
            // Only the file name part of filePath goes into the label, without its folders.
            string readingLabel = string.Format(LoadingLabel, System.IO.Path.GetFileName(filePath));
            // One list for the whole file; all three Process methods append to it, and it ends up
            // in sourceFile.Notifications.
            List<INotification> notifications = new List<INotification>();

            XPathDocument xPathDocument;
            // DTDs are ignored and no XmlResolver is set, so the reader does not fetch external
            // DTDs or entities named in the file.
            XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            // The using block closes the file once XPathDocument has read it all; later queries
            // run on the in-memory document.
            using (XmlReader reader = XmlReader.Create(filePath, readerSettings))
            {
                xPathDocument = new XPathDocument(reader);
            }
            XPathNavigator xpathRootNode = xPathDocument.CreateNavigator().SelectSingleNode("//*");
            Notification notif;

            List<SourceDataWorker> sourceWorkers = new List<SourceDataWorker>();
            SourceFile sourceFile = new SourceFile { FilePath = filePath, Workers = sourceWorkers };
            // Main tag query texts are used directly as XPath selectors, which is why
            // ReadConfigFromXmlNode refuses main tags marked as fixed values. Wage component and
            // diet queries are later evaluated relative to each worker node.
            XPathNodeIterator workerNodeIterator = xpathRootNode.Select(Config.Worker.MainTagQuery.Query);
            SourceDataWorker currentWorker = null;
            List<SourceDataWorkerWageComponent> currentWorkerWageComponents = null;
            SourceDataWorkerWageComponent currentWageComponent = null;
            // Counts from 1 so the last Progress report has Progress equal to Total: with 3
            // workers the reports are 1/3, 2/3 and 3/3.
            int i = 1;
            foreach (XPathNavigator workerNode in workerNodeIterator)
            {
                // A fresh list per worker, attached to it before components are read, so the merge
                // lookup below only sees this worker's components.
                currentWorkerWageComponents = new List<SourceDataWorkerWageComponent>();

                // ProcessWorker never returns null, so every selected worker node yields a worker,
                // even when all its fields failed.
                currentWorker = ProcessWorker(workerNode, notifications);
                currentWorker.WageComponents = currentWorkerWageComponents;

                notif = new Notification(NotificationType.INFO, "WORKER_INITIAL_READ",
                    "Wczytywanie składników dla pracownika z linii " + ((IXmlLineInfo)workerNode).LineNumber + " (" + currentWorker.ToString() + ")",
                    "Wczytywanie składników dla pracownika z linii " + ((IXmlLineInfo)workerNode).LineNumber + " (" + currentWorker.ToString() + ")");
                notifications.Add(notif);
                Notification?.Invoke(this, notif);

                XPathNodeIterator workerWageComponentIterator = workerNode.Select(Config.Worker.WageComponent.MainTagQuery.Query);
                foreach (XPathNavigator workerWageComponentNode in workerWageComponentIterator)
                {
                    currentWageComponent = ProcessWageComponent(workerWageComponentNode, notifications);

                    if (currentWageComponent != null)
                    {
                        // A mapping for this number was already found inside ProcessWageComponent
                        // before it returned the component. When the mapping asks for aggregation,
                        // a component with the same number, start date and end date as one already
                        // kept is merged into it: amounts 100.00 and 50.00 on identical dates give
                        // one entry of 150.00 at the first one's position, and the second object
                        // is dropped.
                        if (_mainConfig.WageComponentMappings.GetByGalvedexNr(currentWageComponent.Number).AggregateForIdenticalDates == true)
                        {
                            SourceDataWorkerWageComponent foundComponent = currentWorkerWageComponents.Find(x => x.Number == currentWageComponent.Number && x.StartDate == currentWageComponent.StartDate && x.EndDate == currentWageComponent.EndDate);
                            if (foundComponent != null)
                            {
                                foundComponent.Amount += currentWageComponent.Amount;
                            }
                            else
                            {
                                currentWorkerWageComponents.Add(currentWageComponent);
                            }
                        }
                        else
                        {
                            currentWorkerWageComponents.Add(currentWageComponent);
                        }
                    }
                }

                // Diets are read after all regular components and appended without merging, even
                // when a diet has the same number and dates as a kept component.
                XPathNodeIterator virtualDietIterator = workerNode.Select(Config.Worker.VirtualDiet.MainTagQuery.Query);
                foreach (XPathNavigator virtualDietNode in virtualDietIterator)
                {
                    currentWageComponent = ProcessVirtualDiet(virtualDietNode, notifications);
                    
                    if (currentWageComponent != null)
                    {
                        currentWorkerWageComponents.Add(currentWageComponent);
                    }
                }

                // The worker is added even when it has no components.
                sourceWorkers.Add(currentWorker);

                notif = new Notification(NotificationType.INFO, "WORKER_READ",
                    "Przetworzono pracownika z linii " + ((IXmlLineInfo)workerNode).LineNumber + " (" + currentWorkerWageComponents.Count().ToString() + " składników okresowych)",
                    "Przetworzono pracownika z linii " + ((IXmlLineInfo)workerNode).LineNumber + " (" + currentWorkerWageComponents.Count().ToString() + " składników okresowych)");
                notifications.Add(notif);
                Notification?.Invoke(this, notif);

                // Total comes from workerNodeIterator.Count, the number of nodes the worker query
                // selected, so it stays the same across the loop.
                Progress?.Invoke(this, new ReaderProgress { 
                    Progress = i,
                    Total = workerNodeIterator.Count,
                    Label = readingLabel
                });
                i++;
            }

            // Notifications are attached only after all workers are read; the same entries were
            // already sent through the Notification event as they arose.
            sourceFile.Notifications = notifications;
            return sourceFile;
        }
    }
}
