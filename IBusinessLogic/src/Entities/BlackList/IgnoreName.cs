/*
 * Blacklist entry that holds a filename and rejects a null, empty or whitespace-only one when it
 * is constructed.
 */
using System;

namespace IBusinessLogic.Entities.BlackList
{
    public class IgnoreName : IBlackList
    {
        public IgnoreName(string filename)
        {
            if (string.IsNullOrWhiteSpace(filename))
            {
                throw new ArgumentException("The provided filename may not be empty");
            }

            BlacklistValue = filename;
        }

        /// <summary>
        /// Only the constructor assigns this, so it is never blank.
        /// </summary>
        public string BlacklistValue { get; private set; }
    }
}
