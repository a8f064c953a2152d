/*
 * Reads worker mapping sets from an XML navigator and keeps them sorted by priority. Each
 * ZestawMapujacy child becomes a WorkerSetMapping with an integer priority and six yes/no search
 * flags. The flags are read through parallel arrays of tag names and error-code fragments into a
 * reused bool buffer, then copied into named properties. A missing node, a missing or non-integer
 * priority, a flag tag other than TAK/NIE, or a set with no TAK flag throws a config exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppBackend.Exceptions;
using AppBackend.Interfaces;

namespace AppBackend.Configs
{
    /// <summary>
    /// Stanowi mapowanie poszczególnych kodów kolumn w arkuszu na pola z systemu Rewizji (tbl_Pracownicy).
    /// Kody kolumn są obecnie zdefiniowane na stałe.
    /// </summary>
    public class WorkerSetMappings : IWorkerSetMappings
    {
        /// <summary>
        /// Length of the parallel arrays nodes, galvedexColumnsIds and criteria; index i means the
        /// same field in all three, and the order must match the assignments to set.X_I through
        /// set.NrKartyRCP.
        /// </summary>
        public const int CriteriaSize = 6;
        /// <summary>
        /// Starts empty; ReadConfigFromXmlNode appends to it without clearing, so two calls keep
        /// the sets from both.
        /// </summary>
        private List<IWorkerSetMapping> _mappings = new List<IWorkerSetMapping>();
        public IEnumerable<IWorkerSetMapping> WorkerSets
        {
            get => _mappings;
            // ToList copies the given sequence into a new list, so later changes to the source are
            // not seen here; a null value makes ToList throw ArgumentNullException.
            set => _mappings = value.ToList();
        }
        
        public void ReadConfigFromXmlNode(System.Xml.XPath.XPathNavigator node)
        {
            // A null navigator is reported as a missing <MapowaniePracowników> tag before any set
            // is read.
            if (node == null)
            {
                throw new ConfigNodeNotFoundException("WORK_C_MISS_NODE_WORKERS", "Nie odnaleziono tagu <MapowaniePracowników>", "Nie odnaleziono tagu <MapowaniePracowników>");
            }

            // Child tag names looked up under each set; index i pairs with galvedexColumnsIds[i]
            // and criteria[i].
            string[] nodes = new string[]
            {
                "X_I",
                "Imie",
                "Nazwisko",
                "Identyfikator",
                "Pesel",
                "NrKartyRCP"
            };

            // Used only to build the error code for a bad flag value, e.g. an invalid <Imie> gives
            // "WORK_C_NAME_INVALID".
            string[] galvedexColumnsIds = new string[]
            {
                "X_I",
                "NAME",
                "LAST_NAME",
                "IDENTIFIER",
                "PESEL",
                "RCP_CARD"
            };

            // One buffer serves every set; it is reset at the top of each iteration so a flag from
            // an earlier set cannot carry into a set that omits that tag.
            bool[] criteria = new bool[CriteriaSize];

            // Zero matching children adds no sets and raises no error.
            foreach (System.Xml.XPath.XPathNavigator setNode in node.Select("ZestawMapujacy"))
            {
                WorkerSetMapping set = new WorkerSetMapping();
                // The set is added before it is validated, so one that later throws is already in
                // _mappings.
                _mappings.Add(set);

                //Oczyszczenie info o kryteriach
                for (int i = 0; i < criteria.Length; i++)
                {
                    criteria[i] = false;
                }

                if (setNode.SelectSingleNode("@priorytet") == null)
                {
                    throw new ConfigAttribNotFoundException("WORK_C_MISS_ATTR_PRIORITY",
                        $"Nie odnaleziono atrybutu priotytet (linia {((System.Xml.IXmlLineInfo)setNode).LineNumber})",
                        $"Nie odnaleziono atrybutu priotytet (linia {((System.Xml.IXmlLineInfo)setNode).LineNumber})");
                }

                try
                {

                    // int.Parse throws FormatException for text like "abc" and OverflowException
                    // for values beyond the int range; both are turned into a config error.
                    set.Priority = int.Parse(setNode.SelectSingleNode("@priorytet").Value);
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    throw new ConfigValidateException("WORK_C_PRIORITY_INVALID",
                        $"Zestaw mapujący pracowników ma niepoprawna wartość atrybutu priorytet (linia {((System.Xml.IXmlLineInfo)setNode).LineNumber})",
                        $"Zestaw mapujący pracowników ma niepoprawna wartość atrybutu priorytet (linia {((System.Xml.IXmlLineInfo)setNode).LineNumber})");
                }

                //Sprawdzenie kryteriach wyszukiwania
                for (int i = 0; i < nodes.Length; i++)
                {
                    string nodeName = nodes[i];

                    // An absent tag leaves criteria[i] at false, so omitting a tag counts the same
                    // as NIE.
                    System.Xml.XPath.XPathNavigator criteriaNode = setNode.SelectSingleNode(nodeName);
                    bool nodeResult = false;

                    if (criteriaNode != null)
                    {

                        // The comparison is exact and case-sensitive: "tak" or "TAK " with
                        // trailing space is rejected.
                        if (criteriaNode.Value != "TAK" && criteriaNode.Value != "NIE")
                        {
                            throw new ConfigValidateException("WORK_C_" + galvedexColumnsIds[i] + "_INVALID",
                                $"Niepoprawna wartość tagu <{nodeName}> ({criteriaNode.Value}) (linia {((System.Xml.IXmlLineInfo)criteriaNode).LineNumber}) \r\n" +
                                $"Poprawne wartości: TAK, NIE",
                                $"Niepoprawna wartość tagu <{nodeName}> ({criteriaNode.Value}) (linia {((System.Xml.IXmlLineInfo)criteriaNode).LineNumber}) \r\n" +
                                $"Poprawne wartości: TAK, NIE");
                        }

                        if (criteriaNode.Value == "TAK")
                        {
                            nodeResult = true;
                        }

                        // Written only when the tag exists; otherwise the reset value false stays.
                        criteria[i] = nodeResult;
                    }
                }

                // Indexes follow the order of the nodes array: 0 X_I, 1 Imie, 2 Nazwisko, 3
                // Identyfikator, 4 Pesel, 5 NrKartyRCP.
                set.X_I = criteria[0];
                set.Imie = criteria[1];
                set.Nazwisko = criteria[2];
                set.Identyfikator = criteria[3];
                set.Pesel = criteria[4];
                set.NrKartyRCP = criteria[5];

                // At least one flag must be TAK; a set whose tags are all absent or all NIE fails
                // here, with its priority in the message.
                if (!set.X_I && !set.Imie && !set.Nazwisko && !set.Identyfikator && !set.Pesel && !set.NrKartyRCP)
                {
                    throw new ConfigValidateException("WORK_C_CRITERIA_INVALID",
                        $"Zestaw mapujący pracownków o priorytecie {set.Priority} nie ma żadnych kryterii wyszukiwania",
                        $"Zestaw mapujący pracownków o priorytecie {set.Priority} nie ma żadnych kryterii wyszukiwania");
                }
            }

            // Sorts every entry ascending by priority, including sets from earlier calls or the
            // setter; a null Priority counts as 0, and List.Sort is unstable, so sets with equal
            // priority keep no guaranteed order.
            _mappings.Sort((a, b) => (a.Priority.GetValueOrDefault() - b.Priority.GetValueOrDefault()));
        }
    }

    /// <summary>
    /// Plain data holder: each bool says whether that worker field is used as a search criterion,
    /// and ReadConfigFromXmlNode always fills Priority.
    /// </summary>
    public class WorkerSetMapping : IWorkerSetMapping
    {
        public bool X_I { get; set; }
        public bool Imie { get; set; }
        public bool Nazwisko { get; set; }
        public bool Identyfikator { get; set; }
        public bool Pesel { get; set; }
        public bool NrKartyRCP { get; set; }
        public int? Priority { get; set; }
    }
}
