/*
 * Contracts for worker mapping sets: six flags choosing which worker fields act as search
 * criteria, an optional priority, and the collection holding the sets.
 */
using System.Collections.Generic;

namespace AppBackend.Interfaces
{
    public interface IWorkerSetMapping
    {
        bool X_I { get; set; }
        bool Imie { get; set; }
        bool Nazwisko { get; set; }
        bool Identyfikator { get; set; }
        bool Pesel { get; set; }
        bool NrKartyRCP { get; set; }
        int? Priority { get; set; }
    }

    public interface IWorkerSetMappings
    {
        IEnumerable<IWorkerSetMapping> WorkerSets { get; set; }
    }
}
