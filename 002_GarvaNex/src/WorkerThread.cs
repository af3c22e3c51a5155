using System.ComponentModel;

namespace GarvaNex
{
    /// <summary>
    /// A print worker and the queue it is printing.
    /// </summary>
    public class WorkerThread : BackgroundWorker
    {
        public CodaStampa coda;
    }
}
