/*
 * Runs a staged import of wage components from source files into the R2P database: loading
 * configuration, reading source files, validating workers and components against R2P tables, then
 * adding, editing or deleting component records. The stages share one Config, one SourceData and
 * the TbHandlers table handles. ReadConfig, ReadAllSourceFiles, ValidateSourceData and
 * ImportSourceDataToR2P are meant to run in that order, because validation assigns TbHandlers and
 * sets each worker's R2PId, and import returns nothing while TbHandlers is null. Each stage checks
 * FinishAfterImportPhase and the config error flags first and returns early when its phase lies
 * past the configured end point. Progress and messages reach the caller through events, and most
 * stages also return them as notification lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AppBackend.Configs;
using AppBackend.Exceptions;
using AppBackend.Interfaces;
using AppBackend.R2P;
using static AppBackend.R2P.R2PAPI;
using static AppBackend.R2P.R2PUtils;

namespace AppBackend
{
    /// <summary>
    /// Holds the state shared by the stages: configuration, normalized source data, open table
    /// handles and the two config error flags.
    /// </summary>
    public class API : IAPI
    {

        /// <summary>
        /// Zbudowana wersja
        /// </summary>
        public string BuildVersion => "Build 20220830_1";

        #region Fields
        /// <summary>
        /// Replaced as a whole by ClearConfig and SetConfig. ReadConfig calls LoadConfig on the
        /// current object instead of replacing it. Each new SourceData is built with whatever
        /// Config is current at that moment.
        /// </summary>
        private IConfig Config;

        /// <summary>
        /// Rebuilt by ClearSourceData and ReadAllSourceFiles. ValidateSourceData prunes its Workers
        /// and their WageComponents, and ImportSourceDataToR2P reorders each worker's components.
        /// </summary>
        private ISourceData SourceData;

        /// <summary>
        /// Table handles returned by InitializeConnection. As used here, index 0 is searched by X_I
        /// and gives X_F7, and index 1 is searched by X_IPracownik;X_Default and gives the history
        /// X_I. Index 2 holds component records grouped by X_IHistoria, and index 3 is searched by
        /// a mapping's R2PId. It stays null until ValidateSourceData assigns it, and
        /// CloseConnection does not clear it.
        /// </summary>
        private int[] TbHandlers;
        #endregion

        #region Properties
        /// <summary>
        /// Set when loading the file fails through a missing node, attribute or file, or malformed
        /// XML. It is reset at the start of every ReadConfig call that has a path.
        /// </summary>
        private bool IsErrorReadConfig { get; set;  }

        /// <summary>
        /// Set only by ConfigValidateException. It is kept apart from the read flag, but
        /// IsConfigError treats both the same way.
        /// </summary>
        private bool IsErrorValidateConfig { get; set; }
        #endregion

        #region Events
        /// <summary>
        /// Raised by ClearConfig, by SetConfig, and by ReadConfig with a path, including after a
        /// failed load.
        /// </summary>
        public event EventHandler<IConfig> ConfigurationChanged;

        /// <summary>
        /// Raised by ClearSourceData and at the end of ReadAllSourceFiles.
        /// </summary>
        public event EventHandler<ISourceData> SourceDataChanged;

        /// <summary>
        /// Raised only when ValidateSourceData reaches its end, after workers and components
        /// without a match have been removed.
        /// </summary>
        public event EventHandler<ISourceData> SourceDataValidated;

        /// <summary>
        /// Carries a total and a done count. Validation always reports a total of 1 with 0 done, so
        /// only its message changes. Import uses the component total.
        /// </summary>
        public event EventHandler<R2PImportProgressEventArgs> R2PImportProgress;

        /// <summary>
        /// Every notification is raised here. ReadAllSourceFiles, ReadConfig, GetSourceFiles and
        /// DisplayInfo only raise them, while the validate and import stages also collect them in
        /// their returned lists.
        /// </summary>
        public event EventHandler<INotification> Notification;
        #endregion

        /// <summary>
        /// Obsługa aplikacji
        /// </summary>
        public API()
        {
            // Config is created first because SourceData is constructed with it.
            Config = new Config();
            SourceData = new SourceData(Config);
        }

        /// <summary>
        /// Czyszczenie konfiguracji
        /// </summary>
        public void ClearConfig()
        {
            // Only Config is replaced. SourceData keeps the object it was built with until
            // ClearSourceData or ReadAllSourceFiles builds a new one, and the error flags keep
            // their values.
            Config = new Config();
            ConfigurationChanged?.Invoke(this, Config);
        }

        /// <summary>
        /// Czyszczenie danych źródłowych
        /// </summary>
        public void ClearSourceData()
        {
            // Built with the current Config, so calling ClearConfig first ties the new source data
            // to the fresh configuration.
            SourceData = new SourceData(Config);
            SourceDataChanged?.Invoke(this, SourceData);
        }

        /// <summary>
        /// Uzyskaj konfigurację
        /// </summary>
        /// <returns>Konfiguracja</returns>
        public IConfig GetConfig()
        {
            return Config;
        }

        /// <summary>
        /// True when the last ReadConfig with a path hit a read or validation exception. Every
        /// stage checks this before doing any work. A Config supplied through SetConfig leaves the
        /// flags unchanged.
        /// </summary>
        public bool IsConfigError()
        {
            return IsErrorReadConfig || IsErrorValidateConfig;
        }

        /// <summary>
        /// Uzyskaj znormalizowane dane źródłowe
        /// </summary>
        /// <returns>Dane źródłowe</returns>
        public ISourceData GetSourceData()
        {
            return SourceData;
        }

        /// <summary>
        /// Zwraca listę plików z danymi źródłowymi
        /// </summary>
        /// <returns>Lista plików</returns>
        public IEnumerable<string> GetSourceFiles()
        {
            // Starts as an empty list, so a missing directory yields an empty result rather than
            // null.
            var filesList = new List<string>();
            var sourceDataDirectory = Config.System.SourceDataDirectory;
            // A configured directory of "." is replaced by the relative path Data before listing.
            if (sourceDataDirectory == ".")
            {
                sourceDataDirectory = "Data";
            }
            // Only DirectoryNotFoundException is caught. Other exceptions from the reader
            // propagate to the caller.
            try
            {
                filesList = Config.SourceDataFileReader.GetFilesInDirectory(sourceDataDirectory).ToList();
            }
            catch (DirectoryNotFoundException)
            {
                Notification?.Invoke(this, new Notification(NotificationType.EXCEPTION, "DIR_SOURCE_FILE_NOT_FOUND", "Nie odnaleziono katalogu z plikami źródłowymi", "Nie odnaleziono katalogu z plikami źródłowymi"));
            }
            return filesList;
        }

        /// <summary>
        /// Wewnętrzna funkcja dodawania składnika do bazy danych
        /// </summary>
        private bool AddComponentToDb(int workerX_F7, int historyId, ISourceDataWorkerWageComponent comp, List<INotification> notifications)
        {
            INotification notification;

            // Puts table 2 into insert mode for a new record. On failure the method reports to
            // both the list and the event and returns false. Callers count a component as added
            // only when true comes back.
            if (!TableInsert(TbHandlers[2]))
            {
                // GetLastError fills this buffer with the text of the last R2P error, which goes
                // into the detailed message.
                var error = new StringBuilder(16384);
                GetLastError(error);
                notification = new Notification(NotificationType.ERROR, "R2P_IMPORT_INSERT_MODE_ERROR", $"Nie udało się wejść w tryb dodawania nowego składnika ({comp.ToString()})", $"Nie udało się wejść w tryb dodawania nowego składnika ({comp.ToString()}), program R2Płatnik zwrócił błąd: {error.ToString()}");
                notifications.Add(notification);
                Notification?.Invoke(this, notification);
                return false;
            }

            // GetByGalvedexNr is expected to return a mapping with an R2PId. ValidateSourceData
            // already dropped components whose R2PId record could not be located.
            SetTableFieldAsInteger(TbHandlers[2], "X_ISkladnik", Config.WageComponentMappings.GetByGalvedexNr(comp.Number).R2PId.Value);
            // The source dates and amount are written as they are; the decimal amount is cast to
            // double for the float field.
            SetTableFieldAsDate(TbHandlers[2], "Od", comp.StartDate);
            SetTableFieldAsDate(TbHandlers[2], "Do", comp.EndDate);
            SetTableFieldAsFloat(TbHandlers[2], "Kwota", (double)comp.Amount);
            // X_F7 from table 0 and historyId from table 1 link the new record to the worker and
            // to the worker's default employment history.
            SetTableFieldAsInteger(TbHandlers[2], "X_F7", workerX_F7);
            SetTableFieldAsInteger(TbHandlers[2], "X_IHistoria", historyId);

            // Post writes the pending record. On failure the error text is read and the insert is
            // cancelled, so table 2 leaves insert mode before the next component is processed.
            if (!TablePost(TbHandlers[2]))
            {
                var error = new StringBuilder(16384);
                GetLastError(error);
                TableCancel(TbHandlers[2]);

                notification = new Notification(NotificationType.ERROR, "R2P_IMPORT_CANNOT_INSERT", $"Nie udało się zapisać składnika ({comp.ToString()})", $"Nie udało się zapisać składnika ({comp.ToString()}), program R2Płatnik zwrócił błąd: {error.ToString()}");
                notifications.Add(notification);
                Notification?.Invoke(this, notification);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Wewnętrzna funkcja edytowania składnika po ID
        /// </summary>
        private bool EditComponent(ISourceDataWorkerWageComponent comp, List<INotification> notifications)
        {
            INotification notification;

            // Edits whichever record table 2 is positioned on, so the caller must TableLocate the
            // target X_I first. This method does not check which record that is.
            if (!TableEdit(TbHandlers[2]))
            {
                var error = new StringBuilder(16384);
                GetLastError(error);
                notification = new Notification(NotificationType.ERROR, "R2P_IMPORT_EDIT_MODE_ERROR", $"Nie udało się wejść w tryb edycji składnika ({comp.ToString()})", $"Nie udało się wejść w tryb edycji składnika ({comp.ToString()}), program R2Płatnik zwrócił błąd: {error.ToString()}");
                notifications.Add(notification);
                Notification?.Invoke(this, notification);
                return false;
            }

            // Only the amount and the dates are rewritten. The component type, worker and history
            // fields keep their stored values, which is why callers match on Number before calling
            // here.
            SetTableFieldAsFloat(TbHandlers[2], "Kwota", (double)comp.Amount);
            SetTableFieldAsDate(TbHandlers[2], "Od", comp.StartDate);
            SetTableFieldAsDate(TbHandlers[2], "Do", comp.EndDate);
            // A failed post cancels the edit, so table 2 leaves edit mode and the stored values
            // are kept.
            if (!TablePost(TbHandlers[2]))
            {
                var error = new StringBuilder(16384);
                GetLastError(error);
                TableCancel(TbHandlers[2]);

                notification = new Notification(NotificationType.ERROR, "R2P_IMPORT_CANNOT_INSERT", $"Nie udało się zedytować składnika ({comp.ToString()}", $"Nie udało się zedytować składnika ({comp.ToString()}, program R2Płatnik zwrócił błąd: {error.ToString()})");
                notifications.Add(notification);
                Notification?.Invoke(this, notification);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Funkcja wyliczająca liczbę wszystich składników przewidzianych do wykonania
        /// </summary>
        private int GetTotalWageComponents()
        {
            // Sums component counts over all workers and gives 0 when there are no workers. Import
            // takes it once as the progress total, after validation has pruned the lists.
            int ileSkladnikow = 0;
            foreach (var worker in SourceData.Workers)
            {
                ileSkladnikow += worker.WageComponents.Count();
            }
            return ileSkladnikow;
        }

        /// <summary>
        /// Only raises INFO notifications describing the run settings; nothing is returned or
        /// stored. The same timestamp appears under both the import date label and the start label.
        /// </summary>
        public void DisplayInfo()
        {
            DateTime startImportDate = DateTime.Now;
            Notification?.Invoke(this, new Notification(
                NotificationType.INFO, "DISPLAY_INFO", $"Data importu: {startImportDate}", $"Data importu: {startImportDate}"));
            Notification?.Invoke(this, new Notification(
                NotificationType.INFO, "DISPLAY_INFO", $"Rozpoczęto import: {startImportDate}", $"Rozpoczęto import: {startImportDate}"));
            // Cast to the concrete SystemConfig to reach the display names. A System of any other
            // type throws InvalidCastException here.
            var system = (SystemConfig) Config.System;
            Notification?.Invoke(this, new Notification(
                NotificationType.INFO, "DISPLAY_INFO", $"Tryb importu: {system.ImportModeName}", $"Tryb importu: {system.ImportModeName}"));
            // The end phase is shown only when the run stops before the R2P import.
            if (system.FinishAfterImportPhase != ImportPhase.IMPORT_TO_R2P)
            {
                Notification?.Invoke(this, new Notification(
                    NotificationType.INFO, "DISPLAY_INFO", $"Zakończ na: {system.FinishAfterImportPhaseName}", $"Zakończ na: {system.FinishAfterImportPhaseName}"));
            }
            // NoR2P is printed as TAK when set and NIE otherwise.
            Notification?.Invoke(this, new Notification(
                NotificationType.INFO, "DISPLAY_INFO", $"Bez R2P: {(system.NoR2P ? "TAK" : "NIE")}", $"Bez R2P: {(system.NoR2P ? "TAK" : "NIE")}"));
        }

        /// <summary>
        /// Funkcja importuje dane źródłowe do bazy R2Płatnik
        /// </summary>
        /// <returns>Lista powiadomień</returns>
        public IEnumerable<INotification> ImportSourceDataToR2P()
        {
            INotification notification;
            List<INotification> notifications = new List<INotification>();
            
            // Each guard below returns the empty list without a notification. The guards cover R2P
            // being disabled, a run set to stop before this phase (this comparison relies on
            // ImportPhase ordering), config errors, TbHandlers not yet assigned, and no source
            // files.
            if (Config.System.NoR2P)
            {
                return notifications;
            }

            if (Config.System.FinishAfterImportPhase < ImportPhase.IMPORT_TO_R2P)
            {
                return notifications;
            }

            if (IsConfigError())
            {
                return notifications;
            }

            // TbHandlers is assigned only in ValidateSourceData, so import does nothing unless
            // validation has run first.
            if (TbHandlers == null)
            {
                return notifications;
            }

            if (SourceData.SourceFiles.Count() == 0)
            {
                return notifications;
            }

            notification = new Notification(NotificationType.INFO, "R2P_IMPORT_START", $"(Faza 4/{Config.System.PhaseCount}: IMP) Import danych...", $"(Faza 4/{Config.System.PhaseCount}: IMP) Import danych...");
            notifications.Add(notification);
            Notification?.Invoke(this, notification);

            // Progress counts source components. The total is fixed here, and wykonaneSkladniki
            // grows by one per component processed, or by a worker's whole count when that worker
            // is skipped.
            var ileSkladnikow = GetTotalWageComponents();
            var wykonaneSkladniki = 0;
            R2PImportProgress?.Invoke(this, new R2PImportProgressEventArgs(ileSkladnikow, 0, null, null, "Import danych..."));
            foreach (var worker in SourceData.Workers)
            {
                var wageComponentsCount = worker.WageComponents.Count();
                var add = 0;
                var edited = 0;
                var deleted = 0;
                // These two locates also position tables 0 and 1 on the rows read just below. A
                // failed locate skips the worker without any notification and only advances
                // progress.
                if (!TableLocate(TbHandlers[0], "X_I", worker.R2PId.Value, false))
                {
                    wykonaneSkladniki += wageComponentsCount;
                    R2PImportProgress?.Invoke(this, new R2PImportProgressEventArgs(ileSkladnikow, wykonaneSkladniki, null, null, null));
                    continue;
                }

                if (!TableLocate(TbHandlers[1], "X_IPracownik;X_Default", new object[] { worker.R2PId.Value, true }))
                {
                    wykonaneSkladniki += wageComponentsCount;
                    R2PImportProgress?.Invoke(this, new R2PImportProgressEventArgs(ileSkladnikow, wykonaneSkladniki, null, null, null));
                    continue;
                }

                // X_F7 and historyId are read once per worker and passed to every component added
                // for that worker.
                var x_f7 = GetTableFieldAsInteger(TbHandlers[0], "X_F7");
                var historyId = GetTableFieldAsInteger(TbHandlers[1], "X_I");
                notification = new Notification(NotificationType.INFO, "R2P_IMPORT_WORKER", "Import składników dla pracownika " + worker.ToString() + "...", "Import składników dla pracownika " + worker.ToString() + "...");
                notifications.Add(notification);
                Notification?.Invoke(this, notification);
                R2PImportProgress?.Invoke(this, new R2PImportProgressEventArgs(ileSkladnikow, wykonaneSkladniki, null, null, "Import składników dla pracownika " + worker.ToString() + "..."));


                // Sorting by Number, then start date, then end date puts identical source
                // components next to each other, and the identicalWithNextOne check depends on
                // that. For example, two entries with Number 5 and the same dates become adjacent
                // even if the file listed them apart.
                worker.WageComponents = worker.WageComponents.OrderBy(x => x.Number).ThenBy(x => x.StartDate).ThenBy(x => x.EndDate).ToList();

                // Kopia składników pracownika z bazy danych
                List<DBWorkerWageComponent> components = new List<DBWorkerWageComponent>();

                // Pobierz wszystkie dane składników pracownika (zapisz do kopii)
                TableLocate(TbHandlers[2], "X_IHistoria", historyId); // Lokalizuj pierwszy rekord pracownika w tabeli składników

                // Reads forward from the located record while X_IHistoria still equals historyId,
                // so only the contiguous run of this history's records is copied. The EOF test
                // stops the loop at the end of the table.
                while (GetTableFieldAsInteger(TbHandlers[2], "X_IHistoria") == historyId && !TableEOF(TbHandlers[2]))
                {
                    // Records whose component type has no mapping are never copied, so nothing
                    // below can edit or delete them.
                    var SkladnikR2PId = GetTableFieldAsInteger(TbHandlers[2], "X_ISkladnik");

                    // Dodaj tylko gdy składnik jest w HR Premium (jest w mapowaniu)
                    if (Config.WageComponentMappings.GetByR2PId(SkladnikR2PId) != null)
                    {
                        components.Add(new DBWorkerWageComponent(
                            GetTableFieldAsInteger(TbHandlers[2], "X_I"),
                            SkladnikR2PId,
                            Config.WageComponentMappings.GetByR2PId(SkladnikR2PId).GalvedexNr.Value,
                            GetTableFieldAsDate(TbHandlers[2], "Od"),
                            GetTableFieldAsDate(TbHandlers[2], "Do"),
                            (decimal)GetTableFieldAsFloat(TbHandlers[2], "Kwota")));
                    }

                    TableNext(TbHandlers[2]);
                }

                // After sorting by ID, the lowest ID comes first in any subset filtered with
                // Where, which keeps this order. The exact-match branch relies on that to decide
                // which duplicate it keeps.
                components = components.OrderBy(x => x.ID).ThenBy(x => x.StartDate).ThenBy(x => x.EndDate).ToList();

                // Proces składników z pliku XML
                for (var iter = 0; iter < worker.WageComponents.Count(); iter++)
                {
                    // Counted before any branch runs, so skipped and failed components also
                    // advance progress.
                    wykonaneSkladniki++;
                    var comp = worker.WageComponents.ToList()[iter];

                    // True when the next sorted component has the same Number, start and end. For
                    // the last component, reading index iter + 1 throws, the empty catch absorbs
                    // it, and the flag stays false.
                    var identicalWithNextOne = false;
                    try
                    {
                        var nextComp = worker.WageComponents.ToList()[iter + 1];
                        identicalWithNextOne = comp.StartDate == nextComp.StartDate && comp.EndDate == nextComp.EndDate && comp.Number == nextComp.Number;
                    }
                    catch
                    {
                        // blokada przed wykonaniem dalszego kodu gdy jest to przedostatni element
                        // catch na wypadek braku nastepnego elementu, co spowoduje wyjatek
                    }

                    // Both override modes first try to match stored records. Any other mode adds
                    // every component without consulting the database copy.
                    if (Config.System.ImportMode == ImportMode.OVERRIDE || Config.System.ImportMode == ImportMode.ONLY_OVERRIDE)
                    {
                        // nadpisz napotkany
                        if (!Config.System.OnlyExactOverlapping)
                        {
                            // W tym trybie obsługiwane są różne przypadki, patrz README dotyczące tryby nadpisywania OVERRIDE i ONLY_OVERRIDE

                            var compsInR2P = components.Where(x => x.Number == comp.Number && !x.Changed).ToList();

                            // modified stays true until one overlapping record is edited
                            // successfully. The first qualifying record gets the edit and every
                            // later one in this loop is deleted, so one source component can merge
                            // several stored records into one. After a failed edit it stays true,
                            // and the next qualifying record gets the edit attempt instead.
                            var modified = true;
                            foreach (var compInR2P in compsInR2P)
                            {
                                // The inequalities are strict, so ranges that only touch at a
                                // boundary date do not overlap. A source range ending on the 31st
                                // and a stored range starting on the 31st never match here.
                                if (comp.StartDate < compInR2P.EndDate && compInR2P.StartDate < comp.EndDate)
                                {
                                    // Składnik pracownika pokrywany co najmniej w zadanym procencie
                                    var overlappingPercentageInComp = ((comp.EndDate - comp.StartDate).TotalDays / (compInR2P.EndDate - compInR2P.StartDate).TotalDays) * 100;

                                    // The first two tests compare lengths only: each range's
                                    // length as a percentage of the other's must reach
                                    // OverlappingPercentage. With 80, a source range from the 1st
                                    // to the 31st (30 days) against a stored range from the 1st to
                                    // the 29th (28 days) gives 107% and 93%, so both pass.
                                    if (overlappingPercentageInComp >= Config.System.OverlappingPercentage)
                                    {
                                        // Składnik w R2P pokrywany co najmniej w zadanym procencie
                                        var overlappingPercentageInR2P = ((compInR2P.EndDate - compInR2P.StartDate).TotalDays / (comp.EndDate - comp.StartDate).TotalDays) * 100;

                                        // Lengths are double day counts, so a zero-length range
                                        // divides to infinity or NaN instead of throwing.
                                        if (overlappingPercentageInR2P >= Config.System.OverlappingPercentage)
                                        {
                                            // Obliczenie wzajemnego pokrywania składników: jak duże wzjemne pokrywanie się obu składników

                                            // Liczymy pokrywanie: start największa wartość (end i start) tylko pokrywany zakres
                                            var startDateOverlapping = comp.StartDate > compInR2P.StartDate ? comp.StartDate : compInR2P.StartDate;
                                            // Liczymy pokrywanie: end najmniejsza wartość pokrywany zakres
                                            var lengthOverlapping = ((comp.EndDate > compInR2P.EndDate ? compInR2P.EndDate : comp.EndDate) - startDateOverlapping).TotalDays;

                                            // The shared span, from the later start to the earlier
                                            // end, must also cover that percentage of both ranges.
                                            // In the example the span from the 1st to the 29th is
                                            // 28 days: 100% of the stored range and 93% of the
                                            // source, so it matches. A stored range of equal
                                            // length shifted by 15 days passes the length tests
                                            // but gives only 50% here and fails.
                                            if (((lengthOverlapping / (compInR2P.EndDate - compInR2P.StartDate).TotalDays) * 100) >= Config.System.OverlappingPercentage &&
                                                ((lengthOverlapping / (comp.EndDate - comp.StartDate).TotalDays) * 100) >= Config.System.OverlappingPercentage)
                                            {
                                                // Positions table 2 on the matched record, because
                                                // both EditComponent and TableDelete act on the
                                                // current row.
                                                TableLocate(TbHandlers[2], "X_I", compInR2P.ID);
                                                if (modified)
                                                {
                                                    if (EditComponent(comp, notifications))
                                                    {
                                                        modified = false;
                                                        compInR2P.Changed = true;
                                                    }

                                                    // Breaking here, whether or not the edit succeeded,
                                                    // leaves the remaining overlapping records for the
                                                    // next, identical source component. Without the
                                                    // break they would be deleted in this pass.
                                                    if (identicalWithNextOne)
                                                    {
                                                        // zachowanie reszty bez zmian gdy jest identyczny z następnym (i zostanie uzyty w nastepnej iteracji pętli)
                                                        break;
                                                    }
                                                }
                                                else
                                                {
                                                    // A deleted record is marked Changed so later source
                                                    // components with the same number skip it. After a
                                                    // failed delete the flag stays unset and the record
                                                    // can still be matched.
                                                    if (!TableDelete(TbHandlers[2]))
                                                    {
                                                        var error = new StringBuilder(16384);
                                                        GetLastError(error);
                                                        notification = new Notification(NotificationType.ERROR, "R2P_IMPORT_CANNOT_DELETE", $"Nie udało się usunąć rekordu, program R2Płatnik zwrócił błąd: {error.ToString()}", $"Nie udało się usunąć rekordu, program R2Płatnik zwrócił błąd: {error.ToString()}");
                                                        notifications.Add(notification);
                                                        Notification?.Invoke(this, notification);
                                                    }
                                                    else
                                                    {
                                                        deleted++;
                                                        compInR2P.Changed = true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // After a successful overlap edit the component is finished and exact
                            // matching is skipped. If nothing overlapped enough, or every edit
                            // failed, the code falls through to exact matching.
                            if (!modified)
                            {
                                edited++;
                                R2PImportProgress?.Invoke(this, new R2PImportProgressEventArgs(ileSkladnikow, wykonaneSkladniki, worker, comp, null));
                                continue;
                            }
                        }

                        // Records are matched on number and dates, ignoring the amount, so a record
                        // with the same number and dates but a different amount counts as the same
                        // component and gets its amount overwritten. Records already changed in
                        // this run are excluded.
                        var allCompsInR2P = components.Where(x => x.Number == comp.Number && x.StartDate == comp.StartDate && x.EndDate == comp.EndDate && !x.Changed).ToList();

                        // Nie znaleziono ten sam składnik z tą samą datą
                        if (allCompsInR2P.Count() == 0)
                        {
                            // Tryb OVERIDE: składnika nie ma w HR Premium to dopisz
                            if (Config.System.ImportMode == ImportMode.OVERRIDE)
                            {
                                // In OVERRIDE mode a component with no exact match is inserted.
                                // The add count rises only when both insert and post succeed, but
                                // progress is reported either way.
                                if (AddComponentToDb(x_f7, historyId, comp, notifications))
                                {
                                    add++;
                                }
                                R2PImportProgress?.Invoke(this, new R2PImportProgressEventArgs(ileSkladnikow, wykonaneSkladniki, worker, comp, null));
                            }
                            else
                            {
                                // Tryb ONLY_OVERRIDE: składnika nie ma w HR Premium to nic nie rób
                                notification = new Notification(NotificationType.INFO, "R2P_IMPORT_COMP_NOT_FOUND", $"Nie udało się odnaleźć składnika z kryteriami {comp.ToString()}", $"Nie udało się odnaleźć składnika z kryteriami {comp.ToString()}");
                                // Reported as INFO rather than as an error, and nothing is written
                                // to the database.
                                notifications.Add(notification);
                                Notification?.Invoke(this, notification);
                                R2PImportProgress?.Invoke(this, new R2PImportProgressEventArgs(ileSkladnikow, wykonaneSkladniki, worker, comp, null));
                            }
                        }
                        else
                        {
                            // Zawsze edytuj pierwszy napotkany
                            TableLocate(TbHandlers[2], "X_I", allCompsInR2P[0].ID);
                            // Only allCompsInR2P[0], the lowest ID, is edited. It is marked
                            // Changed, so the next source components do not match it again.
                            if (EditComponent(comp, notifications))
                            {
                                allCompsInR2P[0].Changed = true;
                                edited++;
                                // Progress for this component is raised only after a successful
                                // edit. A failed edit is reported by EditComponent instead.
                                R2PImportProgress?.Invoke(this, new R2PImportProgressEventArgs(ileSkladnikow, wykonaneSkladniki, worker, comp, null));
                            }

                            // When the next source component is identical, the other records are
                            // left for it to edit. The last component of the run deletes the
                            // other matches, and keeps the record it edited.
                            if (!identicalWithNextOne)
                            {
                                // Usuń wszystkie powtórzone
                                foreach (var tableComp in allCompsInR2P.Skip(1))
                                {
                                    // Usuwanie powtórzone
                                    TableLocate(TbHandlers[2], "X_I", tableComp.ID);

                                    // Each further exact duplicate is located and deleted. A
                                    // failure is reported and the loop moves on to the next
                                    // duplicate.
                                    if (!TableDelete(TbHandlers[2]))
                                    {
                                        var error = new StringBuilder(16384);
                                        GetLastError(error);
                                        notification = new Notification(NotificationType.ERROR, "R2P_IMPORT_CANNOT_DELETE", $"Nie udało się usunąć rekordu, program R2Płatnik zwrócił błąd: {error.ToString()}", $"Nie udało się usunąć rekordu, program R2Płatnik zwrócił błąd: {error.ToString()}");
                                        notifications.Add(notification);
                                        Notification?.Invoke(this, notification);
                                    }
                                    else
                                    {
                                        deleted++;
                                        tableComp.Changed = true;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Modes other than the two override modes insert every component without
                        // comparing it to the stored records.
                        if (AddComponentToDb(x_f7, historyId, comp, notifications))
                        {
                            add++;
                        }
                        R2PImportProgress?.Invoke(this, new R2PImportProgressEventArgs(ileSkladnikow, wykonaneSkladniki, worker, comp, null));
                    }
                }
                // The processed figure is adds plus edits; deletions are reported separately. For
                // example, 3 source components with 1 added, 1 edited while removing 2 other
                // stored records, and 1 not found give Przetworzono 2 z 3 and usunięto 2.
                notification = new Notification(NotificationType.INFO, "R2P_IMPORT_SUMMARY_WORKER_COMP",
                    $"Przetworzono {add + edited} z {wageComponentsCount} składników, " +
                    $"dodano {add}, " +
                    $"edytowano {edited}, " +
                    $"usunięto {deleted}",

                    $"Przetworzono {add + edited} z {wageComponentsCount} składników, " +
                    $"dodano {add}, " +
                    $"edytowano {edited}, " +
                    $"usunięto {deleted}");
                notifications.Add(notification);
                Notification?.Invoke(this, notification);
                R2PImportProgress?.Invoke(this,
                new R2PImportProgressEventArgs(
                    ileSkladnikow,
                    wykonaneSkladniki,
                    worker,
                    null,
                    $"Przetworzono {add + edited} z {wageComponentsCount} składników, " +
                    $"dodano {add}, " +
                    $"edytowano {edited}, " +
                    $"usunięto {deleted}"));
            }

            // Progress is set to the full total whatever was skipped, and then the connection is
            // closed. TbHandlers keeps its old handles.
            R2PImportProgress?.Invoke(this, new R2PImportProgressEventArgs(ileSkladnikow, ileSkladnikow, null, null, "Zakończono import"));
            CloseConnection();
            
            notification = new Notification(NotificationType.INFO, "R2P_IMPORT_END", $"(Faza 4/{Config.System.PhaseCount}: IMP) Zakończono import danych", $"(Faza 4/{Config.System.PhaseCount}: IMP) Zakończono import danych");
            notifications.Add(notification);
            Notification?.Invoke(this, notification);

            // DateTime.Now is read separately for each of the two strings.
            notification = new Notification(NotificationType.INFO, "RP2_IMPORT_END_DATE", $"Zakończono import: {DateTime.Now}",  $"Zakończono import: {DateTime.Now}");
            notifications.Add(notification);
            Notification?.Invoke(this, notification);

            return notifications;
        }

        /// <summary>
        /// Funkcja odczytuje wszystkie pliki źródłowe
        /// </summary>
        /// <returns>Znormalizowane dane źródłowe</returns>
        public ISourceData ReadAllSourceFiles()
        {
            // Returns the current SourceData unchanged, with no event, when the run stops before
            // reading or the config has errors.
            if (Config.System.FinishAfterImportPhase < ImportPhase.READING_SOURCE_FILES)
            {
                return SourceData;
            }

            if (IsConfigError())
            {
                return SourceData;
            }

            Notification?.Invoke(this, new Notification(NotificationType.INFO, "READ_SOURCE_FILE_START", $"(Faza 2/{Config.System.PhaseCount}: WER_DANE) Weryfikacja plików z danymi źródłowymi...", $"(Faza 2/{Config.System.PhaseCount}: WER_DANE) Weryfikacja plików z danymi źródłowymi..."));

            // A fresh SourceData replaces the previous one, so earlier files and validation
            // results are discarded.
            SourceData = new SourceData(Config);
            foreach (var fileInDirectory in GetSourceFiles())
            {
                Notification?.Invoke(this, new Notification(NotificationType.INFO, "READ_SOURCE_FILE", "Plik: " + fileInDirectory, "Plik: " + fileInDirectory));
                // A file with malformed XML is reported and skipped, and the remaining files still
                // load. Other exception types propagate and stop the loop.
                try
                {
                    SourceData.AddSourceFile(ReadSourceFile(fileInDirectory));
                }
                catch (System.Xml.XmlException ex)
                {
                    Notification?.Invoke(this, new Notification(NotificationType.EXCEPTION, "SOURCE_FILE_XML_EXCEPTION", ex.Message, ex.Message));
                }
            }
            Notification?.Invoke(this, new Notification(NotificationType.INFO, "READ_SOURCE_FILE_END", $"(Faza 2/{Config.System.PhaseCount}: WER_DANE) Zakończono weryfikację plików z danymi źródłowymi", $"(Faza 2/{Config.System.PhaseCount}: WER_DANE) Zakończono weryfikację plików z danymi źródłowymi"));
            SourceDataChanged?.Invoke(this, SourceData);

            return SourceData;
        }


        /// <summary>
        /// Funkcja wczytuje plik z konfiguracją
        /// </summary>
        /// <param name="filePath">Ścieżka pliku z konfiguracją</param>
        /// <returns>Konfiguracja</returns>
        public IConfig ReadConfig(string filePath = null)
        {
            // Without a path the current Config is returned as it is: the flags keep their values
            // and no event is raised.
            if (filePath == null)
            {
                return Config;
            }

            // Both flags are cleared first, so an earlier failure does not block a later
            // successful reload.
            IsErrorReadConfig = false;
            IsErrorValidateConfig = false;
            try
            {
                Config.LoadConfig(filePath);
            }
            catch (ConfigNodeNotFoundException ex)
            {
                IsErrorReadConfig = true;
                Notification?.Invoke(this, new Notification(NotificationType.EXCEPTION, ex.Code, ex.Message, ex.DevMessage));
            }
            catch (ConfigAttribNotFoundException ex)
            {
                IsErrorReadConfig = true;
                Notification?.Invoke(this, new Notification(NotificationType.EXCEPTION, ex.Code, ex.Message, ex.DevMessage));
            }
            catch (ConfigNotFoundException ex)
            {
                IsErrorReadConfig = true;
                Notification?.Invoke(this, new Notification(NotificationType.EXCEPTION, ex.Code, ex.Message, ex.DevMessage));
            }
            catch (System.Xml.XmlException ex)
            {
                // XmlException carries no code of its own, so a fixed code is used and the message
                // gets an error prefix.
                var message = "BŁĄD: Ładowanie przerwane - " + ex.Message;
                IsErrorReadConfig = true;
                Notification?.Invoke(this, new Notification(NotificationType.EXCEPTION, "CONFIG_XML_EXCEPTION", message, message));
            }
            catch (ConfigValidateException ex)
            {
                // Validation failures set the separate validate flag. Exception types not caught
                // here propagate and leave both flags false.
                IsErrorValidateConfig = true;
                Notification?.Invoke(this, new Notification(NotificationType.EXCEPTION, ex.Code, ex.Message, ex.DevMessage));
            }
            // Raised after a failed load as well, so listeners should check IsConfigError.
            ConfigurationChanged?.Invoke(this, Config);

            return Config;
        }


        /// <summary>
        /// Funkcja odczytuje plik źródłowy
        /// </summary>
        /// <param name="filePath">Ścieżka pliku ze źródłem</param>
        /// <returns>Dane ze źródła</returns>
        public ISourceFile ReadSourceFile(string filePath)
        {
            // Delegates to the reader held by the configuration. ReadAllSourceFiles calls this for
            // each file and catches only XmlException.
            return Config.SourceDataFileReader.ReadFile(filePath);
        }

        /// <summary>
        /// Ustawia konfigurację
        /// </summary>
        /// <param name="config">Konfiguracja</param>
        public void SetConfig(IConfig config)
        {
            // Replaces the reference without validating it, without touching the error flags, and
            // without rebuilding SourceData.
            Config = config;
            ConfigurationChanged?.Invoke(this, Config);
        }

        /// <summary>
        /// Funkcja waliduje znormalizowane dane przygotowane do importu
        /// </summary>
        /// <returns>Lista błędów</returns>
        public IEnumerable<INotification> ValidateSourceData()
        {
            INotification notification;
            List<INotification> notifications = new List<INotification>();

            // Same early exits as import, taken before any connection is opened: R2P disabled, a
            // run ending before validation, config errors, or no source files.
            if (Config.System.NoR2P)
            {
                return notifications;
            }

            if (Config.System.FinishAfterImportPhase < ImportPhase.IMPORT_VALIDATION)
            {
                return notifications;
            }

            if (IsConfigError())
            {
                return notifications;
            }

            if (SourceData.SourceFiles.Count() == 0)
            {
                return notifications;
            }

            R2PImportProgress?.Invoke(this, new R2PImportProgressEventArgs(1, 0, null, null, "Łączenie się z R2P oraz otwieranie tabel..."));

            // The connection and table handles opened here are kept for the import phase. The list
            // is empty before this call, so any entry means InitializeConnection reported a
            // problem; those entries are raised and returned without validating anything.
            TbHandlers = InitializeConnection(notifications, Config.System);
            if (notifications.Count > 0)
            {
                foreach (var notificationInner in notifications)
                {
                    Notification?.Invoke(this, notificationInner);
                }
                return notifications;
            }

            notification = new Notification(NotificationType.INFO, "R2P_IMPORT_VALIDATION_START", $"(Faza 3/{Config.System.PhaseCount}: WAL_IMP) Walidacja importu...", $"(Faza 3/{Config.System.PhaseCount}: WAL_IMP) Walidacja importu...");
            notifications.Add(notification);
            Notification?.Invoke(this, notification);
            R2PImportProgress?.Invoke(this, new R2PImportProgressEventArgs(1, 0, null, null, "Walidacja importu..."));
            var countLinesInSourceData = 0;
            var workersTemp = new List<ISourceDataWorker>();
            // A worker is kept only if FindWorkerByCriteria succeeds and at least one of its
            // components survives. The survivors replace SourceData.Workers at the end.
            foreach (var sourceDataWorker in SourceData.Workers)
            {
                // This call also sets the worker's R2PId, which the import phase uses to locate
                // the worker again in tables 0 and 1.
                if (FindWorkerByCriteria(sourceDataWorker, notifications))
                {
                    notification = new Notification(NotificationType.INFO, "R2P_IMPORT_VALIDATION_PROCESSING_COMPONENTS", "Przetwarzanie składników pracownika " + sourceDataWorker.ToString() + "...", "Przetwarzanie składników pracownika " + sourceDataWorker.ToString() + "...");
                    notifications.Add(notification);
                    Notification?.Invoke(this, notification);
                    R2PImportProgress?.Invoke(this, new R2PImportProgressEventArgs(1, 0, null, null, "Przetwarzanie składników pracownika " + sourceDataWorker.ToString() + "..."));

                    var wcTemp = new List<ISourceDataWorkerWageComponent>();

                    // A component is kept only if its Number maps to an R2PId and that id is found
                    // in table 3. The null test comes first so R2PId is never read from a missing
                    // mapping.
                    foreach (var comp in sourceDataWorker.WageComponents)
                    {
                        // A component whose number has no mapping is reported and dropped like one
                        // whose R2PId record is missing.
                        var wageCompMapping = Config.WageComponentMappings.GetByGalvedexNr(comp.Number);
                        // Gdy odnaleziono składnik w konfiguracji, to wykonaj wiersz
                        if (wageCompMapping == null || !TableLocate(TbHandlers[3], "X_I", wageCompMapping.R2PId.Value))
                        {
                            var error = new StringBuilder(16384);
                            GetLastError(error);
                            notification = new Notification(NotificationType.ERROR, "R2P_IMPORT_VALIDATION_COMP_NOT_FOUND", $"Nie udało się odnaleźć składnika R2PID {wageCompMapping?.R2PId} NrGalvedex {comp.Number}", $"Nie udało się odnaleźć składnika R2PID {wageCompMapping?.R2PId} NrGalvedex {comp.Number}");
                            notifications.Add(notification);
                            Notification?.Invoke(this, notification);
                        }
                        else
                        {
                            wcTemp.Add(comp);
                        }
                    }
                    // The worker's list is replaced by the kept components, so import and its
                    // progress total see only these.
                    sourceDataWorker.WageComponents = wcTemp;

                    if (sourceDataWorker.WageComponents.Count() > 0)
                    {
                        workersTemp.Add(sourceDataWorker);
                    }
                    countLinesInSourceData += wcTemp.Count();
                }
            }
            SourceData.Workers = workersTemp;

            // When validation is the last phase the connection is closed here. Otherwise it stays
            // open for ImportSourceDataToR2P, which closes it.
            if (Config.System.FinishAfterImportPhase == ImportPhase.IMPORT_VALIDATION)
            {
                CloseConnection();
            }

            notification = new Notification(NotificationType.INFO, "R2P_IMPORT_VALIDATION_END", $"(Faza 3/{Config.System.PhaseCount}: WAL_IMP) Zakończono walidację importu", $"(Faza 3/{Config.System.PhaseCount}: WAL_IMP) Zakończono walidację importu");
            notifications.Add(notification);
            Notification?.Invoke(this, notification);
            // Raised only on this path; the early exits above return without it.
            SourceDataValidated?.Invoke(this, SourceData);
            return notifications;
        }

        #region Internals
        /// <summary>
        /// Tries each worker set mapping in order until one finds the worker in table 0. A later
        /// mapping is tried only when an earlier one found nothing, and the first match decides the
        /// result. On success worker.R2PId holds the found id and table 1 is positioned on its
        /// default history.
        /// </summary>
        private bool FindWorkerByCriteria(ISourceDataWorker worker, List<INotification> notifications)
        {
            INotification notification;
            var found = false;
            var foundWorkerHistory = false;
            // The PESEL goes straight into the SQL text. Single quotes in it are doubled below so
            // the value stays inside the string literal.
            var queryTemplate = "SELECT [X_IPracownik] FROM PRACDANE P WITH (NOLOCK) where (P.[PESEL]='{0}')";

            foreach (var workerSetMapping in Config.WorkerSetMappings.WorkerSets)
            {
                var usePesel = false;

                var filterCounter = 0;
                // One slot per field flag. PESEL uses the query instead, so at most five are
                // filled.
                object[] filters = new object[WorkerSetMappings.CriteriaSize];
                // Builds a semicolon-separated field list with the values in the same order. For
                // example, a mapping with Imie and Nazwisko set gives Imie;Nazwisko, with
                // filters[0] the first name and filters[1] the last name.
                var filtersText = "";

                if (workerSetMapping.X_I)
                {
                    filtersText += "X_I";
                    // Uses worker.R2PId as it stands, and an earlier mapping in this loop may
                    // already have changed it.
                    filters[filterCounter] = worker.R2PId;
                    filterCounter++;
                }

                if (workerSetMapping.Imie)
                {
                    if (filtersText != "")
                    {
                        filtersText += ";";
                    }
                    filtersText += "Imie";
                    filters[filterCounter] = worker.FirstName;
                    filterCounter++;
                }

                if (workerSetMapping.Nazwisko)
                {
                    if (filtersText != "")
                    {
                        filtersText += ";";
                    }
                    filtersText += "Nazwisko";
                    filters[filterCounter] = worker.LastName;
                    filterCounter++;
                }

                // PESEL is not added to the field list. It is looked up through the query below
                // and then checked against the result from table 0.
                if (workerSetMapping.Pesel)
                {
                    usePesel = true;
                }

                if (workerSetMapping.NrKartyRCP)
                {
                    if (filtersText != "")
                    {
                        filtersText += ";";
                    }
                    filtersText += "NrKartyRCP";
                    filters[filterCounter] = worker.RCPCardNumber;
                    filterCounter++;
                }

                if (workerSetMapping.Identyfikator)
                {
                    if (filtersText != "")
                    {
                        filtersText += ";";
                    }
                    filtersText += "Identyfikator";
                    filters[filterCounter] = worker.Identifier;
                    filterCounter++;
                }

                #region Szukanie za pomocą Pesel
                var x_iPracownik = 0;
                if (usePesel)
                {
                    var peselEscaped = Convert.ToString((object)worker.Pesel).Replace("'", "''");
                    var queryDescriptor = OpenQuery(string.Format(queryTemplate, peselEscaped), false);
                    // No row for this PESEL means this mapping cannot match, so the query is
                    // closed and the next mapping is tried. Otherwise X_IPracownik is read from
                    // the query's current row.
                    if (TableRecordCount(queryDescriptor) == 0)
                    {
                        QueryClose(queryDescriptor);
                        continue;
                    }
                    x_iPracownik = GetTableFieldAsInteger(queryDescriptor, "X_IPracownik");
                    QueryClose(queryDescriptor);
                }
                #endregion

                // With no field flags the PESEL result alone is checked in table 0. If PESEL was
                // not set either, x_iPracownik is still 0 and 0 is looked up. R2PId is assigned
                // before the check, so a failed attempt leaves it changed.
                if (filterCounter == 0)
                {
                    worker.R2PId = x_iPracownik;
                    if (TableLocate(TbHandlers[0], "X_I", worker.R2PId.Value))
                    {
                        found = true;
                    }
                    else
                    {
                        continue;
                    }
                }
                else if (filterCounter == 1)
                {
                    // A single filter is passed as a plain value; more than one are passed as the
                    // whole filters array.
                    if (!TableLocate(TbHandlers[0], filtersText, filters[0]))
                    {
                        continue;
                    }
                    worker.R2PId = GetTableFieldAsInteger(TbHandlers[0], "X_I");

                    found = true;
                }
                else
                {
                    if (!TableLocate(TbHandlers[0], filtersText, filters))
                    {
                        continue;
                    }
                    worker.R2PId = GetTableFieldAsInteger(TbHandlers[0], "X_I");

                    found = true;
                }

                // When PESEL is combined with other fields, both lookups must agree on the worker
                // id. A mismatch rejects the worker at once, without trying further mappings.
                if (usePesel && worker.R2PId != x_iPracownik)
                {
                    notification = new Notification(NotificationType.ERROR, "R2P_IMPORT_VALIDATION_WORKER_FOUND_DIFF_X_I", "BŁĄD: Odnaleziono pracownika, lecz X_I z tabeli DANE PERSONALNE nie pokrywa się z X_I z tabeli PRACOWNICY " + worker.ToString() + " (pracownik będzie pominięty)", "BŁĄD: Odnaleziono pracownika, lecz X_I z tabeli DANE PERSONALNE nie pokrywa się z X_I z tabeli PRACOWNICY " + worker.ToString() + " (pracownik będzie pominięty)");
                    notifications.Add(notification);
                    Notification?.Invoke(this, notification);
                    return false;
                }

                // The loop ends after the first mapping that found the worker, whether or not a
                // default history exists. A missing history is reported below rather than by
                // trying the next mapping.
                if (!TableLocate(TbHandlers[1], "X_IPracownik;X_Default", new object[] { worker.R2PId.Value, true }))
                {
                    break;
                }
                else
                {
                    foundWorkerHistory = true;
                    break;
                }
            }
            // Not found means no mapping matched the worker.
            if (!found)
            {
                notification = new Notification(NotificationType.ERROR, "R2P_IMPORT_VALIDATION_WORKER_NOT_FOUND", "BŁĄD: Nie udało się odnaleźć pracownika " + worker.ToString() + " (pracownik będzie pominięty)", "BŁĄD: Nie udało się odnaleźć pracownika " + worker.ToString() + " (pracownik będzie pominięty)");
                notifications.Add(notification);
                Notification?.Invoke(this, notification);
                return false;
            }
            if (!foundWorkerHistory)
            {
                notification = new Notification(NotificationType.ERROR, "R2P_IMPORT_VALIDATION_HISTORY_NOT_FOUND", "Nie udało się odnaleźć historii zatrudnienia dla pracownika" +
                    $" R2PID {worker.R2PId}, {worker.ToString()}", "Nie udało się odnaleźć historii zatrudnienia dla pracownika" +
                    $" R2PID {worker.R2PId}, {worker.ToString()}");
                notifications.Add(notification);
                Notification?.Invoke(this, notification);
                return false;
            }
            // True only when both the worker and its default employment history were found.
            return true;
        }
        #endregion

    }
}
