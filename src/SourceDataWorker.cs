/*
 * Holds one worker's identity fields and wage components as read from a source file, with a hash
 * that ignores the components and a one-line readable description.
 */
using AppBackend.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AppBackend
{
    public class SourceDataWorker : ISourceDataWorker
    {
        public int? R2PId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Identifier { get; set; }
        public string Pesel { get; set; }
        public string RCPCardNumber { get; set; }

        public IEnumerable<ISourceDataWorkerWageComponent> WageComponents { get; set; }

        /// <summary>
        /// Combines all six identity fields, nulls included, but not WageComponents;
        /// System.HashCode is seeded per process, so values differ between runs and must not be
        /// persisted.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(R2PId, FirstName, LastName, Identifier, Pesel, RCPCardNumber);
        }

        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            // A missing first or last name is replaced by placeholder text so the output always
            // has both parts.
            if (FirstName is not null)
            {
                stringBuilder.Append(FirstName);
            }
            else
            {
                stringBuilder.Append("<brak imienia>");
            }
            stringBuilder.Append(" ");
            if(LastName is not null)
            {
                stringBuilder.Append(LastName);
            }
            else
            {
                stringBuilder.Append("<brak nazwiska>");
            }

            // Only the first non-null identifier is appended, in the order R2PId, Identifier,
            // Pesel, RCPCardNumber; no R2PId and an Identifier of "A1" gives ", identyfikator: A1"
            // even when Pesel is also set.
            if (R2PId is not null)
            {
                stringBuilder.Append($", R2PID: {R2PId}");
            }
            else if(Identifier is not null)
            {
                stringBuilder.Append(", identyfikator: " + Identifier);
            }
            else if(Pesel is not null)
            {
                stringBuilder.Append(", pesel: " + Pesel);
            }
            else if (RCPCardNumber is not null)
            {
                stringBuilder.Append(", karta RCP: " + RCPCardNumber);
            }
            return stringBuilder.ToString();
        }
    }
}
