// Stands in for Message Queuing (MSMQ), which does not run here: the store on disk that the
// System.Messaging and MSMQ COM stand-ins share. <root>/<MACHINE>/private$/<queue>/ is one queue;
// the root comes from MSMQ_STANDIN_ROOT, else a folder under the local application data. The
// folder of this machine holds its private queues; the folder of any other machine holds the
// outgoing queue of messages addressed to that machine's queue, which are never delivered.
// Each message is one file named by its lookup id; "last-lookup-id" holds the highest id given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.Messaging
{
    internal static class QueueStore
    {
        private const string MessageExtension = ".msg";
        private const string LastLookupIdFile = "last-lookup-id";

        public static string Root
        {
            get
            {
                var root = Environment.GetEnvironmentVariable("MSMQ_STANDIN_ROOT");
                return string.IsNullOrEmpty(root)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MsmqStandIn")
                    : root;
            }
        }

        public static string LocalMachine => Environment.MachineName.ToUpperInvariant();

        public static string MachineFolderName(string machine)
        {
            return machine == "." ? LocalMachine : machine.ToUpperInvariant();
        }

        public static bool IsLocal(string machine) => MachineFolderName(machine) == LocalMachine;

        /// <summary>
        /// Splits "FormatName:DIRECT=OS:machine\private$\queue" or ".\private$\queue".
        /// </summary>
        public static void ParsePath(string path, out string machine, out string queueName)
        {
            const string direct = "DIRECT=OS:";
            int directAt = path.IndexOf(direct, StringComparison.OrdinalIgnoreCase);
            var pathName = directAt >= 0 ? path.Substring(directAt + direct.Length) : path;
            var parts = pathName.Split(new[] { '\\' }, 3);
            if (parts.Length != 3 || !parts[1].Equals("private$", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"Not a private queue path: [{path}].", nameof(path));
            }

            machine = MachineFolderName(parts[0]);
            queueName = parts[2];
        }

        public static string QueueDirectory(string machine, string queueName)
        {
            return Path.Combine(Root, MachineFolderName(machine), "private$", queueName);
        }

        public static IEnumerable<(string machine, string queueName, string directory)> AllQueues()
        {
            if (!Directory.Exists(Root))
            {
                yield break;
            }

            foreach (var machineDirectory in Directory.GetDirectories(Root))
            {
                var privateDirectory = Path.Combine(machineDirectory, "private$");
                if (!Directory.Exists(privateDirectory))
                {
                    continue;
                }

                foreach (var queueDirectory in Directory.GetDirectories(privateDirectory).OrderBy(d => d, StringComparer.Ordinal))
                {
                    yield return (Path.GetFileName(machineDirectory), Path.GetFileName(queueDirectory), queueDirectory);
                }
            }
        }

        /// <summary>
        /// The lookup ids of the messages now in the queue, in order.
        /// </summary>
        public static List<long> LookupIds(string directory)
        {
            EnsureExists(directory);

            var ids = new List<long>();
            foreach (var file in Directory.GetFiles(directory, "*" + MessageExtension))
            {
                if (long.TryParse(Path.GetFileNameWithoutExtension(file), out long id))
                {
                    ids.Add(id);
                }
            }

            ids.Sort();
            return ids;
        }

        public static void EnsureExists(string directory)
        {
            if (!Directory.Exists(directory))
            {
                throw new MessageQueueException(MessageQueueErrorCode.QueueNotFound);
            }
        }

        public static Message Read(string directory, long lookupId)
        {
            try
            {
                using (var reader = new BinaryReader(File.OpenRead(MessagePath(directory, lookupId))))
                {
                    var message = new Message
                    {
                        Id = reader.ReadString(),
                        LookupId = lookupId,
                        Label = reader.ReadString(),
                        BodyType = reader.ReadInt32(),
                        Extension = reader.ReadBytes(reader.ReadInt32())
                    };
                    message.BodyStream = new MemoryStream(reader.ReadBytes(reader.ReadInt32()));
                    return message;
                }
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException)
            {
                return null;
            }
        }

        public static bool Delete(string directory, long lookupId)
        {
            using (Lock(directory))
            {
                var path = MessagePath(directory, lookupId);
                if (!File.Exists(path))
                {
                    return false;
                }

                File.Delete(path);
                return true;
            }
        }

        /// <summary>
        /// Stores the message under the next lookup id, written to a temporary file and renamed so
        /// that readers never see half a message.
        /// </summary>
        public static void Write(string directory, Message message, byte[] body)
        {
            using (Lock(directory))
            {
                var counterPath = Path.Combine(directory, LastLookupIdFile);
                long lookupId = (File.Exists(counterPath) ? long.Parse(File.ReadAllText(counterPath)) : 0) + 1;
                File.WriteAllText(counterPath, lookupId.ToString());

                var temporaryPath = Path.Combine(directory, lookupId + ".tmp");
                using (var writer = new BinaryWriter(File.Create(temporaryPath)))
                {
                    writer.Write($"{Guid.NewGuid()}\\{lookupId}");
                    writer.Write(message.Label ?? string.Empty);
                    writer.Write(message.BodyType);
                    writer.Write(message.Extension.Length);
                    writer.Write(message.Extension);
                    writer.Write(body.Length);
                    writer.Write(body);
                }

                File.Move(temporaryPath, MessagePath(directory, lookupId));
            }
        }

        private static string MessagePath(string directory, long lookupId)
        {
            return Path.Combine(directory, lookupId.ToString("D19") + MessageExtension);
        }

        /// <summary>
        /// A lock file held open without sharing keeps other processes out of the queue.
        /// </summary>
        private static IDisposable Lock(string directory)
        {
            var lockPath = Path.Combine(directory, ".lock");
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (attempt < 200)
                {
                    Thread.Sleep(10);
                }
            }
        }
    }
}
