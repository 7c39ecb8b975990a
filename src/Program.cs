/*
 * Runs a Telegram bot that answers menu texts with reply keyboards and gives extra commands to
 * users whose "@" username appears in the mentor list. Bot_OnMessage handles each incoming
 * message, stores it in the static message field, and calls Btn to reply into that message's chat.
 * Two-step admin commands keep their progress in the static isKick and isNews flags, so the step
 * after a command is the next admin message from any chat. getIndex maps the stored message text
 * to a course index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.Enums;
using Telegram.Bot.Types.ReplyMarkups;
namespace AlneVik
{
    internal class Program
    {
		/// <summary>
		/// The token and API base address come from the BOT_TOKEN and BOT_API_URL environment
		/// variables.
		/// </summary>
		private static readonly TelegramBotClient bot = new TelegramBotClient(new TelegramBotClientOptions(Environment.GetEnvironmentVariable("BOT_TOKEN"), Environment.GetEnvironmentVariable("BOT_API_URL")));
		/// <summary>
		/// Btn and getIndex both read this field, so it must be set before either is called.
		/// </summary>
		public static Telegram.Bot.Types.Message message;
		public static bool isAdmin = false;
		/// <summary>
		/// Index 0 waits for a course choice and index 1 waits for the new mentor name.
		/// </summary>
		public static bool[] isKick = new bool[2];
		/// <summary>
		/// Index 0 pins the next admin message and index 1 broadcasts the next admin text.
		/// </summary>
		public static bool[] isNews = new bool[2];
		public static string[] adminBtns = new string[4]{"change leader","Публикация новости", "Отправить общее сообщение", "общее меню"};
		public static string[] questions = new string[3]{"Действующие направления", "Как найти?", "Ссылки на другие ресурсы"};
		public static string[] courses = new string[5]{"C#","WebJS","GameDev","Android", "ROBO"};
		/// <summary>
		/// Entries match courses by index, for example "GameDev" maps to entry 2. The same array
		/// decides admin rights, so a replacement must include the "@" for its user to become an
		/// admin.
		/// </summary>
		public static string[] names = new string[5]{"@mentor_csharp","@mentor_webjs","Наставник GameDev","@mentor_android","Наставник ROBO"};
		public static string[] groupId = new string[1]{"-1000000000000"};
		private static int kickIndex;
		private static void Main(string[] args)
		{
			bot.OnMessage+= Bot_OnMessage;
			// An empty URL asks Telegram to remove any webhook.
			bot.SetWebhook("", maxConnections: 40);
			User me = bot.GetMe().Result;
			Console.Title = me.Username;
			// Blocks the main thread so the process keeps receiving updates until Enter is
			// pressed.
			Console.ReadLine();
		}
		private static async Task Bot_OnMessage(Message msg, UpdateType type)
		{
			message = msg;
			isAdmin = msg.From != null && names.Contains("@" + msg.From.Username);



			try
			{
				if (isNews[0]&&isAdmin)
				{
					await bot.PinChatMessage(message.Chat.Id,message.MessageId);
					Btn("Закреплено");
					isNews[0] = false;
					return;
				}
			}
			catch (Exception)
			{
				Btn("Запись может быть закреплена только в группе");
				isNews[0] = false;
			}
			if (isKick[0] && isAdmin)
			{
			// getIndex falls back to 0 when the text matches no course, so plain text such as "hi"
			// shows names[0].
			await bot.SendMessage(message.Chat.Id, "Cейчас наставник: " + names[getIndex()]);
				for (int i = 0; i < courses.Length; i++)
				{	
					if(courses[i]==msg.Text && isKick[0])
					{
						kickIndex = i;
						isKick[0] = false;
						isKick[1] = true;
						Btn("ID нового наставника:");
					}
				}
				return;
			}
			// There is no return here, so the new name also passes through the menu matching
			// below.
			if (isKick[1] && isAdmin)
			{
				if (msg.Text == null)
					return;
				names[kickIndex] = msg.Text;
				Btn("new leader successfuly set");
				isKick[1] = false;
			}
			if (isNews[1] && isAdmin)
			{
				if (msg.Text == null)
					return;
				for (int i = 0; i < groupId.Length; i++)
				{
					await bot.SendMessage(groupId[i], msg.Text);
				}
				Btn("Сообщение успешно отправлено");
				isNews[1] = false;
			}
			if (msg.Text == null)
				return;
			
			for (int i = 0; i < courses.Length; i++)
			{
				if (courses[i] == msg.Text)
					Btn(names[i]);
			}
			// Admins get the admin menu for these two texts. The "общее меню" text still reaches
			// the general menu in the switch.
			if (isAdmin && (msg.Text.ToLower() == "/start" || msg.Text.ToLower() == "в начало"))
			{
				Btn(adminBtns, "Поздравляю, у тебя есть доступ к специальным возможностям!",false);
			}
			else
			{
				switch (msg.Text.ToLower())
				{
					case "общее меню":
					case "в начало":
					case "/start":
						Btn(questions, "Что тебя интересует?");
						break;
					case "действующие направления":
						Btn(courses, "выбирай");
						break;
					case "как найти?":
						Btn("мы здесь");
						break;
					case "ссылки на другие ресурсы":
						Btn("вот она");
						break;
					// The first matching case wins, so these guards stop non-admins before
					// reaching the admin cases below.
					case "публикация новости" when !isAdmin:
					case "change leader" when !isAdmin:
					case "отправить общее сообщение" when !isAdmin:
						break;
					case "публикация новости":
						await bot.SendMessage(message.Chat.Id, "Что закрепляем?");
						isNews[0] = true;
						break;
					case "change leader":

						isKick[0] = true;
						Btn(courses, "Где поменять?");
						break;
					case "отправить общее сообщение":
						await bot.SendMessage(message.Chat.Id, "Следующее сообщение будет отправленно во все группы из списка");
						isNews[1] = true;
						break;
					default:
						break;
				}
			}
		}
		/// <summary>
		/// Each name becomes its own one-button row.
		/// </summary>
		public static async void Btn(string[] names,string line,bool isAdmin = false)
		{
			ReplyKeyboardMarkup rkm = new ReplyKeyboardMarkup();
			List<KeyboardButton[]> rows = new List<KeyboardButton[]>();
			List<KeyboardButton> cols = new List<KeyboardButton>();
			for (int i = 0; i < names.Length; i++)
			{
				cols.Add(new KeyboardButton(names[i]));
				rows.Add(cols.ToArray());
				cols = new List<KeyboardButton>();
			}
			rkm.Keyboard = rows.ToArray();
			rkm.OneTimeKeyboard = true;
			rkm.ResizeKeyboard = true;
			await bot.SendMessage(message.Chat.Id, line, replyMarkup: rkm);
		}
		public static async void Btn(string line,string btnName = "В начало")
		{
			ReplyKeyboardMarkup rkm = new ReplyKeyboardMarkup(new[] { new KeyboardButton(btnName)});
			rkm.OneTimeKeyboard = true;
			rkm.ResizeKeyboard = true;
			await bot.SendMessage(message.Chat.Id, line, replyMarkup: rkm);
		}
		/// <summary>
		/// When several courses match, the last match is returned. When none match, the result is
		/// 0.
		/// </summary>
		public static int getIndex()
		{
			int index = 0;
			for (int i = 0; i < courses.Length; i++)
			{
				if (courses[i] == message.Text)
				{
					index = i;
				}
			}
			return index;
		}
	}
}
