/*
 * Channel subclass with no behaviour of its own; construction just forwards to the base.
 */
using System;

namespace HedgeConnect.PusherClient
{
    /// <summary>
    /// Pusher private channel
    /// </summary>
    public class PrivateChannel : Channel
    {
        /// <summary>
        /// Both arguments pass unchanged to the base constructor.
        /// </summary>
        public PrivateChannel(String channelName, Pusher pusher) : base(channelName, pusher)
        {

        }
    }
}
