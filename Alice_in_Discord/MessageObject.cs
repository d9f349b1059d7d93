/*
 * Wraps a received Discord user message as an AliceScript object whose properties are snapshots
 * taken at construction, so later changes to the message are not seen.
 */
using AliceScript;
using Discord.WebSocket;

namespace Alice_in_Discord
{
    class MessageObject : ObjectBase
    {
        public MessageObject(SocketUserMessage message) : base("")
        {
            Name = "Message";

            Properties.Add("IsTTS", new PersonalityProperty(new Variable(message.IsTTS)));
            Properties.Add("IsPinned", new PersonalityProperty(new Variable(message.IsPinned)));
            Properties.Add("IsSuppressed", new PersonalityProperty(new Variable(message.IsSuppressed)));
            Properties.Add("MentionedEveryone", new PersonalityProperty(new Variable(message.MentionedEveryone)));
            Properties.Add("Content", new PersonalityProperty(new Variable(message.Content)));
            // Scripts reach the channel's Send function through this nested object.
            Properties.Add("Channel", new PersonalityProperty(new Variable(new ChannelObject(message.Channel))));
        }
    }
}
