/*
 * Tests of exporting queues to files and importing them back. A master file lists the data files,
 * and each entry records a run of messages, their indices and an imported flag. Every export goes
 * through the FileService the program resolves, into a fresh folder per call, and its data files
 * sit in a folder named after the master file without its extension. The tests check how messages
 * are split, that exported messages leave the queue, that a round trip keeps labels and bodies
 * byte for byte, which fault validation names for each kind of damage, the export file names, and
 * how count progress is offset.
 */
using GalraNo.AuditMessageRecovery.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using static GalraNo.AuditMessageRecovery.Tests.AuditQueues;

namespace GalraNo.AuditMessageRecovery.Tests
{
    public class FileTests
    {
        /// <summary>
        /// Exports the queue as HomeViewModel.ExportToFile does, into a new folder; returns the
        /// master file's path.
        /// </summary>
        private static async Task<string> Export(ViewModels.AuditQueueViewModel queue, int maxMessagesPerFile, int count)
        {
            // A new GUID folder for each call keeps each export's master and data files apart from
            // those of other tests.
            string folder = Path.Combine(Root, "exports", Guid.NewGuid().ToString("N"));
            string masterFile = Path.Combine(folder, FileService.GetMessageFileName(queue.QueueName));
            await FileService.ExportToFile(masterFile, queue, maxMessagesPerFile, count);
            return masterFile;
        }

        [Fact]
        public async Task ExportWritesIndexedDataFilesAndEmptiesTheQueue()
        {
            string queueName = CreatePrivate();
            Send(PrivateFormatName(queueName), 7);

            // Three per file over seven messages gives files of 3, 3 and 1; int.MaxValue as the
            // count exports everything.
            string masterFile = await Export(await Private(queueName), 3, int.MaxValue);

            var entries = await FileService.LoadMasterFile(masterFile);
            string name = Path.GetFileNameWithoutExtension(masterFile);
            // Data files are named after the master file with _1, _2, ... appended, and live in a
            // folder of that name beside it.
            Assert.Equal(new[] { name + "_1.data", name + "_2.data", name + "_3.data" }, entries.Select(e => e.FileName));
            Assert.All(entries, e => Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(masterFile), name, e.FileName))));
            Assert.Equal(new[] { 3, 3, 1 }, entries.Select(e => e.MessageCount));
            // StartIndex and EndIndex are zero-based and inclusive: messages 0 to 2, 3 to 5, and 6
            // alone.
            Assert.Equal(new[] { 0, 3, 6 }, entries.Select(e => e.StartIndex));
            Assert.Equal(new[] { 2, 5, 6 }, entries.Select(e => e.EndIndex));
            Assert.DoesNotContain(entries, e => e.HasImported);
            Assert.Empty(Contents(PrivateFormatName(queueName)));
        }

        [Fact]
        public async Task ALimitedExportLeavesTheRestInTheQueue()
        {
            string queueName = CreatePrivate();
            Send(PrivateFormatName(queueName), 7);

            // A count of 4 stops after m3: the first file takes 3, the second 1, and m4 to m6 stay
            // in the queue in order.
            string masterFile = await Export(await Private(queueName), 3, 4);

            Assert.Equal(new[] { 3, 1 }, (await FileService.LoadMasterFile(masterFile)).Select(e => e.MessageCount));
            Assert.Equal(new[] { "m4", "m5", "m6" }, Contents(PrivateFormatName(queueName)).Select(m => m.label));
        }

        [Fact]
        public async Task AnOutgoingQueueExports()
        {
            // The random uppercase name is not this machine's, so the send lands in an outgoing
            // queue that only this test uses.
            string remote = "EXPORT" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
            string formatName = $"FormatName:DIRECT=OS:{remote}\\private$\\x.auditmessaging";
            Send(formatName, 2);
            var queue = (await MessagingService.GetAuditOutgoingQueues()).Single(q => q.MachineName == remote);

            string masterFile = await Export(queue, 5000, queue.MessageCount);

            // Outgoing exports are named with the outgoing- prefix followed by the queue name
            // after private$.
            Assert.StartsWith("outgoing-x.auditmessaging-", Path.GetFileName(masterFile));
            Assert.Equal(2, (await FileService.LoadMasterFile(masterFile)).Single().MessageCount);
            Assert.Empty(Contents(formatName));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task ImportBringsEveryDataFileIntoThePrivateQueueOnce(bool json)
        {
            string source = CreatePrivate();
            string destination = CreatePrivate(".auditmessaging.failedqueue");
            var sent = Send(PrivateFormatName(source), 5, json);
            // Taken before the export, which empties the source, so the round trip can be compared
            // byte for byte.
            var original = Contents(PrivateFormatName(source));
            // Two per file makes three data files for five messages: 2, 2 and 1.
            string masterFile = await Export(await Private(source), 2, int.MaxValue);

            Assert.True((await FileService.ValidateAuditMessageFile(masterFile)).IsValid);
            var masterEntries = await FileService.LoadMasterFile(masterFile);
            // Each file is imported, then flagged in the master file, which is saved after every
            // file. Once every entry is flagged, validation must report AlreadyImported.
            foreach (var file in masterEntries)
            {
                var messages = await FileService.ImportDataFile(masterFile, file.FileName);
                await MessagingService.ImportMessagesToQueue(messages, destination, Path.GetFileName(masterFile));
                file.HasImported = true;
                await FileService.SaveMasterFile(masterFile, masterEntries);
            }

            var imported = Contents(PrivateFormatName(destination));
            Assert.Equal(original.Select(m => m.label), imported.Select(m => m.label));
            Assert.Equal(original.Select(m => m.body), imported.Select(m => m.body));
            // With a page size of 10, the last message on page 1 is the fifth one sent, so its
            // detail must decode to the event in sent[4].
            var last = (await MessagingService.GetPrivateQueueAuditMessagesPaginated(await Private(destination), 1, 10)).Messages.Last();
            Assert.Equal(sent[4].EventId, (await MessagingService.GetPrivateQueueAuditMessageDetail(destination, last.MessageId, last.LookupId)).EventId);
            Assert.All(await FileService.LoadMasterFile(masterFile), e => Assert.True(e.HasImported));
            Assert.Equal(FileValidationResult.AlreadyImported, (await FileService.ValidateAuditMessageFile(masterFile)).ValidationResult);
        }

        [Theory]
        [InlineData("wrong extension", FileValidationResult.InvalidFileExtension)]
        [InlineData("empty file", FileValidationResult.Empty)]
        [InlineData("missing data file", FileValidationResult.MissingDataFile)]
        [InlineData("changed payload", FileValidationResult.IntegrityCheckFailed)]
        [InlineData("newer schema", FileValidationResult.SchemaVersionMismatch)]
        [InlineData("unreadable content", FileValidationResult.UnableToRead)]
        public async Task ValidationNamesTheFault(string fault, FileValidationResult expected)
        {
            string queueName = CreatePrivate();
            Send(PrivateFormatName(queueName), 2);
            // One message per file gives two data files, so the second can be damaged while the
            // first stays intact.
            string masterFile = await Export(await Private(queueName), 1, int.MaxValue);
            string secondDataFile = Path.Combine(Path.ChangeExtension(masterFile, null), Path.GetFileNameWithoutExtension(masterFile) + "_2.data");

            switch (fault)
            {
                case "wrong extension":
                    // The first argument is read before the assignment, so the original is copied
                    // to a .csv file and masterFile then names the copy, which is what gets
                    // validated.
                    File.Copy(masterFile, masterFile = Path.ChangeExtension(masterFile, ".csv"));
                    break;
                case "empty file":
                    File.WriteAllText(masterFile, string.Empty);
                    break;
                case "missing data file":
                    File.Delete(secondDataFile);
                    break;
                case "changed payload":
                    // Prefixing a character changes the encrypted payload without breaking the
                    // JSON, so only the integrity check can catch it.
                    ChangeEnvelope(secondDataFile, envelope => envelope["EncryptedPayload"] = "A" + envelope["EncryptedPayload"]);
                    break;
                case "newer schema":
                    // A schema version one above the current one must be refused rather than read.
                    ChangeEnvelope(secondDataFile, envelope => envelope["SchemaVersion"] = FileEnvelope.CurrentSchemaVersion + 1);
                    break;
                case "unreadable content":
                    // Text that is not an export, unlike an empty file, must give UnableToRead.
                    File.WriteAllText(masterFile, "not an export");
                    break;
            }

            var response = await FileService.ValidateAuditMessageFile(masterFile);

            Assert.False(response.IsValid);
            Assert.Equal(expected, response.ValidationResult);
        }

        /// <summary>
        /// Data files are JSON envelopes: the change is applied to the parsed object and the whole
        /// file is written back.
        /// </summary>
        private static void ChangeEnvelope(string path, Action<JObject> change)
        {
            var envelope = JObject.Parse(File.ReadAllText(path));
            change(envelope);
            File.WriteAllText(path, envelope.ToString());
        }

        [Fact]
        public void ExportFileNamesTellOutgoingFromPrivateQueues()
        {
            // The prefix tells outgoing queues (DIRECT=OS: names) from private ones; the queue
            // part is lowercased, and the timestamp uses dashes in place of colons.
            Assert.Matches(@"^outgoing-sales\.auditmessaging-\d{4}-\d{2}-\d{2}T\d{2}-\d{2}-\d{2}\.txt$",
                FileService.GetMessageFileName("DIRECT=OS:HOST\\private$\\Sales.AuditMessaging"));
            Assert.Matches(@"^private-sales\.auditmessaging\.failedqueue-\d{4}-\d{2}-\d{2}T\d{2}-\d{2}-\d{2}\.txt$",
                FileService.GetMessageFileName("private$\\sales.auditmessaging.failedqueue"));
        }

        [Fact]
        public void CountProgressIsOffsetIntoTheWholeTransfer()
        {
            var reports = new List<TransferProgress>();
            IProgress<TransferProgress> progress = new Progress(reports.Add);

            // ForCount offsets a report of 30 within a batch starting at 500, giving 530 of 2000.
            progress.ForCount(500, 2000).Report(30);

            Assert.Equal((530, 2000), (reports.Single().Processed, reports.Single().Total));
            // A null progress stays null, so callers can pass it on without checking it first.
            Assert.Null(((IProgress<TransferProgress>)null).ForCount(500, 2000));
        }

        /// <summary>
        /// Reports reach the list synchronously, unlike System.Progress&lt;T&gt;, which may post
        /// them through a captured SynchronizationContext and so deliver them after the assertion.
        /// </summary>
        private class Progress(Action<TransferProgress> report) : IProgress<TransferProgress>
        {
            public void Report(TransferProgress value) => report(value);
        }
    }
}
