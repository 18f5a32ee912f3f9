using System.Collections.Generic;
using HedgeSettings;
using IBusinessLogic.Entities.BlackList;
using IBusinessLogic.Types;

namespace IBusinessLogic.Entities.WorkFlow
{
    public static class WorkFlowProvider
    {
        /// <summary>
        /// A copy with the hash type of the Hashing setting into a folder named after the source, leaving out the
        /// operating systems' metadata entries; then a verification when the Hashing setting's Verification is on.
        /// </summary>
        public static IReadOnlyList<IWorkFlow> GetDefaultWorkFlows()
        {
            var hashing = SettingProvider.Instance.GetSetting("Hashing");
            var hashType = (HashTypeEnum)hashing.GetValue<HedgeSettings.Interfaces.HashTypeEnum>("HashType");
            var blackList = new List<IBlackList>
            {
                new IgnoreName("$RECYCLE.BIN"),
                new IgnoreName("System Volume Information"),
                new WildCard(".DS_Store"),
                new WildCard("Thumbs.db")
            };

            var workFlows = new List<IWorkFlow> { new WorkFlowCopy(hashType, blackList, true, new List<string>()) };
            if (hashing.GetValue<bool>("Verification"))
            {
                workFlows.Add(new WorkFlowVerification(hashType));
            }

            return workFlows;
        }
    }
}
