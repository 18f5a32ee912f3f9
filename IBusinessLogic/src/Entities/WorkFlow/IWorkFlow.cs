/*
 * Describes the steps of a transfer as option sets fixed when they are constructed. Every step
 * carries a HashType; the copy step adds a blacklist, the disk-label-folder flag and a folder
 * structure, and the verification step has only the hash type.
 */
using System.Collections.Generic;
using IBusinessLogic.Entities.BlackList;
using IBusinessLogic.Types;

namespace IBusinessLogic.Entities.WorkFlow
{
    /// <summary>
    /// One step of a transfer and its options.
    /// </summary>
    public interface IWorkFlow
    {
        HashTypeEnum HashType { get; }
    }

    public class WorkFlowCopy : IWorkFlow
    {
        public WorkFlowCopy(HashTypeEnum hashType, IReadOnlyList<IBlackList> blackListFilter, bool createDiskLabelFolder, List<string> folderStructure)
        {
            HashType = hashType;
            BlackListFilter = blackListFilter;
            CreateDiskLabelFolder = createDiskLabelFolder;
            // The lists are kept by reference, so later changes the caller makes to its list show
            // through these properties.
            FolderStructure = folderStructure;
        }

        public HashTypeEnum HashType { get; private set; }
        public IReadOnlyList<IBlackList> BlackListFilter { get; private set; }
        public bool CreateDiskLabelFolder { get; private set; }
        public List<string> FolderStructure { get; private set; }
    }

    public class WorkFlowVerification : IWorkFlow
    {
        public WorkFlowVerification(HashTypeEnum hashType)
        {
            HashType = hashType;
        }

        public HashTypeEnum HashType { get; private set; }
    }
}
