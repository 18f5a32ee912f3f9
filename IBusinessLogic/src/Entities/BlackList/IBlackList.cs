/*
 * Contract for blacklist entries, each exposing one read-only string value.
 */
namespace IBusinessLogic.Entities.BlackList
{
    public interface IBlackList
    {
        string BlacklistValue { get; }
    }
}
