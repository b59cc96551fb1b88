// Stand-in for the game server behind ServerUrl + "/cmd1.php": answers every command of Network
// from data.txt beside it and from what it is sent (sessions, logins and saved solves, kept in memory).
// Run: GameServer [port]   (default 8080, on 127.0.0.1 only)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

public static class GameServer
{
    private static readonly List <string[]> Data = new List <string[]>();                    // Записи data.txt

    private static readonly Dictionary <string, string> Sessions = new Dictionary <string, string>(); // Токен - ID аккаунта ("" до входа)

    private static readonly Dictionary <string, List <string>> Solved = new Dictionary <string, List <string>>(); // "аккаунт/мероприятие" - задания

    public static void Main(string[] Args)
    {
        int Port = Args.Length > 0 ? int.Parse(Args[0]) : 8080;
        Start(Port);
        Console.WriteLine("Stand-in game server on http://127.0.0.1:" + Port + "/cmd1.php");
        Thread.Sleep(Timeout.Infinite);
    }

    // Запуск на порту, ответы в фоновом потоке
    public static void Start(int Port)
    {
        foreach (string Line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "data.txt")))
        {
            if (!Line.StartsWith("#") && Line.Contains('|'))
            {
                Data.Add(Line.Split('|'));
            }
        }

        HttpListener Listener = new HttpListener();
        Listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
        Listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext Context = Listener.GetContext();
                byte[] Text = Encoding.UTF8.GetBytes(Answer(ReadForm(Context.Request)));
                Context.Response.ContentType = "text/plain; charset=utf-8";
                Context.Response.OutputStream.Write(Text);
                Context.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }

    // Поля формы; при повторе имени действует последнее значение
    private static Dictionary <string, string> ReadForm(HttpListenerRequest Request)
    {
        Dictionary <string, string> Form = new Dictionary <string, string>();
        string Body = new StreamReader(Request.InputStream, Encoding.UTF8).ReadToEnd();
        foreach (string Pair in Body.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] KeyValue = Pair.Replace('+', ' ').Split('=', 2);
            Form[Uri.UnescapeDataString(KeyValue[0])] = KeyValue.Length > 1 ? Uri.UnescapeDataString(KeyValue[1]) : string.Empty;
        }
        return Form;
    }

    private static string[] Find(string Kind, string ID)
    {
        return Data.Find(Record => Record[0] == Kind && Record[1] == ID);
    }

    private static string Answer(Dictionary <string, string> Form)
    {
        if (Form.GetValueOrDefault("connect") == "1")
        {
            string NewToken = Guid.NewGuid().ToString("N");
            Sessions[NewToken] = string.Empty;
            return "ok^sess:" + NewToken + "~serv_time:" + DateTime.Now.ToString("yyyy.MM.dd.HH.mm.ss");
        }

        string Token = Form.GetValueOrDefault("PHPSESSID", string.Empty);
        if (!Sessions.ContainsKey(Token))
        {
            return "error^Сессия не открыта";
        }

        // Команда^имя:значение~имя:значение…
        string[] Command = Form.GetValueOrDefault("data", string.Empty).Split('^', 2);
        Dictionary <string, string> Args = new Dictionary <string, string>();
        foreach (string Arg in Command.Length > 1 ? Command[1].Split('~') : new string[0])
        {
            string[] KeyValue = Arg.Split(':', 2);
            Args[KeyValue[0]] = KeyValue.Length > 1 ? KeyValue[1] : string.Empty;
        }

        string[] Competition = Find("competition", Args.GetValueOrDefault("id", Args.GetValueOrDefault("id_competitions")));
        string[] Task = Find("task", Args.GetValueOrDefault("id", Args.GetValueOrDefault("id_task")));

        switch (Command[0])
        {
        case "login":
            string[] Account = Data.Find(Record => Record[0] == "account" && Record[2] == Args.GetValueOrDefault("login") && Record[3] == Args.GetValueOrDefault("password"));
            if (Account == null)
            {
                return "error^Неверный логин или пароль";
            }
            Sessions[Token] = Account[1];
            return "ok^id:" + Account[1] + "~name:" + Account[4] + "~status:" + Account[5];

        case "competitions_list":
            return "ok^" + string.Join("~", Data.Where(Record => Record[0] == "competition").Select(Record => Record[1] + ":" + Record[2]));

        case "get_competition_status":
            return Competition == null ? "error^Нет такого мероприятия" : "ok^status:" + Competition[3] + "~start:" + Competition[4];

        case "get_competition_tasks":
            return Competition == null ? "error^Нет такого мероприятия" : "ok^" + string.Join("~", Data.Where(Record => Record[0] == "task" && Record[2] == Competition[1]).Select(Record => Record[1]));

        case "get_task":
            return Task == null ? "error^Нет такого задания" : "ok^" + Task[3] + "~" + Task[4] + "~" + Task[5] + "&" + Task[6];

        case "save_result":
        case "save_unsaved_solves":
            string AccountID = Command[0] == "save_result" ? Sessions[Token] : Args.GetValueOrDefault("account_id");
            if (Find("account", AccountID) == null)
            {
                return "error^Нет такого аккаунта";
            }
            if (Competition == null || Task == null || Task[2] != Competition[1])
            {
                return "error^Нет такого задания";
            }
            string Key = AccountID + "/" + Competition[1];
            if (!Solved.ContainsKey(Key))
            {
                Solved[Key] = new List <string>();
            }
            if (!Solved[Key].Contains(Task[1]))
            {
                Solved[Key].Add(Task[1]);
            }
            return "ok";

        case "get_solved_for_acc":
            return Competition == null ? "error^Нет такого мероприятия" : "ok^" + string.Join(",", Solved.GetValueOrDefault(Args.GetValueOrDefault("account_id") + "/" + Competition[1], new List <string>()));

        case "logout":
            Sessions.Remove(Token);
            return "ok";

        case "finish":
            return "ok";

        default:
            return "error^Неизвестная команда";
        }
    }
}
