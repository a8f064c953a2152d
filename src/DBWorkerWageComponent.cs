using System;

namespace AppBackend
{
    /// <summary>
    /// This component of the wage of a worker consists of the percentage of the wage the worker already earned (Amount)
    /// as well as the time that has passed (StartDate - EndDate)
    /// </summary>
    public class DBWorkerWageComponent
    {
        /// <summary>
        /// ID is not part of GetHashCodeWithoutAmount.
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// This is the right to payment id (with which the wage component is associated with)
        /// </summary>
        public int R2PId { get; set; }

        /// <summary>
        /// The worker number is based on the positioning;
        /// "ID Future" - registered user ids can only be known at a later point in the flow than the wages will then be calculated
        /// </summary>
        public int Number { get; set; }

        /// <summary>
        /// This is the start of the runtime for the wage component (not of the work being done)
        /// </summary>
        public DateTime StartDate { get; set; }

        /// <summary>
        /// This is the end of the runtime for the wage component (not of the work being done)
        /// </summary>
        public DateTime EndDate { get; set; }

        /// <summary>
        /// The amount that we can pay based on 
        /// amount.
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>
        /// Whether the Amount was recalculated
        /// </summary>
        public bool Changed { get; set; }

        /// <summary>
        /// Changed is not set here, so a new component starts with Changed false until a
        /// recalculation sets it.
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
