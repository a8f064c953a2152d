/*
 * Contracts for wage-component mappings: each entry links a name, GalvedexNr and R2PId plus an
 * aggregation flag, and the collection looks entries up by any of those keys.
 */
using System.Collections.Generic;

namespace AppBackend.Interfaces
{
    public interface IWageComponentMapping
    {
        string Name { get; set; }
        int? GalvedexNr { get; set; }
        int? R2PId { get; set; }
        bool AggregateForIdenticalDates { get; set; }
    }

    public interface IWageComponentMappings
    {
        IEnumerable<IWageComponentMapping> WageComponents { get; set; }

        IWageComponentMapping GetByGalvedexNr(int galvedexNr);
        IWageComponentMapping GetByR2PId(int r2pId);
        IWageComponentMapping GetByName(string name);
    }
}
