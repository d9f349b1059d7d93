/*
 * Runs a Discord bot that logs every incoming message to the console. For each user message from a
 * non-bot author that starts with "!", it rereads test.txt and runs it as AliceScript with a
 * message constant. Script output and script errors are printed to the console through the
 * handlers registered before the client starts. The bot token is read from Token.txt.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Discord;
using Discord.Commands;
using Discord.Net.Rest;
using Discord.WebSocket;
using Microsoft.Extensions.DependencyInjection;
using AliceScript;

namespace Alice_in_Discord
{ 
    class Program
    {

        private DiscordSocketClient _client;
        public static CommandService _commands;
        public static IServiceProvider _services;

        static void Main(string[] args)
        => new Program().MainAsync().GetAwaiter().GetResult();

        public async Task MainAsync()
        {
            Interpreter.Instance.OnOutput += Print;

            ThrowErrorManager.HandleError = true;
            ThrowErrorManager.ThrowError += ThrowErrorManager_ThrowError;

            _client = new DiscordSocketClient(new DiscordSocketConfig
            {
                LogLevel = LogSeverity.Info,
                RestClientProvider = url => DefaultRestClientProvider.Instance(url.Replace("https://discord.com", Environment.GetEnvironmentVariable("DISCORD_LOCAL") ?? "https://discord.com"))
            });

            _client.Log += Log;

            _commands = new CommandService();
            _services = new ServiceCollection().BuildServiceProvider();

            _client.MessageReceived += CommandReceived;

            string token = File.ReadAllText("Token.txt");

            await _commands.AddModulesAsync(Assembly.GetEntryAssembly(), _services);

            await _client.LoginAsync(TokenType.Bot, token);
            await _client.StartAsync();

            // Never completes, so the process keeps running while events are handled.
            await Task.Delay(-1);
        }

        private async Task CommandReceived(SocketMessage messageParam)
        {
            var message = messageParam as SocketUserMessage;

            if (message == null) return;

            Console.WriteLine($"{message.Channel.Name} {message.Author.Username}:{message}");

            if (message.Author.IsBot) return;

            var context = new CommandContext(_client, message);

            // The script file is read fresh on each matching message, so edits take effect without
            // restarting, and the script runs synchronously inside the event handler.
            if (message.Content.StartsWith("!"))
            {
                var script = Alice.GetScript(File.ReadAllText("test.txt"));
                script.Consts.Add("message", new GetVarFunction(new Variable(new MessageObject(message))));
                script.Process();
            }
        }

        private Task Log(LogMessage message)
        {
            Console.WriteLine(message.ToString());
            return Task.CompletedTask;
        }

        private static void Print(object sender, OutputAvailableEventArgs e)
        {
            Console.Write(e.Output);
        }


        private static void ThrowErrorManager_ThrowError(object sender, ThrowErrorEventArgs e)
        {
            // An empty message prints nothing, while a null message still prints the error code
            // line.
            if (e.Message != "")
            {
                // The code is formatted as at least three lowercase hex digits, so 10 becomes 00a.
                var m = "エラー0x" + ((int)e.ErrorCode).ToString("x3") + ": ";
                if (!string.IsNullOrEmpty(e.Message)) m += e.Message;
                if (e.Script is not null) m += " " + e.Script.OriginalLineNumber.ToString() + "行 コード:" + e.Script.OriginalLine + " ファイル名:" + e.Script.Filename;
                m += "\r\n";
                Utils.PrintColor(m, ConsoleColor.Red);
            }
        }
    }
}
