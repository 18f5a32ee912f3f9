using IBusinessLogic.Types;

namespace ExecutionLogic.DataModels
{
    /// <summary>
    /// The IO and hashing options of one verification.
    /// </summary>
    public class FileVerificationParameters
    {
        public FileVerificationParameters(long producerConsumerThreshold, int bufferSize, HashTypeEnum hashType)
        {
            BufferSize = bufferSize;
            HashType = hashType;
        }

        public int BufferSize { get; private set; }
        public HashTypeEnum HashType { get; private set; }
    }
}
