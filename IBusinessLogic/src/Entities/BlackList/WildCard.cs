using System;

namespace IBusinessLogic.Entities.BlackList
{
    /// <summary>
    /// Blacklists every path that ends with the value, such as a file name.
    /// </summary>
    public class WildCard : IBlackList
    {
        public WildCard(string ending)
        {
            if (string.IsNullOrWhiteSpace(ending))
            {
                throw new ArgumentException("The provided ending may not be empty");
            }

            BlacklistValue = ending;
        }

        public string BlacklistValue { get; private set; }
    }
}
