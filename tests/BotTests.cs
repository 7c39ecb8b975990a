using System.Diagnostics;
using Xunit;

// Each test starts the Telegram API stand-in and a fresh bot, talks through POST /say
// and reads the bot's answers from the stand-in's console.
public sealed class BotTests : IDisposable
{
	const string Admin = "mentor_csharp";
	readonly HttpClient http = new();
	readonly Process api = Start("TelegramApi.dll --urls http://127.0.0.1:0"), bot;

	public BotTests()
	{
		string line;
		while (!(line = Read()).Contains("Now listening on: ")) ;
		var url = line.Split("on: ")[1];
		http.BaseAddress = new Uri(url);
		bot = Start("Bot.dll", url);
	}

	static Process Start(string args, string apiUrl = null)
	{
		var start = new ProcessStartInfo("dotnet", args) { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardInput = true, RedirectStandardOutput = true };
		start.Environment["BOT_TOKEN"] = "123456:TEST";
		start.Environment["BOT_API_URL"] = apiUrl;
		return Process.Start(start)!;
	}

	/// <summary>
	/// Each read waits at most 30 seconds; after that .Result throws, so a missing answer fails the
	/// test instead of hanging it.
	/// </summary>
	string Read() => api.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)).Result!;

	string Say(long chat, string user, string text, params string[] answers)
	{
		var id = http.PostAsync($"say?chat={chat}&user={user}&text={Uri.EscapeDataString(text)}", null).Result.Content.ReadAsStringAsync().Result;
		Expect(answers);
		return id;
	}

	void Expect(params string[] answers)
	{
		foreach (var answer in answers)
		{
			string line;
			while (!(line = Read()).StartsWith("chat ")) ;
			Assert.Equal(answer, line);
		}
	}

	public void Dispose()
	{
		bot.StandardInput.WriteLine();
		var ended = bot.WaitForExit(10000);
		bot.Kill();
		api.Kill();
		// Checked only after both processes are killed, so a failed assertion leaves neither of
		// them running.
		Assert.True(ended, "the bot did not end on Enter");
	}

	[Fact]
	public void GeneralMenu()
	{
		Say(5, "student", "/start", "chat 5: Что тебя интересует? [Действующие направления | Как найти? | Ссылки на другие ресурсы]");
		Say(5, "student", "Как найти?", "chat 5: мы здесь [В начало]");
		Say(5, "student", "Ссылки на другие ресурсы", "chat 5: вот она [В начало]");
	}

	[Fact]
	public void CoursesAndTheirMentors()
	{
		Say(5, "student", "Действующие направления", "chat 5: выбирай [C# | WebJS | GameDev | Android | ROBO]");
		Say(5, "student", "C#", "chat 5: @mentor_csharp [В начало]");
	}

	[Fact]
	public void MentorGetsAdminMenu()
	{
		Say(5, Admin, "/start", "chat 5: Поздравляю, у тебя есть доступ к специальным возможностям! [change leader | Публикация новости | Отправить общее сообщение | общее меню]");
	}

	[Fact]
	public void ChangeLeader()
	{
		// A command from a user who is not the mentor must get no reply; any reply would be read
		// as the next expected answer and fail that check.
		Say(6, "student", "change leader");
		Say(5, Admin, "change leader", "chat 5: Где поменять? [C# | WebJS | GameDev | Android | ROBO]");
		Say(5, Admin, "GameDev", "chat 5: Cейчас наставник: Наставник GameDev []", "chat 5: ID нового наставника: [В начало]");
		Say(5, Admin, "@new_mentor", "chat 5: new leader successfuly set [В начало]");
		Say(6, "student", "GameDev", "chat 6: @new_mentor [В начало]");
	}

	[Fact]
	public void PublishNewsPinsOnlyInGroups()
	{
		Say(6, "student", "Публикация новости");
		Say(-5, Admin, "Публикация новости", "chat -5: Что закрепляем? []");
		var post = Say(-5, Admin, "Новость");
		// The pin line carries the id that Say returned for the admin's message.
		Expect($"chat -5: pinned {post}", "chat -5: Закреплено [В начало]");
		Say(5, Admin, "Публикация новости", "chat 5: Что закрепляем? []");
		Say(5, Admin, "Новость", "chat 5: Запись может быть закреплена только в группе [В начало]");
	}

	[Fact]
	public void SendToAllGroups()
	{
		Say(6, "student", "Отправить общее сообщение");
		Say(5, Admin, "Отправить общее сообщение", "chat 5: Следующее сообщение будет отправленно во все группы из списка []");
		// This message has no text; the next step still expects the broadcast, so the bot must
		// keep waiting for a text message.
		http.PostAsync($"say?chat=5&user={Admin}", null).Wait();
		Say(5, Admin, "Всем привет", "chat -1000000000000: Всем привет []", "chat 5: Сообщение успешно отправлено [В начало]");
	}
}
