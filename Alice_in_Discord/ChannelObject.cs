/*
 * Exposes a Discord channel to AliceScript as an object with read-only Name and Id, copied at
 * construction, and a Send function that posts text through the stored channel.
 */
using AliceScript;
using Discord.WebSocket;

namespace Alice_in_Discord
{
    class ChannelObject : ObjectBase
    {
        private ISocketMessageChannel Channel { get; set; }

        public ChannelObject(ISocketMessageChannel channel) : base("")
        {
            Name = "Channel";
            Channel = channel;

            Properties.Add("Name", new PersonalityProperty(new Variable(channel.Name)));
            Properties.Add("Id", new PersonalityProperty(new Variable(channel.Id)));

            Functions.Add("Send", new SendFunc(this));
        }

        private class SendFunc : FunctionBase
        {
            ChannelObject Host;
            public SendFunc(ChannelObject host)
            {
                Name = "Send";
                Host = host;
                MinimumArgCounts = 1;
                Run += SendFunc_Run;
            }

            private void SendFunc_Run(object sender, FunctionBaseEventArgs e)
            {
                // The first argument is the message text, and an optional second argument (false
                // when absent) is the text-to-speech flag.
                Host.Channel.SendMessageAsync(e.Args[0].AsString(), Utils.GetSafeBool(e.Args, 1, false));
            }
        }
    }
}
