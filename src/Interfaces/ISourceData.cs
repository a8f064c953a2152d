using System;
using System.Collections.Generic;

namespace AppBackend.Interfaces
{
    public interface ISourceData
    {
        /// <summary>
        /// Workers gathered across all source files, while SourceFiles keeps each file's own
        /// workers and notifications.
        /// </summary>
        IEnumerable<ISourceDataWorker> Workers { get; set; }
        IEnumerable<ISourceFile> SourceFiles { get; set; }

        void AddSourceFile(ISourceFile sourceFile);
    }

    public interface ISourceDataFileReader
    {
        event EventHandler<INotification> Notification;

        /// <summary>
        /// Raised while a file is being read, carrying a label and a Progress/Total count.
        /// </summary>
        event EventHandler<IReaderProgress> Progress;

        IEnumerable<string> GetFilesInDirectory(string path);

        ISourceFile ReadFile(string filePath);
    }

    public interface ISourceDataWorker
    {
        /// <summary>
        /// Null until the worker has been matched to a record in R2P.
        /// </summary>
        int? R2PId { get; set; }

        string FirstName { get; set; }
        string LastName { get; set; }
        string Identifier { get; set; }
        string Pesel { get; set; }
        string RCPCardNumber { get; set; }

        IEnumerable<ISourceDataWorkerWageComponent> WageComponents { get; set; }

        /// <summary>
        /// Redeclared so implementations provide a hash that identifies the worker for merging
        /// duplicates from several files.
        /// </summary>
        int GetHashCode();
    }

    public interface ISourceDataWorkerWageComponent
    {
        int Number { get; set; }
        DateTime StartDate { get; set; }
        DateTime EndDate { get; set; }
        /// <summary>
        /// Amount is left out of GetHashCodeWithoutAmount so components that differ only in amount
        /// hash the same and can be aggregated.
        /// </summary>
        decimal Amount { get; set; }

        string Name { get; set; }

        //Oprócz hashu samego typu dodaje się do niego hashe danych, który dotyczą konkretnej interpretacji składnika
        //Na ten moment taki hash powstaje poprzez pominięcie amount, ponieważ trzeba to będzie jakoś agregować.
        int GetHashCodeWithoutAmount();
    }

    /// <summary>
    /// Dane o pliku (podstawa wyliczeń płacowych)
    /// </summary>
    public interface ISourceFile
    {
        string FilePath { get; set; }
        IEnumerable<ISourceDataWorker> Workers { get; set; }
        IEnumerable<INotification> Notifications { get; set; }
    }
}
