// Stands in for the MSMQ COM library's MSMQApplication and MSMQManagement classes, over the store
// on disk in QueueStore.cs. There is no COM here; the tool calls these directly.
using System.Linq;
using System.Messaging;

namespace MSMQ
{
    public class MSMQApplication
    {
        /// <summary>
        /// The format names of every queue in the store that holds messages.
        /// </summary>
        public object ActiveQueues => QueueStore.AllQueues()
            .Where(q => QueueStore.LookupIds(q.directory).Count > 0)
            .Select(q => (object)$"DIRECT=OS:{q.machine}\\private$\\{q.queueName}")
            .ToArray();
    }

    public class MSMQManagement
    {
        // The values of QUEUE_STATE in src/MSMQ: a local queue is a local connection, and an
        // outgoing queue here always waits to connect, since nothing is delivered.
        private const int LocalConnection = 0;
        private const int Waiting = 2;

        private string _directory;

        public void Init(ref object Machine, ref object PathName, ref object FormatName)
        {
            QueueStore.ParsePath((string)FormatName, out string machine, out string queueName);
            this.Machine = machine;
            _directory = QueueStore.QueueDirectory(machine, queueName);
        }

        public string Machine { get; private set; }

        public bool IsLocal => QueueStore.IsLocal(Machine);

        public int MessageCount => QueueStore.LookupIds(_directory).Count;

        public int State => IsLocal ? LocalConnection : Waiting;
    }
}
