using System;

namespace AppBackend
{
    /// <summary>
    /// A copy of a worker's periodic wage component read from R2P, which the import compares with
    /// the source components
    /// </summary>
    public class DBWorkerWageComponent
    {
        /// <summary>
        /// ID is not part of GetHashCodeWithoutAmount.
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// Id of the component in R2P (X_ISkladnik)
        /// </summary>
        public int R2PId { get; set; }

        /// <summary>
        /// Number of the component in the source files (NrGalvedex), taken from the mapping of R2PId
        /// </summary>
        public int Number { get; set; }

        /// <summary>
        /// This is the start of the period of the wage component (not of the work being done)
        /// </summary>
        public DateTime StartDate { get; set; }

        /// <summary>
        /// This is the end of the period of the wage component (not of the work being done)
        /// </summary>
        public DateTime EndDate { get; set; }

        /// <summary>
        /// The amount of the component (Kwota)
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>
        /// Whether the record was edited or deleted in this import, so no later source component
        /// matches it
        /// </summary>
        public bool Changed { get; set; }

        /// <summary>
        /// Changed is not set here, so a new component starts with Changed false until the import
        /// edits or deletes its record.
        /// </summary>
        public DBWorkerWageComponent(int id, int r2pid, int number, DateTime startdate, DateTime enddate, decimal amount)
        {
            ID = id;
            R2PId = r2pid;
            Number = number;
            StartDate = startdate;
            EndDate = enddate;
            Amount = amount;
        }

        /// <summary>
        /// Hash covers Number, StartDate and EndDate only, so two components for the same position
        /// and period hash equal even when Amount, ID or R2PId differ. Equal hashes do not prove
        /// equal components; compare the three fields when it matters.
        /// </summary>
        public int GetHashCodeWithoutAmount()
        {
            return HashCode.Combine(Number, StartDate, EndDate);
        }
    }
}
