/*
 * Immutable description of one file to verify: its path and extension, plus the size, hash text
 * and hash type recorded when it was copied, which CreateVerificationQueue supplies.
 */
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Types;

namespace ExecutionLogic.Process
{
    public class ProcessVerify : IProcess
    {
        public string FileName { get; }
        public string Extension { get; }
        public long ExpectedFileSize { get; }
        public string ExpectedHash { get; }
        public HashTypeEnum HashType { get; }

        public ProcessVerify(string fileName, string extension, long expectedFileSize, string expectedHash, HashTypeEnum hashType)
        {
            FileName = fileName;
            Extension = extension;
            ExpectedFileSize = expectedFileSize;
            ExpectedHash = expectedHash;
            HashType = hashType;
        }
    }
}
