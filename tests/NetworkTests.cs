// What the network component does, through the scene object "TGame" as the game joins it, the stand-in
// engine's frame loop and the stand-in game server started in this process on a free port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Torvilor_Bot_Core;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class NetworkTests
{
    /// <summary>
    /// The static initializer runs once, so every test talks to one server whose sessions and saved
    /// solves stay in memory across tests.
    /// </summary>
    private static readonly int Port = StartServer();

    private readonly GameObject Game;

    private readonly Network Net;

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets an empty temp log and reads
    /// only its own lines.
    /// </summary>
    private readonly string LogFile = Path.GetTempFileName();

    private static int StartServer()
    {
        // Binding to port 0 lets the OS pick a free loopback port. The listener is stopped right
        // away, so the server can take that port.
        TcpListener Probe = new TcpListener(IPAddress.Loopback, 0);
        Probe.Start();
        int Free = ((IPEndPoint)Probe.LocalEndpoint).Port;
        Probe.Stop();
        GameServer.Start(Free);
        return Free;
    }

    public NetworkTests()
    {
        // Written before the scene is built, because the stub PlayerPrefs rereads this file on
        // every call. The first test expects the panel to open with this login and password.
        File.WriteAllLines("PlayerPrefs.txt", new[] { "TORVILORBot_login=player1", "TORVILORBot_password=secret1" });
        // Clears the scene and the coroutine list, so components and unfinished coroutines of an
        // earlier test take no part in this test's frames.
        Engine.Reset();
        Game = new GameObject("TGame");
        Net = Game.AddComponent <Network>();
        TGame Tgame = Game.AddComponent <TGame>();
        // Set before the first frame, because TGame.Start passes ServerList to Network.Initial in
        // that frame.
        Tgame.ServerList = "http://127.0.0.1:" + Port + "=127.0.0.1=Local";
        Tgame.log.LocalFile = LogFile;
        Game.AddComponent <Interface>();
        Game.AddComponent <NetworkTest>();
        // Runs Start once on each component and draws the panel, so GUILayout.Lines holds the
        // opening panel.
        Engine.Frame();
    }

    /// <summary>
    /// The label counts only in the next frame. Run(10) then runs frames until no coroutine is
    /// left, and it fails if one is still running after 10 seconds.
    /// </summary>
    private static void Click(string Label)
    {
        Engine.Click(Label);
        Assert.True(Engine.Run(10));
    }

    /// <summary>
    /// StartCoroutine steps the routine to its first yield at once. The frames then finish it.
    /// </summary>
    private void Run(System.Collections.IEnumerator Routine)
    {
        Net.StartCoroutine(Routine);
        Assert.True(Engine.Run(10));
    }

    [Fact]
    public void PanelOpensWithRememberedLoginAndRegistrationKeepsDigitsOfAge()
    {
        NetworkTest Panel = Game.GetComponent <NetworkTest>();
        Assert.Equal("player1", Panel.login);
        Assert.Equal("secret1", Panel.password);
        // PasswordField draws one mask character for each character: "secret1" has 7 characters,
        // so the field shows 7 stars.
        Assert.Contains("Пароль: [*******]", GUILayout.Lines);
        Assert.Contains("[ ] Запомнить меня", GUILayout.Lines);

        Click("Регистрация");
        // Non-digits are expected to be dropped in the next frame: "2x5" becomes "25".
        Panel.RegAge = "2x5";
        Engine.Frame();
        Assert.Equal("25", Panel.RegAge);
        Assert.Contains("Имя: []", GUILayout.Lines);

        Click("Регистрация");
        Assert.DoesNotContain("Имя: []", GUILayout.Lines);
    }

    [Fact]
    public void PanelButtonsRunASessionThroughToFinish()
    {
        Click("OpenSession");
        Assert.InRange(Net.ServerTime, DateTime.Now.AddHours(-1).AddMinutes(-1), DateTime.Now.AddHours(-1).AddMinutes(1));
        Assert.InRange(Net.GetServerTime() - Net.ServerTime, TimeSpan.Zero, TimeSpan.FromMinutes(1));

        Click("Аuthorization");
        Assert.Equal(1, Net.ID);

        Click("СheckListEvents");
        Assert.Equal(new[] { "Осенний кубок", "Зимний кубок", "Весенний кубок" }, Net.NameEvents);

        Click("StatusEvent");
        Assert.True(Net.StatusEventSuccess);

        Click("SelectionEvent");
        Assert.True(Net.SelectionEventSuccess);
        // Selecting an event is expected to write the line "E 30" to the log file.
        Assert.Contains("E 30", File.ReadAllLines(LogFile));

        Click("LoadLevels");
        Assert.Equal(new[] { "Лабиринт", "Цикл" }, Net.NameLevels);
        Assert.Equal("Используй цикл.", Net.Brifings[1]);
        Assert.Equal(new[] { "##########", "#R.......E#", "##########" }, Net.Levels[1]);

        Click("LoadLevels");
        Assert.True(Net.LoadSuccess);

        Click("Logout");
        Assert.False(Net.SessionOpen);

        Click("Finish");
        Assert.False(Net.AuthorSuccess);
        Assert.Empty(Net.NameEvents);
    }

    [Fact]
    public void ServerListFillsInterfaceAndAnUnreachableServerIsReported()
    {
        // This second Initial adds to the names that the constructor's Initial gave ("Local"). The
        // trailing ';' adds no name. Port 1 and host invalid.invalid make both the connection and
        // the ping fail.
        Net.Initial("http://127.0.0.1:1=invalid.invalid=Down;", "test");
        Assert.Equal(new[] { "Local", "Down" }, Game.GetComponent <Interface>().ServerNames);

        Net.ChangeServer(1);
        Run(Net.TestConnection());
        Assert.False(Net.TestConnect);
        Assert.Equal("Сервер временно недоступен!", Net.textError);
    }

    [Fact]
    public void LoginSelectSaveAndSolvedTasksGoThroughNetwork()
    {
        Run(Net.LoginInSystem("player1", "secret1"));
        Assert.StartsWith("A 1 ", File.ReadAllLines(LogFile)[0]);
        Assert.Equal(3, Net.NameEvents.Count);

        Run(Net.SelectEvents(1));
        Assert.True(Net.LoadSuccess);
        Assert.Equal(2, Net.Levels.Count);

        // Level 0 is task 201, so the log gets "# 201".
        Run(Net.SaveResult("F1", 0, 5, 7));
        Assert.Contains("# 201", File.ReadAllLines(LogFile));

        // GetResult does not send anything. Its third argument becomes energy and its fourth
        // becomes quants: ("F2", 1, 3, 4) gives task 202 with quants:4~energy:3~solve:F2.
        string Offline = Net.GetResult("F2", 1, 3, 4);
        Assert.StartsWith("202 ", Offline);
        Assert.EndsWith(" 1 save_result^id_competitions:20~id_task:202~quants:4~energy:3~solve:F2", Offline);

        // The first save is valid. The second names task 999, which the server rejects. That gives
        // one counted as ok and one counted as failed.
        Run(Net.OutParametrs(new List <ParserLogs.Parametrs>
        {
            new ParserLogs.Parametrs { Solve = Offline, ID_Account = 1 },
            new ParserLogs.Parametrs { Solve = "save_result^id_competitions:20~id_task:999", ID_Account = 1 }
        }));
        Assert.Equal(1, Net.NumberOk);
        Assert.Equal(1, Net.NumberDef);

        Run(Net.Get_Result(1, 20));
        Assert.Equal(new[] { 201, 202 }, Net.ID_levels);
        // The server answers "201,202". The list is expected to be the very instance held by
        // TGame's log, not a copy.
        Assert.Same(Net.ID_levels, Game.GetComponent <TGame>().log.ID_levels);
    }

    [Fact]
    public void UnsavedSolvesSentRightAfterOpeningASessionAreSaved()
    {
        // No login comes first: the session exists but has no account, and the solve is still
        // saved under account 2.
        Run(Net.OpenSession());
        Run(Net.OutParametrs(new List <ParserLogs.Parametrs> { new ParserLogs.Parametrs { Solve = "save_result^id_competitions:10~id_task:101", ID_Account = 2 } }));
        Run(Net.Get_Result(2, 10));
        Assert.Equal(new[] { 101 }, Net.ID_levels);
    }

    [Fact]
    public void AClosedSessionEndsEventSelectionAndLevelLoadingWithTheServersError()
    {
        Run(Net.LoginInSystem("player1", "secret1"));
        Run(Net.SelectionEvent(0));
        Run(Net.Logout());

        // Logout removed the token, so the server answers with an error. The text after '^' is
        // expected in textError.
        Run(Net.SelectEvents(0));
        Assert.False(Net.StatusEventSuccess);
        Assert.Equal("Сессия не открыта", Net.textError);

        Run(Net.LoadLevelsEvent());
        // Loading still ends with LoadSuccess true, but with no level names.
        Assert.True(Net.LoadSuccess);
        Assert.Empty(Net.NameLevels);
    }

    [Fact]
    public void ARequestWaitsFiveSecondsForItsAnswerHoweverManyCameBefore()
    {
        Run(Net.LoginInSystem("player1", "secret1"));
        // Twenty answered requests come first, so a time limit that counts from an earlier request
        // would already be used up.
        for (int i = 0; i < 20; i++)
        {
            Run(Net.СheckListEvents());
        }

        // This listener never accepts connections, so the POST to it gets no HTTP answer.
        TcpListener Silent = new TcpListener(IPAddress.Loopback, 0);
        Silent.Start();
        Net.Initial("http://127.0.0.1:" + ((IPEndPoint)Silent.LocalEndpoint).Port + "=127.0.0.1;", "test");
        Net.ChangeServer(1);
        Net.StartCoroutine(Net.Logout());
        // No error may appear at 4.5 seconds, and the time-out message must appear by about 7.5
        // seconds.
        Engine.Run(4.5f);
        Assert.Equal(string.Empty, Net.textError);
        Engine.Run(3);
        Silent.Stop();
        Assert.Equal("Превышен лимит ожидания ответа.", Net.textError);
    }

    [Fact]
    public void WrongPasswordEndsTheLoginAndTheNextLoginListsEachCompetitionOnce()
    {
        Run(Net.LoginInSystem("player1", "wrong"));
        Assert.False(Net.AuthorSuccess);
        Assert.Equal("Неверный логин или пароль", Net.textError);
        // A failed login writes nothing to the log.
        Assert.Empty(File.ReadAllLines(LogFile));

        Run(Net.LoginInSystem("player1", "secret1"));
        // The later login must list the 3 competitions without repeating any.
        Assert.Equal(3, Net.NameEvents.Count);
    }

    [Fact]
    public void LogoutLetsAnotherAccountLogInAndWithoutASessionShowsTheServersError()
    {
        Run(Net.Logout());
        // Logout with no open session shows the server's error.
        Assert.Equal("Сессия не открыта", Net.textError);

        Run(Net.LoginInSystem("player1", "secret1"));
        Run(Net.Logout());
        // After logging out, another account can log in on the same Network, and ID becomes that
        // account's ID.
        Run(Net.LoginInSystem("player2", "secret2"));
        Assert.Equal(2, Net.ID);
    }
}
