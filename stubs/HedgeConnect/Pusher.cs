// Stand-in for the pairing service's client connection (the service can't be had here): a plain class, since
// nothing is called on it.
namespace HedgeConnect.PusherClient
{
    public class Pusher
    {
    }
}
