/*
 * Helpers for the verification step. They build the queue of files to verify from copy results,
 * read the IO settings, and choose and drive hash algorithms. They also turn the per-file thread
 * results into success or failure records. Exceptions are classified by their innermost cause into
 * verification failure reasons.
 */
using EventLogging;
using ExecutionLogging;
using IBusinessLogic;
using HedgeSettings;
using IBusinessLogic.Entities;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.WorkFlow;
using IBusinessLogic.Types;
using LongPath;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Utilities.FileSystem;

namespace ExecutionLogic.Process
{
    public static class VerificationLogic
    {
        private static readonly log4net.ILog m_Logger =
            log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Maps the workflow hash type to a fresh HashAlgorithm instance; the caller owns and must
        /// dispose it. UNKNOWN throws, and any value not listed falls back to MD5.
        /// </summary>
        public static HashAlgorithm GetHashAlgoritm(HashTypeEnum hashType)
        {
            switch (hashType)
            {
                case HashTypeEnum.UNKNOWN:
                    throw new Exception();
                case HashTypeEnum.MD5:
                    return MD5.Create();
                case HashTypeEnum.SHA1:
                    return SHA1.Create();
                case HashTypeEnum.XXH64:
                    return xxHash.XXHash64.Create();
                default:
                    return MD5.Create();
            }
        }

        /// <summary>
        /// Feeds one block to the algorithm and returns the byte count from TransformBlock. On the
        /// final block the data is ignored and an empty final transform completes the hash,
        /// returning 0, so all real data must already have gone through non-final calls.
        /// </summary>
        public static int CalculateHash(HashAlgorithm algorithm, byte[] dataBuffer, int bytesRead, bool finalBlock)
        {
            if (finalBlock)
            {
                algorithm.TransformFinalBlock(dataBuffer, 0, 0);
                return 0;
            }
            else
                return algorithm.TransformBlock(dataBuffer, 0, bytesRead, null, 0);
        }

        /// <summary>
        /// Slot 0 is the reader's file result and slot 1 the hash result. A file failure with an
        /// exception is classified by GetFailureReasonByException; one without, such as a size
        /// mismatch, becomes VERIFICATIONFAILED. Returns null when slot 0 is not a file result.
        /// </summary>
        public static IProcessResult ProcessIThreadProcessResult(IThreadProcessResult[] processWithResults)
        {
            IProcessResult res = null;
            var message = string.Empty;
            
            if (processWithResults[0] as FileProcessResult != null)
            {
                if (processWithResults[0] as FileProcessFailure != null)
                {
                    var fileProcessResult = processWithResults[0] as FileProcessFailure;
                    if (fileProcessResult.Exception != null)
                        res = new VerificationResultFailure(GetFailureReasonByException(fileProcessResult.Exception, out message), message)
                        {
                            Source = fileProcessResult.Target,
                            Extension = fileProcessResult.Extension,
                            BytesProcessed = fileProcessResult.BytesProcessed
                        };
                    else
                        res = new VerificationResultFailure(VerificationFailureReason.VERIFICATIONFAILED, fileProcessResult.Message)
                        {
                            Source = fileProcessResult.Target,
                            Extension = fileProcessResult.Extension,
                            BytesProcessed = fileProcessResult.BytesProcessed
                        };
                }
                else
                {
                    // On success only Source and the computed Hash are set; the hash is not
                    // compared with an expected value here.
                    var fileResult = processWithResults[0] as FileProcessSucces;

                    // A hash failure is reported as VERIFICATIONFAILED, keeping whatever partial
                    // hash the hash thread stored (empty by default).
                    if (processWithResults[1] as HashProcessFailure != null)
                    {
                        var hashFailure = processWithResults[1] as HashProcessFailure;

                        res = new VerificationResultFailure(VerificationFailureReason.VERIFICATIONFAILED, hashFailure.Message)
                        {
                            Source = fileResult.Target,
                            Extension = fileResult.Extension,
                            BytesProcessed = fileResult.BytesProcessed,
                            Hash = hashFailure.Hash
                        };
                    }
                    else
                        res = new VerificationResultSucces()
                        {
                            Source = fileResult.Target,
                            Hash = (processWithResults[1] as HashProcessSucces).Hash
                        };
                } 
            }

            return res;
        }

        /// <summary>
        /// Classifies by the innermost exception only, so wrappers such as AggregateException do
        /// not hide the real cause. Null gives OTHER with an empty message.
        /// </summary>
        public static VerificationFailureReason GetFailureReasonByException(Exception exceptionTree, out string message)
        {
            // Assigned first because it is an out parameter and the null case returns early.
            message = string.Empty;

            if (exceptionTree == null)
                return VerificationFailureReason.OTHER;

            Exception current = exceptionTree;

            while (current.InnerException != null)
                current = current.InnerException;

            // FileNotFoundException is tested before IOException because it derives from it and
            // would otherwise fall into the generic IO branch.
            if (current is OperationCanceledException)
            {
                message = current.Message;
                return VerificationFailureReason.CANCELED;
            }
            else if (current is System.IO.FileNotFoundException)
            {
                message = current.Message;
                return VerificationFailureReason.FILENOTFOUND;
            }
            else if (current is System.IO.IOException)
            {
                // Keeps the low 16 bits of HResult, where a Win32 error code sits; an HResult of
                // 0x80070020 gives 32.
                long hResult = current.HResult & 0xFFFF;

                message = string.Format("Error {0}: {1}", hResult, current.Message);

                // Order matters: code 2 with a "Could not find file" message is FILENOTFOUND,
                // while any other code 2 reaches the list below and becomes DEVICENOTREADY.
                if (hResult == 32)
                    return VerificationFailureReason.PERMISSIONDENIED;
                else if (hResult == 2 && current.Message.StartsWith("Could not find file"))
                    return VerificationFailureReason.FILENOTFOUND;
                // error code 1392 - The file or directory is corrupted and unreadable.
                else if (hResult == 1392)
                    return VerificationFailureReason.CORRUPTED;
                else if (new long[] { 2, 3, 21, 34, 1006, 53, 64, 55, 1117 }.Contains(hResult))
                    return VerificationFailureReason.DEVICENOTREADY;
                else
                    return VerificationFailureReason.IOERROR;
            }
            else
            {
                message = current.Message;
                return VerificationFailureReason.OTHER;
            }
        }

        public static DataModels.FileVerificationParameters GetCurrentFileVerificationParameters(IWorkFlow workflow)
        {
            // Both values come from the IOParameters settings group; only the hash type comes from
            // the workflow.
            var defaultProducerConsumerThreshhold = SettingProvider.Instance.GetSetting("IOParameters").GetValue<long>("ProducerConsumerThreshold");
            var defaultBufferSize = SettingProvider.Instance.GetSetting("IOParameters").GetValue<int>("BufferSize");
            var destinationHashEnum = workflow.HashType;

            return new DataModels.FileVerificationParameters(defaultProducerConsumerThreshhold, defaultBufferSize, destinationHashEnum);
        }

        /// <summary>
        /// Queues one ProcessVerify per file actually copied. Each uses the destination path, the
        /// copied byte count as the expected size and HashRead as the expected hash, and
        /// totalSizeToVerify sums those byte counts. Skipped copies and failures are left out, and
        /// an empty list gives an empty queue with size 0.
        /// </summary>
        public static Queue<IProcess> CreateVerificationQueue(List<IProcessResult> processResultList, WorkFlowVerification workFlowVerification, out long totalSizeToVerify)
        {
            GetCurrentFileVerificationParameters(workFlowVerification);

            totalSizeToVerify = 0;

            var queue = new Queue<IProcess>();

            foreach (var processResult in processResultList)
            {
                // Skipped is tested first because it derives from CopyFileResultSucces.
                if (!(processResult as CopyFileResultSkipped != null) && processResult as CopyFileResultSucces != null)
                {
                    var copyFileSuccesResult = processResult as CopyFileResultSucces;
                    totalSizeToVerify += copyFileSuccesResult.BytesProcessed;

                    queue.Enqueue(new ProcessVerify(copyFileSuccesResult.Destination, copyFileSuccesResult.Extension, copyFileSuccesResult.BytesProcessed, copyFileSuccesResult.HashRead, copyFileSuccesResult.HashType));
                }
            }

            return queue;
        }
    }
}
