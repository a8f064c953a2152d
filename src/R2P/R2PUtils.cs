/*
 * Opens a session with R2Płatnik through R2PAPI and returns handles to the tables the import works
 * on. InitializeConnection runs the steps in order: binary directory, program login, company
 * database, licence check, then table opening. On the first failure it adds an ERROR notification
 * and returns null, so callers must test for null before indexing the result. ProcessHandles opens
 * named tables and closes them again if one fails, and CloseConnection releases all tables.
 */
using AppBackend.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AppBackend.R2P
{
    public static class R2PUtils
    {
        /// <summary>
        /// sysConfig must come from a successful SystemConfig.ReadConfigFromXmlNode, because
        /// CompanyId.Value throws when CompanyId is null. notifications may be null; every Add goes
        /// through ?., so failures then show only as the null return.
        /// </summary>
        public static int[] InitializeConnection(List<INotification> notifications, ISystemConfig sysConfig)
        {
            List<string> DemoLicIds = new List<string> { "016463", "058158", "100150" };
            List<string> DemoLicTypes = new List<string> { "5", "6" };

            // Buffer that R2PAPI.GetLastError fills with the error text used in each failure
            // message.
            StringBuilder sb = new StringBuilder(16384);
            try
            {
                if (R2PAPI.ConnectBin(sysConfig.R2PBin) == false)
                {
                    R2PAPI.GetLastError(sb);
                    notifications?.Add(
                        new Notification(
                            NotificationType.ERROR,
                            "R2P_CANNOT_CONNECT_TO_BIN",
                            "Nie udało się połączyć z katalogiem R2Pbin.",
                            $"Nie udało się połączyć z katalogiem R2Pbin.\n\tError: {sb.ToString()}"
                            ));
                    return null;
                }
            }
            catch (System.DllNotFoundException)
            {
                // A missing native library surfaces when R2PAPI is first called, so it is caught
                // around ConnectBin rather than seen in a return value.
                notifications?.Add(
                        new Notification(
                            NotificationType.ERROR,
                            "R2P_DLL_NOT_FOUND",
                            $"BŁĄD: Ładowanie przerwane - nie odnaleziono R2PAPI10.dll we wskazanym katalogu ("
                            + $"{sysConfig.R2PBin})",
                            $"BŁĄD: Ładowanie przerwane - nie odnaleziono R2PAPI10.dll we wskazanym katalogu ("
                            + $"{sysConfig.R2PBin})"
                            ));
                return null;
            }

            if (R2PAPI.LoginUserAsProgram() == 0)
            {
                R2PAPI.GetLastError(sb);
                notifications?.Add(
                        new Notification(
                            NotificationType.ERROR,
                            "R2P_CANNOT_LOGIN",
                            $"BŁĄD logowania: ładowanie przerwane - zaloguj się do R2Płatnik lub uruchom R2Płatnik ponownie",
                            $"BŁĄD logowania: ładowanie przerwane - zaloguj się do R2Płatnik lub uruchom R2Płatnik "
                            + $"ponownie \n\tError: {sb.ToString()}"
                            ));
                return null;
            }

            if (R2PAPI.ConnectDaneX(sysConfig.CompanyId.Value) == false)
            {
                R2PAPI.GetLastError(sb);
                R2PAPI.CloseAllTables();
                notifications?.Add(
                        new Notification(
                            NotificationType.ERROR,
                            "R2P_CANNOT_CONNECT_TO_DB",
                            $"BŁĄD: Przetwarzanie zatrzymane - nie udało się połączyć z bazą danych (IdFirmy {sysConfig.CompanyId.Value})",
                            $"BŁĄD: Przetwarzanie zatrzymane - nie udało się połączyć z bazą danych (IdFirmy {sysConfig.CompanyId.Value}) \n\t"
                            + $"Error: {sb}"
                            ));
                return null;
            }

            //
            // Uzyskiwania informacji o licencji programu R2Płatnik
            //
            StringBuilder companyId = new StringBuilder(16384);
            // Access is granted in two ways. A licence identifier from GetLicence(0) found in
            // DemoLicIds sets hasPermissions and skips the type check; otherwise the GetLicence(6)
            // text must be in DemoLicTypes. Both compare whole strings.
            bool checkType = true;
            bool hasPermissions = false;
            R2PAPI.GetLicence(0, companyId);
            if (DemoLicIds.Contains(companyId.ToString()))
            {
                checkType = false;
                hasPermissions = true;
            }

            if (checkType)
            {
                StringBuilder sb3 = new StringBuilder(16384);

                R2PAPI.GetLicence(6, sb3); //typ licencji
                if (DemoLicTypes.Contains(sb3.ToString()))
                {
                    hasPermissions = true;
                }
            }

            if (!hasPermissions)
            {
                notifications?.Add(
                        new Notification(
                            NotificationType.ERROR,
                            "R2P_ACCESS_DENIED",
                            $"Brak stosowej licencji na program.",
                            $"Brak stosowej licencji na program."
                            ));
                return null;
            }

            //
            // Otwieranie wymaganych tabel R2P
            //
            int ExceptionIndex = -1;
            // ExceptionIndex above needs an initial value because the catch reads it. When
            // ProcessHandles throws, that variable already holds the failing index, since an out
            // argument writes straight to the caller's variable.
            int[] tableHandles = null;
            try
            {
                // The order of names fixes the order of handles: index 0 is PRACOWNICY, 1 AKTUALNE
                // ZATRUDNIENIE, 2 SKŁADNIKI OKRESOWE and 3 SKŁADNIKI, so a caller picks a table by
                // its position.
                tableHandles = ProcessHandles(null, new string[] { "PRACOWNICY", "AKTUALNE ZATRUDNIENIE", "SKŁADNIKI OKRESOWE", "SKŁADNIKI" }, out ExceptionIndex);
            }
            catch (Exception e)
            {
                notifications?.Add(
                        new Notification(
                            NotificationType.ERROR,
                            "R2P_CANNOT_OPEN_TABLE",
                            $"Nie udało się otworzyć poprawnie tabel.",
                            $"Nie udało się otworzyć poprawnie tabel. \n\tIndex tabeli: {ExceptionIndex.ToString()}\n\tError: {e.ToString()}"
                            ));
            }

            // After a caught table error, tableHandles is still null, so this returns null like
            // the earlier failure paths.
            return tableHandles;
        }

        public static void CloseConnection()
        {
            R2PAPI.CloseAllTables();
        }

        /// <summary>
        /// requiredOpen lists handles that must already be open; a zero entry throws, with
        /// exceptionIndex set to its position. toOpen is opened in order and returned as an array
        /// of the same length, or null when toOpen is null. disableAfterOpen is passed unchanged to
        /// R2PAPI.OpenTable.
        /// </summary>
        private static int[] ProcessHandles(int[] requiredOpen, string[] toOpen, out int exceptionIndex, bool disableAfterOpen = false)
        {
            //check requiredOpen handlers:
            if (requiredOpen != null)
            {
                for (int i = 0; i < requiredOpen.Length; i++)
                {
                    if (requiredOpen[i] == 0)
                    {
                        exceptionIndex = i;
                        throw new Exception($"Tabela o indeksie {i} nie jest otwarta");
                    }
                }
            }

            StringBuilder sb = new StringBuilder(16384);
            int[] rtn = null;

            if (toOpen != null)
            {
                rtn = new int[toOpen.Length];
                //open required handles
                for (int i = 0; i < toOpen.Length; i++)
                {
                    rtn[i] = R2PAPI.OpenTable(toOpen[i], disableAfterOpen);

                    if (rtn[i] == 0)
                    {
                        R2PAPI.GetLastError(sb);
                        // On a failure at position i, the loop walks back from i to 0 closing
                        // handles before throwing with the GetLastError text; with i = 2 it closes
                        // rtn[2], rtn[1] and rtn[0].
                        for(int j = i; j >= 0; j--)
                        {
                            R2PAPI.TableClose(rtn[j]);
                        }
                        exceptionIndex = i;
                        throw new Exception(sb.ToString());
                    }

                }
            }

            // Reached only when nothing failed; -1 tells the caller that no table index is at
            // fault.
            exceptionIndex = -1;
            return rtn;
        }
    }
}
