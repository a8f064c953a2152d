/*
 * Collects workers and source files from several inputs into one set, merging workers that appear
 * in more than one file. AddSourceFile matches each incoming worker to a stored one by hash code,
 * then either appends its wage components or, when the mapping for a component number allows it,
 * adds the amount into a stored component with the same number and dates. Objects are kept by
 * reference, so merges change workers that earlier source files may also hold.
 */
using AppBackend.Interfaces;
using System.Collections.Generic;
using System.Linq;

namespace AppBackend
{
    public class SourceData : ISourceData
    {
        /// <summary>
        /// Both setters copy the given sequence into a new list, so later AddSourceFile calls grow
        /// that copy and not the caller's collection, while the getters return the live list.
        /// </summary>
        public IEnumerable<ISourceDataWorker> Workers
        {
            get => _workers;
            set => _workers = value.ToList();
        }
        public IEnumerable<ISourceFile> SourceFiles
        {
            get => _sourceFiles;
            set => _sourceFiles = value.ToList();
        }

        private List<ISourceDataWorker> _workers = new List<ISourceDataWorker>();
        private List<ISourceFile> _sourceFiles = new List<ISourceFile>();
        /// <summary>
        /// Supplies the wage component mappings consulted during aggregation.
        /// </summary>
        private IConfig _config;

        public SourceData(IConfig config)
        {
            _config = config;
        }

        public void AddSourceFile(ISourceFile sourceFile)
        {
            // Aggregate equal wage components from different source data
            foreach (var worker in sourceFile.Workers)
            {
                // Matches by GetHashCode alone, which for SourceDataWorker combines the identity
                // fields but not the wage components; the first stored worker with an equal hash
                // is used.
                var existingWorker = _workers.Find(x => x.GetHashCode() == worker.GetHashCode());
                if (existingWorker is not null)
                {
                    var existingWageComponentsAfterAggregation = new List<ISourceDataWorkerWageComponent>();

                    // Only components the worker had before this file are searched, so two
                    // identical components within the same incoming file are both kept rather than
                    // merged.
                    var existingWageComponents = existingWorker.WageComponents.ToList();
                    foreach (var comp in worker.WageComponents)
                    {
                        // GetByGalvedexNr is called for every component, and its result is used
                        // directly without a null check.
                        if (_config.WageComponentMappings.GetByGalvedexNr(comp.Number).AggregateForIdenticalDates)
                        {
                            // Example: a stored component number 5 with the same start and end
                            // dates and amount 100, plus an incoming 40, becomes 140 in place, and
                            // the incoming one is dropped.
                            var existingComponent = existingWageComponents.Find(x => x.Number == comp.Number && x.StartDate == comp.StartDate && x.EndDate == comp.EndDate);
                            if (existingComponent is null)
                            {
                                // Add component
                                existingWageComponentsAfterAggregation.Add(comp);
                            }
                            else
                            {
                                // Aggregate component
                                existingComponent.Amount += comp.Amount;
                            }
                        }
                        else
                        {
                            // Add component, because this component shouldn't be aggregated
                            existingWageComponentsAfterAggregation.Add(comp);
                        }
                    }
                    // Concat yields a deferred sequence of the previous components followed by the
                    // newly kept ones, which replaces the worker's collection.
                    existingWorker.WageComponents = existingWorker.WageComponents.Concat(existingWageComponentsAfterAggregation);
                }
                else
                {
                    // Add new worker
                    _workers.Add(worker);
                }
            }
            _sourceFiles.Add(sourceFile);
        }
    }
}
