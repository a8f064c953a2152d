/*
 * Declares P/Invoke bindings to the native R2PApi10.dll as static methods, covering connection,
 * login, table and query cursors, field access, settings, report jobs and licence data. OpenTable,
 * OpenTableEx and OpenQuery return integer handles, and the Table*, field and close functions take
 * an integer handle as their first argument. Strings marked LPWStr cross as UTF-16, while
 * StringBuilder parameters are writable buffers whose Capacity bounds what the native side may
 * write. Only the table date accessors have managed wrappers, which convert between DateTime and
 * OLE Automation doubles.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;


namespace AppBackend.R2P
{
    // R2PAPI

    internal static class R2PAPI
    {
        /* general */

        const string path = "R2PApi10.dll";

        /// <summary>
        /// The import-level CharSet.Ansi is overridden by the explicit LPWStr, so IniPath still
        /// crosses as UTF-16; with SetLastError false, Marshal.GetLastWin32Error is not updated and
        /// error text comes from the DLL's own GetLastError.
        /// </summary>
        [DllImport(path, EntryPoint = "ConnectBin", CharSet = CharSet.Ansi, SetLastError = false)]
        public static extern bool ConnectBin([MarshalAs(UnmanagedType.LPWStr)] String IniPath);

        /// <summary>
        /// Bound through EntryPoint to the export in R2PApi10.dll, not to the Win32 GetLastError;
        /// the message is written into Value, whose Capacity bounds how much fits.
        /// </summary>
        [DllImport(path, EntryPoint = "GetLastError")]
        public static extern bool GetLastError([MarshalAs(UnmanagedType.LPWStr)] StringBuilder Value);

        /// <summary>
        /// Returns an int rather than a bool like LogoffUser; the meaning of its values is defined
        /// by the native library.
        /// </summary>
        [DllImport(path, EntryPoint = "LoginUser")]
        public static extern int LoginUser(
            [MarshalAs(UnmanagedType.LPWStr)] string UserName,
            [MarshalAs(UnmanagedType.LPWStr)] string UserPassword);

        [DllImport(path, EntryPoint = "LoginUserAsProgram")]
        public static extern int LoginUserAsProgram();

        [DllImport(path, EntryPoint = "LogoffUser")]
        public static extern bool LogoffUser(
            [MarshalAs(UnmanagedType.LPWStr)] string UserName);

        [DllImport(path, EntryPoint = "ConnectDaneX")]
        public static extern bool ConnectDaneX(int FirmIde);

        /// <summary>
        /// Returns an integer handle for the other table calls; DisableAfterOpen defaults to false,
        /// a value the C# compiler inserts at the call site.
        /// </summary>
        [DllImport(path, EntryPoint = "OpenTable")]
        public static extern int OpenTable(
            [MarshalAs(UnmanagedType.LPWStr)] String TableName,
            bool DisableAfterOpen = false);

        /// <summary>
        /// Filter has no MarshalAs, so it uses the import's default ANSI character set while
        /// TableName crosses as UTF-16; no parameter has a default here.
        /// </summary>
        [DllImport(path, EntryPoint = "OpenTableEx")]
        public static extern int OpenTableEx(
            [MarshalAs(UnmanagedType.LPWStr)] string TableName,
            bool DisableAfterOpen,
            string Filter);

        /// <summary>
        /// Takes a single handle, while CloseAllTables takes none and so is not tied to any one
        /// handle.
        /// </summary>
        [DllImport(path, EntryPoint = "TableClose")]
        public static extern void TableClose(int Handle);

        [DllImport(path, EntryPoint = "CloseAllTables")]
        public static extern void CloseAllTables();

        [DllImport(path, EntryPoint = "TableRecordCount")]
        public static extern int TableRecordCount(int Handle);

        /// <summary>
        /// Like every bool result in this class, the return value is marshalled by default as a
        /// 4-byte Win32 BOOL.
        /// </summary>
        [DllImport(path, EntryPoint = "TableOrder")]
        public static extern bool TableOrder(
            int Handle,
            [MarshalAs(UnmanagedType.LPWStr)] String IndexFieldNames);

        /// <summary>
        /// The four movement calls return nothing, so position can only be checked afterwards
        /// through TableBOF, TableEOF or TableRecNo.
        /// </summary>
        [DllImport(path, EntryPoint = "TableFirst")]
        public static extern void TableFirst(int Handle);

        [DllImport(path, EntryPoint = "TableLast")]
        public static extern void TableLast(int Handle);

        [DllImport(path, EntryPoint = "TableNext")]
        public static extern void TableNext(int Handle);

        [DllImport(path, EntryPoint = "TablePrior")]
        public static extern void TablePrior(int Handle);

        [DllImport(path, EntryPoint = "TableBOF")]
        public static extern bool TableBOF(int Handle);

        [DllImport(path, EntryPoint = "TableEOF")]
        public static extern bool TableEOF(int Handle);

        /// <summary>
        /// KeyValues is an Object and so marshals by default as a COM VARIANT; Ref defaults to
        /// false at the call site, and StdCall is stated explicitly rather than left to the
        /// platform default.
        /// </summary>
        [DllImport(path, EntryPoint = "TableLocate", CharSet = CharSet.Ansi,
         CallingConvention = CallingConvention.StdCall, SetLastError = false)]
        public static extern bool TableLocate(int Handle,
            [MarshalAs(UnmanagedType.LPWStr)] String KeyFields, Object KeyValues, bool Ref = false);

        [DllImport(path, EntryPoint = "TableRecNo")]
        public static extern int TableRecNo(int Handle);

        [DllImport(path, EntryPoint = "TableSelectedRecord")]
        public static extern bool TableSelectedRecord(int Handle);

        [DllImport(path, EntryPoint = "TableInsert")]
        public static extern bool TableInsert(int Handle);

        [DllImport(path, EntryPoint = "TableEdit")]
        public static extern bool TableEdit(int Handle);

        [DllImport(path, EntryPoint = "TablePost")]
        public static extern bool TablePost(int Handle);

        [DllImport(path, EntryPoint = "TableCancel")]
        public static extern bool TableCancel(int Handle);

        [DllImport(path, EntryPoint = "TableDelete")]
        public static extern bool TableDelete(int Handle);

        [DllImport(path, EntryPoint = "TableState")]
        public static extern int TableState(int Handle);

        [DllImport(path, EntryPoint = "TableDisableEvents")]
        public static extern bool TableDisableEvents(int Handle, bool Value);

        [DllImport(path, EntryPoint = "TableDisableMasterDetail")]
        public static extern bool TableDisableMasterDetail(int Handle, bool Value);

        /// <summary>
        /// Value has no MarshalAs, so this buffer uses the default ANSI character set, unlike the
        /// UTF-16 buffer of GetTableFieldName.
        /// </summary>
        [DllImport(path, EntryPoint = "GetTableDBName")]
        public static extern bool GetTableDBName(int Handle, StringBuilder Value);

        [DllImport(path, EntryPoint = "GetTableSQL")]
        public static extern void GetTableSQL(int Handle, StringBuilder Value);

        /// <summary>
        /// Param is a plain int and Value an Object, marshalled by default as a COM VARIANT.
        /// </summary>
        [DllImport(path, EntryPoint = "TableSetParam")]
        public static extern void TableSetParam(int Handle, int Param, Object Value);

        [DllImport(path, EntryPoint = "TableRequery")]
        public static extern void TableRequery(int Handle);

        /// <summary>
        /// Both Lookups and Force default to false when omitted, inserted by the compiler at the
        /// call site.
        /// </summary>
        [DllImport(path, EntryPoint = "TableRefresh")]
        public static extern void TableRefresh(int Handle, bool Lookups = false, bool Force = false);

        /// <summary>
        /// The native side writes the field name into Value, so the caller gives it enough
        /// capacity before the call.
        /// </summary>
        [DllImport(path, EntryPoint = "GetTableFieldName")]
        public static extern bool GetTableFieldName(int Handle,
            [MarshalAs(UnmanagedType.LPWStr)] String DisplName,
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder Value);

        /// <summary>
        /// SQL crosses as UTF-16 and Bin defaults to false; the result is an int handle, and
        /// QueryClose takes an int handle.
        /// </summary>
        [DllImport(path, EntryPoint = "OpenQuery")]
        public static extern int OpenQuery(
            [MarshalAs(UnmanagedType.LPWStr)] String SQL,
            bool Bin = false);

        [DllImport(path, EntryPoint = "QueryClose")]
        public static extern void QueryClose(int Handle);


        /// <summary>
        /// Name crosses as UTF-16 but the Value buffer uses the default ANSI character set, and its
        /// Capacity must hold the whole field text.
        /// </summary>
        [DllImport(path, EntryPoint = "GetTableFieldAsString")]
        public static extern bool GetTableFieldAsString(int Handle,
            [MarshalAs(UnmanagedType.LPWStr)] String Name, StringBuilder Value);

        /// <summary>
        /// The int result is the only output; no separate success flag is returned.
        /// </summary>
        [DllImport(path, EntryPoint = "GetTableFieldAsInteger")]
        public static extern int GetTableFieldAsInteger(int Handle,
            [MarshalAs(UnmanagedType.LPWStr)] String Name);

        [DllImport(path, EntryPoint = "GetTableFieldAsBoolean")]
        public static extern bool GetTableFieldAsBoolean(int Handle,
            [MarshalAs(UnmanagedType.LPWStr)] String Name);

        /// <summary>
        /// Name can't be public in DLL
        /// </summary>
        [DllImport(path, EntryPoint = "GetTableFieldAsDate")]
        static extern Double _GetTableFieldAsDate(int Handle,
            [MarshalAs(UnmanagedType.LPWStr)] String Name);


        [DllImport(path, EntryPoint = "GetTableFieldAsFloat")]
        public static extern double GetTableFieldAsFloat(int Handle,
            [MarshalAs(UnmanagedType.LPWStr)] String Name);

        /// <summary>
        /// Buffer is a raw pointer with no length argument, so the caller allocates and frees the
        /// unmanaged memory, for example with Marshal.AllocHGlobal, and must make it large enough
        /// for the field.
        /// </summary>
        [DllImport(path, EntryPoint = "GetTableFieldAsBytes")]
        public static extern bool GetTableFieldAsBytes(int Handle,
            [MarshalAs(UnmanagedType.LPWStr)] String Name, IntPtr Buffer);

        /// <summary>
        /// Both Name and Value cross as UTF-16, unlike the ANSI output buffer of
        /// GetTableFieldAsString.
        /// </summary>
        [DllImport(path, EntryPoint = "SetTableFieldAsString")]
        public static extern bool SetTableFieldAsString(int Handle,
            [MarshalAs(UnmanagedType.LPWStr)] String Name,
            [MarshalAs(UnmanagedType.LPWStr)] String Value);

        [DllImport(path, EntryPoint = "SetTableFieldAsInteger")]
        public static extern bool SetTableFieldAsInteger(int Handle,
            [MarshalAs(UnmanagedType.LPWStr)] String Name, int Value);

        [DllImport(path, EntryPoint = "SetTableFieldAsBoolean")]
        public static extern bool SetTableFieldAsBoolean(int Handle,
            [MarshalAs(UnmanagedType.LPWStr)] String Name, bool Value);


        /// <summary>
        /// Name can't be public in DLL
        /// </summary>
        [DllImport(path, EntryPoint = "SetTableFieldAsDate")]
        static extern bool _SetTableFieldAsDate(int Handle,
            [MarshalAs(UnmanagedType.LPWStr)] String Name, double Value);


        [DllImport(path, EntryPoint = "SetTableFieldAsFloat")]
        public static extern bool SetTableFieldAsFloat(int Handle,
            [MarshalAs(UnmanagedType.LPWStr)] String Name, Double Value);

        /// <summary>
        /// Passes only a pointer, so the length of the data is not given by this call; the caller
        /// keeps ownership of the memory.
        /// </summary>
        [DllImport(path, EntryPoint = "SetTableFieldAsBytes")]
        public static extern bool SetTableFieldAsBytes(int Handle,
            [MarshalAs(UnmanagedType.LPWStr)] String Name, IntPtr Buffer);

        /// <summary>
        /// Value is an ANSI output buffer like the one of GetTableFieldValues below; its Capacity
        /// must fit the whole result.
        /// </summary>
        [DllImport(path, EntryPoint = "GetTableFieldStrings")]
        public static extern bool GetTableFieldStrings(int Handle,
            [MarshalAs(UnmanagedType.LPWStr)] String Name, StringBuilder Value);

        [DllImport(path, EntryPoint = "GetTableFieldValues")]
        public static extern bool GetTableFieldValues(int Handle,
            [MarshalAs(UnmanagedType.LPWStr)] String Name, StringBuilder Value);

        /* pola */

        [DllImport(path, EntryPoint = "CreatePolaSys")]
        public static extern bool CreatePolaSys();

        /// <summary>
        /// Takes no arguments and returns a bool, as CreatePolaSys does.
        /// </summary>
        [DllImport(path, EntryPoint = "FreePolaSys")]
        public static extern bool FreePolaSys();

        [DllImport(path, EntryPoint = "GetKartaPracyParams")]
        public static extern int GetKartaPracyParams(int Par);

        [DllImport(path, EntryPoint = "GetCalendarForKartaPracy")]
        public static extern void GetCalendarForKartaPracy(
            [MarshalAs(UnmanagedType.LPWStr)] String Name,
            int Year, int Month);

        /// <summary>
        /// P points to caller-owned unmanaged memory whose layout is not described by this
        /// signature; SetKartaPracy takes the same kind of pointer.
        /// </summary>
        [DllImport(path, EntryPoint = "GetKartaPracy")]
        public static extern void GetKartaPracy(int Year, int Month, IntPtr P);

        [DllImport(path, EntryPoint = "SetKartaPracy")]
        public static extern void SetKartaPracy(IntPtr P);

        [DllImport(path, EntryPoint = "GetECP")]
        public static extern void GetECP(int Day);

        [DllImport(path, EntryPoint = "AnalyzeECP")]
        public static extern void AnalyzeECP(int Day);

        /// <summary>
        /// Mode, Day and What are plain ints, and SetKPDay takes the same three plus the Value to
        /// store.
        /// </summary>
        [DllImport(path, EntryPoint = "GetKPDay")]
        public static extern int GetKPDay(int Mode, int Day, int What);

        [DllImport(path, EntryPoint = "SetKPDay")]
        public static extern void SetKPDay(int Mode, int Day, int What, int Value);

        [DllImport(path, EntryPoint = "LiczNadgodziny")]
        public static extern void LiczNadgodziny();

        [DllImport(path, EntryPoint = "GetZatrIndParams")]
        public static extern bool GetZatrIndParams([MarshalAs(UnmanagedType.LPWStr)] String Nazwa);

        /// <summary>
        /// Godz8Days is an ANSI output buffer filled beside the int result.
        /// </summary>
        [DllImport(path, EntryPoint = "GetGodzUrlPozostalo")]
        public static extern int GetGodzUrlPozostalo(int Rodzaj, int Year, StringBuilder Godz8Days);

        /// <summary>
        /// Data is a DateTime, which the marshaller passes by default as an OLE Automation DATE
        /// double, so no manual ToOADate call is needed here.
        /// </summary>
        [DllImport(path, EntryPoint = "DostepnaData")]
        public static extern bool DostepnaData([MarshalAs(UnmanagedType.LPWStr)] String Nazwa, DateTime Data);

        /// <summary>
        /// Value receives the connection string through a default ANSI buffer;
        /// GetDaneXConnectionString works the same way.
        /// </summary>
        [DllImport(path, EntryPoint = "GetBinConnectionString")]
        public static extern void GetBinConnectionString(StringBuilder Value);

        [DllImport(path, EntryPoint = "GetDaneXConnectionString")]
        public static extern void GetDaneXConnectionString(StringBuilder Value);

        /// <summary>
        /// The native side writes the date format into Value, so the caller gives it enough
        /// capacity before the call.
        /// </summary>
        [DllImport(path, EntryPoint = "GetSQLDateFormat")]
        public static extern void GetSQLDateFormat([MarshalAs(UnmanagedType.LPWStr)] StringBuilder Value);

        /// <summary>
        /// Section, Ident and DefaultValue cross as UTF-16 while the Value output buffer uses the
        /// default ANSI character set.
        /// </summary>
        [DllImport(path, EntryPoint = "GetUserIniString")]
        public static extern void GetUserIniString(
            [MarshalAs(UnmanagedType.LPWStr)] String Section,
            [MarshalAs(UnmanagedType.LPWStr)] String Ident,
            [MarshalAs(UnmanagedType.LPWStr)] String DefaultValue,
            StringBuilder Value);

        [DllImport(path, EntryPoint = "GetUserIniInt")]
        public static extern int GetUserIniInt(
            [MarshalAs(UnmanagedType.LPWStr)] String Section,
            [MarshalAs(UnmanagedType.LPWStr)] String Ident, int DefaultValue);

        [DllImport(path, EntryPoint = "GetUserIniBool")]
        public static extern bool GetUserIniBool(
            [MarshalAs(UnmanagedType.LPWStr)] String Section,
            [MarshalAs(UnmanagedType.LPWStr)] String Ident, bool DefaultValue);

        /// <summary>
        /// DefaultValue and the result are plain doubles, with no DateTime wrapper as the table
        /// date fields have.
        /// </summary>
        [DllImport(path, EntryPoint = "GetUserIniDate")]
        public static extern double GetUserIniDate(
            [MarshalAs(UnmanagedType.LPWStr)] String Section,
            [MarshalAs(UnmanagedType.LPWStr)] String Ident, double DefaultValue);

        [DllImport(path, EntryPoint = "CheckServer")]
        public static extern bool CheckServer();

        /* raportowanie */

        [DllImport(path, EntryPoint = "CreateJob")]
        public static extern int CreateJob(int Ide,
            [MarshalAs(UnmanagedType.LPWStr)] String Params);

        /// <summary>
        /// Takes four string slots TN1 to TN4, four int slots Id1 to Id4 and a Params string, all
        /// strings as UTF-16, and returns an int.
        /// </summary>
        [DllImport(path, EntryPoint = "CreatePrintJob")]
        public static extern int CreatePrintJob(int Doc,
            [MarshalAs(UnmanagedType.LPWStr)] String Rml,
            [MarshalAs(UnmanagedType.LPWStr)] String TN1,
            [MarshalAs(UnmanagedType.LPWStr)] String TN2,
            [MarshalAs(UnmanagedType.LPWStr)] String TN3,
            [MarshalAs(UnmanagedType.LPWStr)] String TN4,
            int Id1, int Id2, int Id3, int Id4,
            [MarshalAs(UnmanagedType.LPWStr)] String Params);

        /// <summary>
        /// TimeOut defaults to 5000 when omitted, a constant the compiler inserts at the call site.
        /// </summary>
        [DllImport(path, EntryPoint = "WaitForJob")]
        public static extern bool WaitForJob(int Handle, int TimeOut = 5000);

        [DllImport(path, EntryPoint = "SavePrintJobToFile")]
        public static extern bool SavePrintJobToFile(
            int Handle,
            [MarshalAs(UnmanagedType.LPWStr)] String FileName);

        /// <summary>
        /// Takes an int handle like the ones CreatePrintJob and CreateJob return.
        /// </summary>
        [DllImport(path, EntryPoint = "ReleaseJob")]
        public static extern bool ReleaseJob(int Handle);

        /* licence */

        [DllImport(path, EntryPoint = "GetLicence")]
        public static extern void GetLicence(int What,
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder Value);

        /// <summary>
        /// Converts the OLE Automation double from the native call, whole days from the epoch plus
        /// a fraction for time of day, so a fractional part of .5 means noon; DateTime.FromOADate
        /// throws ArgumentException for doubles outside its range.
        /// </summary>
        static public DateTime GetTableFieldAsDate(int Handle, string Name)
        {
            return DateTime.FromOADate(_GetTableFieldAsDate(Handle, Name));
        }
        /// <summary>
        /// ToOADate produces the same day-and-fraction double, so a noon time of day becomes a .5
        /// fraction.
        /// </summary>
        static public bool SetTableFieldAsDate(int Handle, string Name, DateTime Value)
        {
            return _SetTableFieldAsDate(Handle, Name, Value.ToOADate());
        }
    }
}
