/*
 * Validates the <System> element of the XML configuration and copies its values into typed
 * properties. ReadConfigFromXmlNode reads the child elements in a fixed order and throws on the
 * first problem. A missing element raises ConfigNodeNotFoundException. Empty, unparsable or
 * disallowed text raises ConfigValidateException, with the element's line number in the message.
 * Two values depend on earlier ones: <ProcentPokrycia> is read only when <TylkoDokladnePorycia> is
 * NIE, and PhaseCount, set from <ZakonczNa>, is capped at the end once NoR2P is known.
 */
using AppBackend.Exceptions;
using AppBackend.Interfaces;
using System;
using System.Linq;
using System.Xml;
using System.Xml.XPath;

namespace AppBackend.Configs
{
    /**
     * Container class for System related configuration.
     */
    public class SystemConfig : ISystemConfig
    {
        /**
         * Path to R2P binary dirs.
         */
        public string R2PBin { get; set; }

        /**
         * Path to directory where the Source should put their data files.
         */
        public string SourceDataDirectory { get; set; }

        /**
         * ID of Payroll e.g. 4 for DEMO R2Płatnik
         */
        public int? CompanyId { get; set; }

        /**
         * Import phase after which application should end its work.
         */
        public ImportPhase FinishAfterImportPhase
        {
            get; set;
        }

        /**
         * Name of import phase that will end the application's work.
         */
        public string FinishAfterImportPhaseName
        {
            // Polish display label chosen in the same switch as FinishAfterImportPhase; the
            // default branch does not set it, because an unknown code throws right after.
            get; set;
        }

        /**
         * Number of import phases
         */
        public int PhaseCount
        {
            // Set only from <ZakonczNa>: 1 for WER_KONF, 2 for WER_DANE, 3 for WAL_IMP and 4 for
            // '-', then lowered to 2 at the end of ReadConfigFromXmlNode when NoR2P is true.
            get; set;
        }

        /**
         * Flag whether or not to import into R2Płatnik.
         */
        public bool NoR2P { get; set; }

        /**
         * Flag whether or not to display a GUI.
         */
        public bool NoGUI { get; set; }

        /**
         * Flag whether or not to import on given date when is the exact same periods or import regardless.
         */
        public bool OnlyExactOverlapping { get; set; }

        /**
         * What is the percentage of overlapping on which the importation should be discontinued?
         */
        public int? OverlappingPercentage { get; set; }

        /**
         * In what mode we are importing? (How the data from Source should overlap the data in R2P?)
         */
        public ImportMode ImportMode
        {
            get; set;
        }

        /**
         * Name of import mode that is in effect.
         */
        public string ImportModeName
        {
            // Holds the same text as the matched <TrybImportu> value, so it is only ever one of
            // the three accepted codes.
            get; set;
        }

        /// <summary>
        /// Fills this instance from the given &lt;System&gt; node; a null node means the parent had
        /// no such element and is reported as missing. Properties are assigned as each element is
        /// read, so when a later element fails, the earlier properties keep their new values.
        /// </summary>
        public void ReadConfigFromXmlNode(XPathNavigator node)
        {
            if(node == null)
                throw new ConfigNodeNotFoundException(
                    code: "SYS_C_MISS_NODE_SYSTEM",
                    message: "Nie odnaleziono tagu <System>",
                    devMessage: "Nie odnaleziono tagu <System>"
                );
            // One navigator is reused for each child in turn, so the line number in each message
            // belongs to the element that failed.
            XPathNavigator nava = null;

            nava = node.SelectSingleNode("R2PBin");
            if (nava == null)
                throw new ConfigNodeNotFoundException(
                    code: "SYS_C_MISS_NODE_R2PBIN",
                    message: "Nie odnaleziono tagu <R2PBin>",
                    devMessage: "Nie odnaleziono tagu <R2PBin>"
                );
            this.R2PBin = nava.Value;
            // Only the exact empty string is rejected; text made only of spaces passes this check.
            if (this.R2PBin == "")
                throw new ConfigValidateException(
                    code: "SYS_C_R2PBIN_INVALID",
                    message: "Tag <R2PBin> nie może być pusty (linia " + ((IXmlLineInfo)nava).LineNumber + ")",
                    devMessage: "Tag <R2PBin> nie może być pusty (linia " + ((IXmlLineInfo)nava).LineNumber + ")"
                );

            nava = node.SelectSingleNode("IdFirmy");
            if (nava == null)
                throw new ConfigNodeNotFoundException(
                    code: "SYS_C_MISS_NODE_COMPANYID",
                    message: "Nie odnaleziono tagu <IdFirmy>",
                    devMessage: "Nie odnaleziono tagu <IdFirmy>"
                );
            // Int32.Parse throws on empty, non-numeric or out-of-range text such as '12a' or
            // '99999999999'. The empty catch swallows that, so CompanyId stays null on a new
            // instance and the check below reports SYS_C_COMPANYID_INVALID. Negative numbers such
            // as -3 parse and are accepted.
            try
            {
                this.CompanyId = Int32.Parse(nava.Value);
            }
            catch { }
            if (this.CompanyId == null)
                throw new ConfigValidateException(
                    code: "SYS_C_COMPANYID_INVALID",
                    message: "Niepoprawna wartość tagu <IdFirmy> (linia " + ((IXmlLineInfo)nava).LineNumber + ")",
                    devMessage: "Niepoprawna wartość tagu <IdFirmy> (linia " + ((IXmlLineInfo)nava).LineNumber + ")"
                );

            nava = node.SelectSingleNode("KatalogZrodlowy");
            if (nava == null)
                throw new ConfigNodeNotFoundException(
                    code: "SYS_C_MISS_NODE_SC_DIR",
                    message: "Nie odnaleziono tagu <KatalogZrodlowy>",
                    devMessage: "Nie odnaleziono tagu <KatalogZrodlowy>"
                );
            this.SourceDataDirectory = nava.Value;
            if (this.SourceDataDirectory == "")
                throw new ConfigValidateException(
                    code: "SYS_C_SC_DIR_INVALID",
                    message: "Tag <KatalogZrodlowy> nie może być pusty (linia " + ((IXmlLineInfo)nava).LineNumber + ")",
                    devMessage: "Tag <KatalogZrodlowy> nie może być pusty (linia " + ((IXmlLineInfo)nava).LineNumber + ")"
                );

            nava = node.SelectSingleNode("ZakonczNa");
            if (nava == null)
                throw new ConfigNodeNotFoundException(
                    code: "SYS_C_MISS_NODE_FINISH",
                    message: "Nie odnaleziono tagu <ZakonczNa>",
                    devMessage: "Nie odnaleziono tagu <ZakonczNa>"
                );
            // The match is case-sensitive, so 'wer_konf' falls to the default branch. Each valid
            // code sets the phase to stop after, its label and how many phases run; '-' runs all
            // four, up to IMPORT_TO_R2P.
            switch (nava.Value)
            {
                case "-":
                    this.FinishAfterImportPhase = ImportPhase.IMPORT_TO_R2P;
                    this.FinishAfterImportPhaseName = "Import R2P";
                    this.PhaseCount = 4;
                    break;
                case "WER_KONF":
                    this.FinishAfterImportPhase = ImportPhase.READING_CONFIG;
                    this.FinishAfterImportPhaseName = "Weryfikacja konfiguracji";
                    this.PhaseCount = 1;
                    break;
                case "WER_DANE":
                    this.FinishAfterImportPhase = ImportPhase.READING_SOURCE_FILES;
                    this.FinishAfterImportPhaseName = "Weryfikacja plików źródłowych";
                    this.PhaseCount = 2;
                    break;
                case "WAL_IMP":
                    this.FinishAfterImportPhase = ImportPhase.IMPORT_VALIDATION;
                    this.FinishAfterImportPhaseName = "Walidacja importu";
                    this.PhaseCount = 3;
                    break;
                default:
                    this.FinishAfterImportPhase = ImportPhase.NONE; // Will cause the condition below to fail and throw an exception
                    break;
            }
            if (this.FinishAfterImportPhase == ImportPhase.NONE)
                throw new ConfigValidateException(
                    code: "SYS_C_FINISH_INVALID",
                    message: "Niepoprawna wartość tagu <ZakonczNa> (" + nava.Value + ") (linia "
                        + ((IXmlLineInfo)nava).LineNumber + ") " + "\r\nPoprawne wartości: WER_KONF, WER_DANE, WAL_IMP, -",
                    devMessage: "Niepoprawna wartość tagu <ZakonczNa> (" + nava.Value + ") (linia "
                        + ((IXmlLineInfo)nava).LineNumber + ") " + "\r\nPoprawne wartości: WER_KONF, WER_DANE, WAL_IMP, -"
                );

            nava = node.SelectSingleNode("BezR2P");
            if (nava == null)
                throw new ConfigNodeNotFoundException(
                    code: "SYS_C_MISS_NODE_NOR2P",
                    message: "Nie odnaleziono tagu <BezR2P>",
                    devMessage: "Nie odnaleziono tagu <BezR2P>"
                );
            // Only the exact uppercase words TAK and NIE are accepted; anything else, including an
            // empty element, throws.
            if (nava.Value != "TAK" && nava.Value != "NIE")
                throw new ConfigValidateException(
                    code: "SYS_C_NOR2P_INVALID",
                    message: "Niepoprawna wartość tagu <BezR2P> (" + nava.Value + ") (linia "
                        + ((IXmlLineInfo)nava).LineNumber + ") " + "\r\nPoprawne wartości: TAK, NIE",
                    devMessage: "Niepoprawna wartość tagu <BezR2P> (" + nava.Value + ") (linia "
                        + ((IXmlLineInfo)nava).LineNumber + ") " + "\r\nPoprawne wartości: TAK, NIE"
                );
            // NIE leaves NoR2P as it was, which is false on a new instance, because only TAK
            // assigns it.
            if (nava.Value == "TAK")
                this.NoR2P = true;

            nava = node.SelectSingleNode("BezInterfejsu");
            if (nava == null)
                throw new ConfigNodeNotFoundException(
                    code: "SYS_C_MISS_NODE_NOGUI",
                    message: "Nie odnaleziono tagu <BezInterfejsu>",
                    devMessage: "Nie odnaleziono tagu <BezInterfejsu>"
                );
            if (nava.Value != "TAK" && nava.Value != "NIE")
                throw new ConfigValidateException(
                    code: "SYS_C_NOGUI_INVALID",
                    message: "Niepoprawna wartość tagu <BezInterfejsu> (" + nava.Value + ") (linia "
                        + ((IXmlLineInfo)nava).LineNumber + ") " + "\r\nPoprawne wartości: TAK, NIE",
                    devMessage: "Niepoprawna wartość tagu <BezInterfejsu> (" + nava.Value + " (linia "
                        + ((IXmlLineInfo)nava).LineNumber + ") " + "\r\nPoprawne wartości: TAK, NIE"
                );
            // Same TAK/NIE rule as <BezR2P>: only TAK assigns the flag.
            if (nava.Value == "TAK")
                this.NoGUI = true;

            nava = node.SelectSingleNode("TylkoDokladnePorycia");
            if (nava == null)
                throw new ConfigNodeNotFoundException(
                    code: "SYS_C_MISS_NODE_COVERS",
                    message: "Nie odnaleziono tagu <TylkoDokladnePorycia>",
                    devMessage: "Nie odnaleziono tagu <TylkoDokladnePorycia>"
                );
            if (nava.Value != "TAK" && nava.Value != "NIE")
                throw new ConfigValidateException(
                    code: "SYS_C_COVERS_INVALID",
                    message: "Niepoprawna wartość tagu <TylkoDokladnePorycia> (" + nava.Value + ") (linia "
                        + ((IXmlLineInfo)nava).LineNumber + ") " + "\r\nPoprawne wartości: TAK, NIE"
                        , devMessage: "Niepoprawna wartość tagu <TylkoDokladnePorycia> (" + nava.Value + " (linia "
                        + ((IXmlLineInfo)nava).LineNumber + ") " + "\r\nPoprawne wartości: TAK, NIE"
                );
            if (nava.Value == "TAK")
                this.OnlyExactOverlapping = true;

            // The percentage is required only when inexact overlaps are allowed. With TAK the
            // element is not read at all, and OverlappingPercentage keeps its prior value, which
            // is null on a new instance.
            if (!this.OnlyExactOverlapping)
            {
                nava = node.SelectSingleNode("ProcentPokrycia");
                if (nava == null)
                    throw new ConfigNodeNotFoundException(
                        code: "SYS_C_MISS_NODE_COVERS_PERCENTAGE",
                        message: "Nie odnaleziono tagu <ProcentPokrycia>",
                        devMessage: "Nie odnaleziono tagu <ProcentPokrycia>"
                    );
                // A parse failure is swallowed as for <IdFirmy>, leaving null, which the range
                // check below rejects.
                try
                {
                    this.OverlappingPercentage = Int32.Parse(nava.Value);
                }
                catch { }
                // Accepts 0 to 100 inclusive: '0' and '100' pass, while '101', '-1' and 'abc'
                // throw SYS_C_COVERS_PERCENTAGE_INVALID.
                if (this.OverlappingPercentage == null || this.OverlappingPercentage < 0 || this.OverlappingPercentage > 100)
                    throw new ConfigValidateException(
                        code: "SYS_C_COVERS_PERCENTAGE_INVALID",
                        message: "Niepoprawna wartość tagu <ProcentPokrycia> (" + nava.Value + ") (linia "
                            + ((IXmlLineInfo)nava).LineNumber + ") " + "\r\nPoprawne wartości: 0 - 100"
                            , devMessage: "Niepoprawna wartość tagu <ProcentPokrycia> (" + nava.Value + " (linia "
                            + ((IXmlLineInfo)nava).LineNumber + ") " + "\r\nPoprawne wartości: 0 - 100"
                    );
            }

            nava = node.SelectSingleNode("TrybImportu");
            if (nava == null)
                throw new ConfigNodeNotFoundException(
                    code: "SYS_C_MISS_NODE_IMP_MODE",
                    message: "Nie odnaleziono tagu <TrybImportu>",
                    devMessage: "Nie odnaleziono tagu <TrybImportu>"
                );
            // Accepts NADPISUJ, DODAWAJ and TYLKO_NADPISUJ exactly as written; any other text, in
            // any case, ends in the default branch and the check below.
            switch (nava.Value)
            {
                case "NADPISUJ":
                    this.ImportMode = ImportMode.OVERRIDE;
                    this.ImportModeName = "NADPISUJ";
                    break;
                case "DODAWAJ":
                    this.ImportMode = ImportMode.ADD;
                    this.ImportModeName = "DODAWAJ";
                    break;
                case "TYLKO_NADPISUJ":
                    this.ImportMode = ImportMode.ONLY_OVERRIDE;
                    this.ImportModeName = "TYLKO_NADPISUJ";
                    break;
                default:
                    this.ImportMode = ImportMode.NONE; // Will cause the condition below to fail and throw an exception
                    break;
            }
            if (this.ImportMode == ImportMode.NONE)
                throw new ConfigValidateException(
                    code: "SYS_C_IMP_MODE_INVALID",
                    message: "Niepoprawna wartość tagu <TrybImportu> (" + nava.Value + ") (linia "
                        + ((IXmlLineInfo)nava).LineNumber + ") "
                        + "\r\nPoprawne wartości: NADPISUJ, DODAWAJ, TYLKO_NADPISUJ",
                    devMessage: "Niepoprawna wartość tagu <TrybImportu> (" + nava.Value + ") (linia "
                        + ((IXmlLineInfo)nava).LineNumber + ") "
                        + "\r\nPoprawne wartości: NADPISUJ, DODAWAJ, TYLKO_NADPISUJ"
                );

            // Runs after all elements are read so it can combine NoR2P with the PhaseCount chosen
            // from <ZakonczNa>. The two elements may appear in either order in the XML, since
            // SelectSingleNode finds each by name.
            if (this.NoR2P)
            {
                // If noR2P is true, the application should not process 
                // import phases PROVIDE_DATA && IMPORT_TO_R2P
                if (this.PhaseCount > 2)
                {
                    // For example '-' gives 4 and WAL_IMP gives 3, and both become 2; WER_KONF (1)
                    // and WER_DANE (2) are left unchanged.
                    this.PhaseCount = 2;
                }
            }
        }
    }
}
