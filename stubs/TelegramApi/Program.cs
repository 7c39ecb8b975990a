// A stand-in for Telegram's Bot API server: only the methods the bot calls, and POST /say, which
// queues a user's message as an update (without text, a message such as a photo). What the bot says
// is printed as `chat <id>: <text> [<buttons>]`.
using System.Text.Json.Nodes;

var app = WebApplication.Create(args);
var bot = app.Configuration["Bot"] ?? "AlneVikBot";
var updates = new List<(int Id, object Update)>();
var users = new List<string>();
int updateId = 0, messageId = 0;
object Chat(long id) => new { id, type = id > 0 ? "private" : "supergroup" };
object Ok(object result) => new { ok = true, result };
object Me(string token) => new { id = long.Parse(token.Split(':')[0]), is_bot = true, first_name = bot, username = bot };

app.MapPost("/bot{token}/getMe", (string token) => Ok(Me(token)));
// Any webhook is accepted and none is kept, so getUpdates keeps working afterwards; Telegram
// itself refuses getUpdates while a webhook is set.
app.MapPost("/bot{token}/setWebhook", () => Ok(true));
app.MapPost("/bot{token}/getUpdates", async (JsonObject p) =>
{
	lock (updates) updates.RemoveAll(u => u.Id < ((int?)p["offset"] ?? 0));
	for (var end = DateTime.Now.AddSeconds((int?)p["timeout"] ?? 0); updates.Count == 0 && DateTime.Now < end;)
		await Task.Delay(50);
	lock (updates) return Ok(updates.Take((int?)p["limit"] ?? 100).Select(u => u.Update).ToList());
});
app.MapPost("/bot{token}/sendMessage", (string token, JsonObject p) =>
{
	var buttons = p["reply_markup"]?["keyboard"]?.AsArray().SelectMany(row => row!.AsArray()).Select(b => b!["text"]);
	Console.WriteLine($"chat {p["chat_id"]}: {p["text"]} [{string.Join(" | ", buttons ?? [])}]");
	return Ok(new { message_id = Interlocked.Increment(ref messageId), date = DateTimeOffset.Now.ToUnixTimeSeconds(), chat = Chat((long)p["chat_id"]!), from = Me(token), text = (string)p["text"]! });
});
app.MapPost("/bot{token}/pinChatMessage", (JsonObject p) =>
{
	if ((long)p["chat_id"]! > 0)
		return Results.BadRequest(new { ok = false, error_code = 400, description = "Bad Request: messages can be pinned only in groups" });
	Console.WriteLine($"chat {p["chat_id"]}: pinned {p["message_id"]}");
	return Results.Ok(Ok(true));
});
app.MapPost("/say", (long chat, string user, string text = null) =>
{
	lock (updates)
	{
		if (!users.Contains(user)) users.Add(user);
		var message = new { message_id = Interlocked.Increment(ref messageId), date = DateTimeOffset.Now.ToUnixTimeSeconds(), chat = Chat(chat), from = new { id = users.IndexOf(user) + 1, is_bot = false, first_name = user, username = user }, text };
		updates.Add((++updateId, new { update_id = updateId, message }));
		return message.message_id;
	}
});
app.Run();
