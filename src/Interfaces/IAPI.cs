using System;
using System.Collections.Generic;


namespace AppBackend.Interfaces
{
    //Interfejs AppBackend jako API.
    public interface IAPI
    {
        //Statyczne informacje
        string BuildVersion { get; }

        /// <summary>
        /// Raised with the new configuration as the event argument.
        /// </summary>
        event EventHandler<IConfig> ConfigurationChanged;
        event EventHandler<ISourceData> SourceDataChanged;
        event EventHandler<ISourceData> SourceDataValidated;
        /// <summary>
        /// Reports progress while data is being written into R2P.
        /// </summary>
        event EventHandler<R2PImportProgressEventArgs> R2PImportProgress;
        event EventHandler<INotification> Notification;
        //Wczytuje konfigurację z domyślnego miejsca lub z podanego
        IConfig ReadConfig(string filePath = null);
        IConfig GetConfig();
        void SetConfig(IConfig config);
        void ClearConfig();
        bool IsConfigError();

        //Dane źródłowe
        IEnumerable<string> GetSourceFiles();
        ISourceFile ReadSourceFile(string filePath);

        /// <summary>
        /// Reads every file in the source directory and merges them into one source data object.
        /// </summary>
        ISourceData ReadAllSourceFiles();
        ISourceData GetSourceData();

        void ClearSourceData();

        //Operacje na danych w R2P
        IEnumerable<INotification> ValidateSourceData(); //Weryfikuje poprawność danych
        IEnumerable<INotification> ImportSourceDataToR2P(); //Rozpoczyna właściwy import danych

        void DisplayInfo();
    }
}
