using System;
using System.Collections.Generic;

namespace AppBackend.Interfaces
{
    /**
     * Base interface for IAppBase class.
     * @package AppBackend.Interfaces
     */
    public interface IAppBase
    {

        /** 
         * Returns application configuration while init() method is running. 
         */
        IConfig GetConfig();

        /**
         * GUI-frontend should listen for the emited event
         * to show a messsage about the progress of an operation.
         */
        event EventHandler<R2PImportProgressEventArgs> ImportProgress;
    }

    /**
     * Describes import progress for R2P.
     * 
     * @package AppBackend.Interfaces
     */
    public class R2PImportProgressEventArgs
    {
        /**
         * Constructor
         */
        public R2PImportProgressEventArgs
            (
                int totalCount,
                int progress,
                ISourceDataWorker importedForWorker,
                ISourceDataWorkerWageComponent importedWageComponent,
                string label = null
            )
        {
            // Progress and TotalCount are taken as given, with no check that progress stays within
            // 0..totalCount.
            TotalCount = totalCount;
            Progress = progress;
            ImportedForWorker = importedForWorker;
            ImportedWageComponent = importedWageComponent;
            Label = label;
        }

        /**
         * Total number of objects to import.
         */
        public int TotalCount
        {
            get;
            private set;
        }

        /**
         * Progress of importation.
         */
        public int Progress
        {
            get;
            private set;
        }

        /**
         * Worker object which was imported
         */
        public ISourceDataWorker ImportedForWorker
        {
            get;
            private set;
        }

        /**
         * WorkerSetComponent object which was imported
         */
        public ISourceDataWorkerWageComponent ImportedWageComponent
        {
            get;
            private set;
        }

        /**
         * Label to display near progress bar for R2P import.
         */
        public string Label
        {
            get;
            private set;
        }
    }

    /**
     * A base exception class for exceptions inside the app.
     * Should be extended by further exception types.
     * 
     * @package AppBackend.Interfaces
     */
    public class APIException : Exception
    {
        public APIException()
        {
        }
    }

    /**
     * Exception thrown when the reading application configuration file caused any errors.
     * 
     * @package AppBackend.Interfaces
     */
    public class ConfigException : APIException
    {
        public ConfigException()
        {
        }
    }

    /**
     * Exception thrown when there was a problem connected with the Source Data.
     * This error could be thrown at the stage of reading or validating data provided by the Source.
     * 
     * @package AppBackend.Interfaces
     */
    public class SourceDataException : APIException
    {
        public SourceDataException()
        {
        }
    }

    /// <summary>
    /// Raised when validation finds errors; Errors and Notifications are stored as the given
    /// sequences, and Notifications may be null.
    /// </summary>
    public class SourceDataValidationException : SourceDataException
    {
        public IEnumerable<INotification> Errors;
        public IEnumerable<INotification> Notifications;

        public SourceDataValidationException(IEnumerable<INotification> errors, IEnumerable<INotification> notifications = null)
        {
            Errors = errors;
            Notifications = notifications;
        }
    }

    /**
     * Exception thrown when there was a problem connected with R2P operations.
     * 
     * @package AppBackend.Interfaces
     */
    public class R2PImportException : APIException
    {
        public R2PImportException()
        {
        }
    }

    /**
     * Exception thrown when there was a problem during import of data to R2P
     * - during authorization attempt
     * 
     * @package AppBackend.Interfaces
     */
    public class CouldNotAuthorizeToR2PException : R2PImportException
    {
        public CouldNotAuthorizeToR2PException()
        {
        }
    }

    /**
     * Exception thrown when there was a problem during import of data to R2P
     * - during get or set info for given table
     * 
     * @package AppBackend.Interfaces
     */
    public class R2PPermissionsFailedException : R2PImportException
    {
        public R2PPermissionsFailedException()
        {
        }
    }

    /*
     * An interface to provide tooltips on how many operations was already
     * performed in given reading task
     */
    public interface IReaderProgress
    {
        /// <summary>
        /// Progress counts the operations done so far, out of Total.
        /// </summary>
        int Progress { get; set; }
        int Total { get; set; }

        /// <summary>
        /// Określa etykietę pokazywaną podczas odczytywania pliku.
        /// </summary>
        string Label { get; set; }
    }

    /**
     * An object to provide tooltips on how many operations was already
     * performed in given reading task
     */
    public class ReaderProgress : IReaderProgress
    {
        /// <summary>
        /// Defaults to 100, so a progress value can be read as a percentage until a caller sets
        /// another total.
        /// </summary>
        public int Total { get; set; } = 100;

        public int Progress { get; set; }

        public string Label { get; set; }
    }
}
