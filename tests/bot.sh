#!/usr/bin/env bash
# The bot's jobs, run against the Discord stand-in.
set -eu
root=$PWD
dotnet build stubs/discord
dotnet build Alice_in_Discord
cd "$(mktemp -d)"
printf %s MQ.fake00.local-discord-stand-in-token-not-a-real-secret-000 > Token.txt
cp "$root/Alice_in_Discord/test.txt" .
mkfifo in
dotnet "$root/stubs/discord/bin/Debug/net10.0/Discord.dll" < in > stub.log &
stub=$!
exec 3> in
trap 'kill $stub ${bot:-}' EXIT
expect() {
    for i in $(seq 100); do grep -q -- "$2" "$1" && return; sleep 0.2; done
    cat "$1"; exit 1
}
send() { printf "$1" > test.txt; echo ! >&3; }
expect stub.log listening
DISCORD_LOCAL=http://127.0.0.1:5005 dotnet "$root/Alice_in_Discord/bin/Debug/net10.0/Alice_in_Discord.dll" > bot.log &
bot=$!
expect bot.log Ready
echo plain >&3
echo '!hello' >&3
expect bot.log '@user user:plain'
expect stub.log 'bot: !hello'
expect bot.log '^!hello'
send 'const k = "v, w";\nvar a = k, b;\nvar global g = a;\nprint(b);'
expect bot.log ^undefined
send 'message.Channel.Send(g);'
expect stub.log "bot: v, w"
send 'print(message.Channel.Id);'
expect bot.log '^1234567890123456789$'
send 'print(1);\nprint(nope);'
expect bot.log 'エラー0x001: .* 2行 コード:print(nope);'
send 'print();'
expect bot.log 'エラー0x002: .* 1行 コード:print();'
send 'const k = 1;\nk = 2;'
expect bot.log 'エラー0x003: .* 2行 コード:k = 2;'
[ "$(grep -c 'bot: [!p]' stub.log)" = 1 ]
