/*
 * Carries one source file's path together with the workers and notifications attached to it.
 */
using AppBackend.Interfaces;
using System.Collections.Generic;

namespace AppBackend
{
    public class SourceFile : ISourceFile
    {
        public string FilePath { get; set; }
        public IEnumerable<ISourceDataWorker> Workers { get; set; }
        public IEnumerable<INotification> Notifications { get; set; }
    }
}
