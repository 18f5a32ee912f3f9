using System;

namespace HedgeConnect.PusherClient
{
    /// <summary>
    /// A named channel on a Pusher connection.
    /// </summary>
    public class Channel
    {
        public String Name { get; private set; }
        public Pusher Pusher { get; private set; }

        public Channel(String channelName, Pusher pusher)
        {
            Name = channelName;
            Pusher = pusher;
        }
    }
}
