/*
 * One wage component of a worker: its number, date range, amount and name.
 */
using AppBackend.Interfaces;
using System;

namespace AppBackend
{
    public class SourceDataWorkerWageComponent : ISourceDataWorkerWageComponent
    {
        public int Number { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public decimal Amount { get; set; }
        public string Name { get; set; }

        public override string ToString()
        {
            // Dates print as yyyy-MM-dd, and Math.Round uses banker's rounding, so an amount of
            // 2.345 shows as 2.34.
            return $"{Name}, od {StartDate.ToString("yyyy-MM-dd")} do {EndDate.ToString("yyyy-MM-dd")}, kwota {Math.Round(Amount, 2)}";
        }

        public int GetHashCodeWithoutAmount()
        {
            return HashCode.Combine(Number, StartDate, EndDate);
        }
    }
}
