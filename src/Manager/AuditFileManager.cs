/*
 * Persists audit messages and the master list of exported chunk files as encrypted JSON envelopes
 * on disk, then reads, checks and validates them again. Each write serializes the data to JSON,
 * encrypts it, hashes the ciphertext and wraps both with schema and export metadata. Each read
 * parses the envelope, rejects newer schema versions or hash mismatches, and then decrypts; when
 * the file is not an envelope, it decrypts the whole file instead. ValidateFile walks a master
 * file and every data file it lists that is not yet imported, and returns the first failure as a
 * FileValidationResponse. The class keeps no state besides a shared encoding, and its public I/O
 * methods run on the thread pool through Task.Factory.StartNew, so failures surface as faulted
 * tasks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using GalraNo.AuditMessageRecovery.Common;
using GalraNo.AuditMessageRecovery.Contracts;
using GalraNo.AuditMessageRecovery.Models;
using GalraNo.Core.Cryptography;
using GalraNo.Core.Logging;

namespace GalraNo.AuditMessageRecovery.Manager
{
    public class AuditFileManager : IAuditFileManager
    {
        #region Private Fields
        /// <summary>
        /// Every write and every read uses this encoding, so envelopes round-trip in UTF-8; with no
        /// byte order mark, the file starts directly with the envelope JSON.
        /// </summary>
        private static readonly Encoding FileEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        #endregion Private Fields

        #region Public Methods
        /// <summary>
        /// Serializes the whole list as indented JSON before encryption, so the plaintext inside
        /// the envelope is readable once decrypted; a null list serializes to the JSON literal null
        /// and the log reports 0 messages.
        /// </summary>
        public Task ExportToFile(string fileFullPath, List<AuditMessage> auditMessages)
        {
            return Task.Factory.StartNew(() =>
            {
                var serializedMessage = JsonConvert.SerializeObject(auditMessages, Formatting.Indented);
                WriteEncryptedEnvelope(fileFullPath, serializedMessage);
                Logger.Info($"Exported {auditMessages?.Count ?? 0} message(s) to data file [{fileFullPath}].");
                return;
            });
        }

        /// <summary>
        /// Follows the same envelope path as ExportToFile, but for the master list of chunk
        /// entries; the log picks singular or plural, so a count of 1 reads "1 chunk entry" while
        /// 0, null or 3 read "entries".
        /// </summary>
        public Task SaveMasterFile(string masterFileFullPath, List<ExportFileInfo> masterFileInfo)
        {
            return Task.Factory.StartNew(() =>
            {
                var serializedMessage = JsonConvert.SerializeObject(masterFileInfo, Formatting.Indented);
                WriteEncryptedEnvelope(masterFileFullPath, serializedMessage);
                Logger.Info($"Saved master file [{masterFileFullPath}] with {masterFileInfo?.Count ?? 0} chunk entr{(masterFileInfo?.Count == 1 ? "y" : "ies")}.");
                return;
            });
        }

        /// <summary>
        /// Returns null when the decrypted JSON is the literal null; read, schema, integrity and
        /// decryption errors from ReadEncryptedEnvelope fault the returned task.
        /// </summary>
        public Task<List<AuditMessage>> ImportDataFile(string fullPath)
        {
            return Task.Factory.StartNew(() =>
            {
                return JsonConvert.DeserializeObject<List<AuditMessage>>(ReadEncryptedEnvelope(fullPath));
            });
        }

        /// <summary>
        /// Reads a master file through the same envelope checks as data files and yields its chunk
        /// entries without checking the files they name.
        /// </summary>
        public Task<List<ExportFileInfo>> GetMasterFileContent(string filePath)
        {
            return Task.Factory.StartNew(() =>
            {
                return JsonConvert.DeserializeObject<List<ExportFileInfo>>(ReadEncryptedEnvelope(filePath));
            });
        }

        #region Envelope helpers

        /// <summary>
        /// Encrypts the (already JSON-serialized) plaintext and writes it to disk as a
        /// <see cref="FileEnvelope"/> JSON object that carries ContentHash, SchemaVersion
        /// and export attribution alongside the EncryptedPayload.
        /// </summary>
        private static void WriteEncryptedEnvelope(string fileFullPath, string plainTextContent)
        {
            // The hash below is taken over this ciphertext rather than the plaintext, so a reader
            // can verify integrity before trying to decrypt.
            var encryptedPayload = NGEncrypt.EncryptAES(plainTextContent, NGEncrypt.sNG_PASSWORD_KEY);

            var envelope = new FileEnvelope
            {
                SchemaVersion = FileEnvelope.CurrentSchemaVersion,
                EncryptedPayload = encryptedPayload,
                ContentHash = ComputeHash(encryptedPayload),
                ExportMachineId = Environment.MachineName,
                ExportUsername = Environment.UserName,
                ExportedAtUtc = DateTime.UtcNow.ToString("O"),
                DotNetFrameworkVersion = GetDotNetFrameworkVersion()
            };

            // A bare file name gives an empty directory, and the file is then written relative to
            // the current directory; otherwise any missing folders are created so the write does
            // not fail on a new export path.
            var directory = Path.GetDirectoryName(fileFullPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var envelopeJson = JsonConvert.SerializeObject(envelope);
            // WriteAllText replaces any existing file at this path.
            File.WriteAllText(fileFullPath, envelopeJson, FileEncoding);
            Logger.Trace($"[ExportDebug] Exported to [{fileFullPath}] on machine [{envelope.ExportMachineId}] by user [{envelope.ExportUsername}] at [{envelope.ExportedAtUtc}]. Framework: {envelope.DotNetFrameworkVersion}");
        }

        /// <summary>
        /// Reads an encrypted envelope produced by <see cref="WriteEncryptedEnvelope"/> and
        /// returns the decrypted plaintext.
        ///
        /// If the file is not an envelope (for example a legacy raw-encrypted data file)
        /// the raw content is decrypted as-is. When the envelope declares a
        /// SchemaVersion this build does not understand, a
        /// <see cref="SchemaVersionMismatchException"/> is thrown. When the recorded hash
        /// does not match the recomputed hash, a <see cref="FileIntegrityException"/> is
        /// thrown instead of attempting to decrypt the content.
        /// </summary>
        private static string ReadEncryptedEnvelope(string fileFullPath)
        {
            var envelopeText = File.ReadAllText(fileFullPath, FileEncoding);
            // The preview takes at most the first 50 characters, so a shorter file is logged whole
            // instead of making Substring throw.
            Logger.Trace($"[ImportDebug] Reading file [{fileFullPath}], file size: {envelopeText.Length} bytes, first 50 chars: {envelopeText.Substring(0, Math.Min(50, envelopeText.Length))}");

            // Null means the text is not JSON; a JSON document without EncryptedPayload also takes
            // the raw branch below, because the payload check fails.
            var envelope = TryParseEnvelope(envelopeText);

            string encryptedPayload;
            if (envelope != null && !string.IsNullOrEmpty(envelope.EncryptedPayload))
            {
                Logger.Trace($"[ImportDebug] File is envelope format. Schema version: {envelope.SchemaVersion}, Payload length: {envelope.EncryptedPayload.Length}");
                
                // Log machine/user details for diagnostics
                if (!string.IsNullOrEmpty(envelope.ExportMachineId) || !string.IsNullOrEmpty(envelope.ExportUsername))
                {
                    var currentMachine = Environment.MachineName;
                    var currentUser = Environment.UserName;
                    // Names are compared ignoring case, so MACHINE and machine count as a match.
                    var machineMatch = string.Equals(envelope.ExportMachineId, currentMachine, StringComparison.OrdinalIgnoreCase);
                    var userMatch = string.Equals(envelope.ExportUsername, currentUser, StringComparison.OrdinalIgnoreCase);
                    
                    Logger.Info($"[ImportDebug] Envelope metadata - Exported: {envelope.ExportMachineId}\\{envelope.ExportUsername} at {envelope.ExportedAtUtc} (.NET {envelope.DotNetFrameworkVersion})");
                    Logger.Info($"[ImportDebug] Current context: {currentMachine}\\{currentUser}");
                    
                    // A mismatch is only logged; the import still goes on to the version and hash
                    // checks.
                    if (!machineMatch || !userMatch)
                    {
                        Logger.Warning($"[ImportDebug] Machine/user mismatch detected. Exported on {envelope.ExportMachineId}\\{envelope.ExportUsername}, importing on {currentMachine}\\{currentUser}. If machines differ, decryption may fail due to DPAPI context.");
                    }
                }
                
                // Only newer versions are refused; files at or below CurrentSchemaVersion pass, so
                // older envelopes stay readable.
                if (envelope.SchemaVersion > FileEnvelope.CurrentSchemaVersion)
                {
                    throw new SchemaVersionMismatchException(
                        $"File [{fileFullPath}] has schema version [{envelope.SchemaVersion}], " +
                        $"which is newer than the version [{FileEnvelope.CurrentSchemaVersion}] supported by this build.");
                }

                // Recomputed over the stored ciphertext with the same SHA-256 hex routine used at
                // write time; the comparison ignores case, so an uppercase recorded hash still
                // matches.
                var computedHash = ComputeHash(envelope.EncryptedPayload);
                Logger.Trace($"[ImportDebug] Hash check - Recorded: {envelope.ContentHash}, Computed: {computedHash}, Match: {string.Equals(computedHash, envelope.ContentHash, StringComparison.OrdinalIgnoreCase)}");
                
                // Checked before decryption so that altered or truncated content surfaces as
                // FileIntegrityException rather than as a decryption error.
                if (!string.Equals(computedHash, envelope.ContentHash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new FileIntegrityException(
                        $"Integrity check failed for file [{fileFullPath}]. Expected hash " +
                        $"[{envelope.ContentHash}] but computed [{computedHash}]. The file content may have been altered or corrupted during transfer.");
                }

                encryptedPayload = envelope.EncryptedPayload;
            }
            else
            {
                Logger.Info("[ImportDebug] File is legacy format (pre-envelope). Attempting direct decryption.");
                // Legacy files are treated as one encrypted string, with no hash or version check.
                encryptedPayload = envelopeText;
            }

            // Decryption errors are logged and then rethrown with a bare throw, so the original
            // exception type and stack reach the catch blocks in ValidateFile.
            try
            {
                var plaintext = NGEncrypt.DecryptAES(encryptedPayload, NGEncrypt.sNG_PASSWORD_KEY);
                Logger.Trace($"[ImportDebug] Decryption succeeded. Plaintext length: {plaintext.Length}");
                return plaintext;
            }
            catch (Exception ex)
            {
                Logger.Error($"[ImportDebug] Decryption failed with exception: {ex.GetType().Name}: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Attempts to deserialize the raw file content as a <see cref="FileEnvelope"/>.
        /// Returns null if the content is not valid JSON (for example a legacy
        /// raw-encrypted file).
        /// </summary>
        private static FileEnvelope TryParseEnvelope(string rawContent)
        {
            try
            {
                // Only JSON parse errors are turned into null; any other exception propagates to
                // the caller.
                return JsonConvert.DeserializeObject<FileEnvelope>(rawContent);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters, two per byte via
        /// x2; null is hashed as an empty string.
        /// </summary>
        private static string ComputeHash(string content)
        {
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(content ?? string.Empty));
                var hex = new StringBuilder(hashBytes.Length * 2);
                foreach (var b in hashBytes)
                {
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }

        /// <summary>
        /// Records the entry assembly's version string; a null entry assembly yields "Unknown", as
        /// does any exception, such as one from a null Version.
        /// </summary>
        private static string GetDotNetFrameworkVersion()
        {
            try
            {
                return System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version.ToString() ?? "Unknown";
            }
            catch
            {
                return "Unknown";
            }
        }

        #endregion Envelope helpers

        /// <summary>
        /// Builds an export file name from a queue path. The prefix is "outgoing" when the name
        /// contains DIRECT=OS: and "private" otherwise. Next comes the last backslash-separated
        /// segment in lower case, then the local time with hyphens in place of colons, which
        /// Windows forbids in file names. For example, FormatName:DIRECT=OS:srv\private$\Audit
        /// gives outgoing-audit-&lt;yyyy-MM-ddTHH-mm-ss&gt;.txt, and a name with no backslash uses
        /// the whole name.
        /// </summary>
        public string GetMessageFileName(string queueName)
        {
            string messageType = queueName.Contains("DIRECT=OS:") ? "outgoing" : "private";
            string[] arrTokens = queueName.Split('\\');
            return $"{messageType}-{arrTokens[arrTokens.Length-1].ToLower()}-{DateTime.Now:yyyy'-'MM'-'dd'T'HH'-'mm'-'ss}.txt";
        }
        
        /// <summary>
        /// Checks a master file and then its pending data files in a fixed order, returning at the
        /// first failure: extension, zero length, decrypt and parse of the master, empty list, all
        /// entries already imported, then each data file's presence and its decrypt and parse into
        /// List&lt;TModel&gt;. ValidFileType with IsValid true is returned only when every step
        /// passes.
        /// </summary>
        public Task<FileValidationResponse> ValidateFile<TModel>(string filePath, IProgress<TransferProgress> progress = null)
        {
            return Task.Factory.StartNew(() =>
            {
                // The first report has a total of 0 and no phase, because the number of data files
                // is unknown until the master is decrypted.
                progress?.Report(new TransferProgress(0, 0, "Validating master file...", null));

                Logger.Info($"Validating master file {Path.GetFileName(filePath)}");

                //check for correct file extension (e.g .txt)
                if (!Path.GetExtension(filePath).Equals(".txt", StringComparison.OrdinalIgnoreCase))
                {
                    return new FileValidationResponse()
                    {
                        IsValid = false,
                        ValidationResult = FileValidationResult.InvalidFileExtension
                    };
                }

                //check if file is empty
                var fileInfo = new FileInfo(filePath);

                // Length is the size in bytes on disk; a zero-byte file is rejected before any
                // decryption is attempted.
                if (fileInfo.Length == 0)
                {
                    return new FileValidationResponse()
                    {
                        IsValid = false,
                        ValidationResult = FileValidationResult.Empty
                    };
                }

                List<ExportFileInfo> exportFiles;
                // The specific catches must stay ahead of the general one, so schema and integrity
                // failures map to their own results instead of UnableToRead.
                try
                {
                    exportFiles = JsonConvert.DeserializeObject<List<ExportFileInfo>>(ReadEncryptedEnvelope(filePath));
                    
                    // A master that decrypts to null or to an empty list reports Empty, just like
                    // a zero-byte file.
                    if(exportFiles == null || exportFiles.Count == 0)
                    {
                        return new FileValidationResponse()
                        {
                            IsValid = false,
                            ValidationResult = FileValidationResult.Empty
                        };
                    }
                }
                catch (SchemaVersionMismatchException ex)
                {
                    Logger.Error($"Schema version mismatch while validating master file [{filePath}]: {ex}");
                    return new FileValidationResponse()
                    {
                        IsValid = false,
                        ValidationResult = FileValidationResult.SchemaVersionMismatch
                    };
                }
                catch (FileIntegrityException ex)
                {
                    Logger.Error($"Integrity check failed while validating master file [{filePath}]: {ex}");
                    return new FileValidationResponse()
                    {
                        IsValid = false,
                        ValidationResult = FileValidationResult.IntegrityCheckFailed
                    };
                }
                catch (Exception ex)
                {
                    Logger.Error($"Unable to read/decrypt master file [{filePath}]: {ex}");
                    return new FileValidationResponse()
                    {
                        IsValid = false,
                        ValidationResult = FileValidationResult.UnableToRead
                    };
                }

                // All returns true on an empty list, which is why the empty case is handled first.
                if (exportFiles.All(x => x.HasImported))
                {
                    return new FileValidationResponse()
                    {
                        IsValid = false,
                        ValidationResult = FileValidationResult.AlreadyImported
                    };
                }

                // Entries already marked imported are skipped, so a partly finished import
                // resumes: with 5 entries and 2 imported, 3 files are validated and the phase
                // reads "remaining data files".
                var filesToImport = exportFiles.Where(x => !x.HasImported).ToList();
                var alreadyImportedCount = exportFiles.Count - filesToImport.Count;
                var phaseLabel = alreadyImportedCount > 0 ? "remaining data files" : "data files";

                if (alreadyImportedCount > 0)
                {
                    Logger.Info($"Master file [{filePath}]: {alreadyImportedCount} of {exportFiles.Count} data file(s) already imported, validating the remaining {filesToImport.Count}.");
                }

                int validatedCount = 0;
                // Data files sit in a folder beside the master, named after it without the
                // extension, so D:\exports\batch.txt expects them under D:\exports\batch.
                var dataFilesDirectory = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath));

                foreach (var file in filesToImport)
                {
                    // Reported before each file with the count done so far; a second report after
                    // a successful check carries the incremented count and no message.
                    progress?.Report(new TransferProgress(validatedCount, filesToImport.Count, $"Validating data file {file.FileName}...", phaseLabel));

                    Logger.Info($"Validating data file {file.FileName}");

                    var filePart = Path.Combine(dataFilesDirectory, file.FileName);

                    if (!File.Exists(filePart))
                    {
                        Logger.Error($"Data file [{filePart}] referenced by master file [{filePath}] was not found.");
                        return new FileValidationResponse()
                        {
                            IsValid = false,
                            ValidationResult = FileValidationResult.MissingDataFile
                        };
                    }

                    try
                    {
                        // The result is discarded; all that matters here is whether the file
                        // decrypts and parses as List<TModel>.
                        JsonConvert.DeserializeObject<List<TModel>>(ReadEncryptedEnvelope(filePart));
                    }
                    catch (SchemaVersionMismatchException ex)
                    {
                        Logger.Error($"Schema version mismatch while validating data file [{filePart}]: {ex}");
                        return new FileValidationResponse()
                        {
                            IsValid = false,
                            ValidationResult = FileValidationResult.SchemaVersionMismatch
                        };
                    }
                    catch (FileIntegrityException ex)
                    {
                        Logger.Error($"Integrity check failed while validating data file [{filePart}]: {ex}");
                        return new FileValidationResponse()
                        {
                            IsValid = false,
                            ValidationResult = FileValidationResult.IntegrityCheckFailed
                        };
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Unable to read/decrypt data file [{filePart}]: {ex}");
                        return new FileValidationResponse()
                        {
                            IsValid = false,
                            ValidationResult = FileValidationResult.UnableToRead
                        };
                    }

                    progress?.Report(new TransferProgress(++validatedCount, filesToImport.Count, null, phaseLabel));
                }

                return new FileValidationResponse()
                {
                    IsValid = true,
                    ValidationResult = FileValidationResult.ValidFileType
                };
            });
        }

        /// <summary>
        /// Deletes depth-first: with recursive set to true, each subdirectory is emptied and
        /// removed before this directory's files. Directory.Delete here is the non-recursive form,
        /// which needs the directory to be empty.
        /// </summary>
        public void DeleteDirectory(string path, bool recursive)
        {
            if (recursive)
            {
                string[] subDirectoryPaths = Directory.GetDirectories(path);
                foreach (string subDirectoryPath in subDirectoryPaths)
                {
                    DeleteDirectory(subDirectoryPath, recursive);
                }
            }

            string[] filePaths = Directory.GetFiles(path);
            foreach (string filePath in filePaths)
            {
                FileAttributes attributes = File.GetAttributes(filePath);
                // Unset readonly flag (if applicable)
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    // XOR flips only the ReadOnly bit, and it runs only when that bit is set, so
                    // this clears it and keeps the other attributes; File.Delete fails on
                    // read-only files.
                    File.SetAttributes(filePath, attributes ^ FileAttributes.ReadOnly);
                }
                File.Delete(filePath);
            }
            Directory.Delete(path);
        }
        #endregion Public Methods
    }
}
