/*
 * Talks to a game server over HTTP POST with a small text protocol and keeps the session, account,
 * event and level data that the rest of the game reads. Each request coroutine builds a command
 * such as name^key:value~key:value into FormNetwork and starts RequestToServer. It then polls the
 * shared Request every 0.1 s for about 5 s and splits the reply on '^' into a status ("ok" or
 * "error") and a payload. LoginInSystem chains TestConnection, OpenSession, Аuthorization and
 * СheckListEvents; SelectEvents chains StatusEvent, SelectionEvent and LoadLevelsEvent.
 * FormNetwork, Request and StandbyTime are single shared fields, so requests have to run one at a
 * time.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Torvilor_Bot_Core;

public class Network : MonoBehaviour
{
    /// <summary>
    /// Separates the command name from its parameters in requests, and the status from the payload
    /// in replies, e.g. ok^payload.
    /// </summary>
    private const char DELIMETER_COMMAND           = '^';

    /// <summary>
    /// Server clock as read in OpenSession, already shifted back one hour; it is not advanced
    /// afterwards, and GetServerTime gives the running value.
    /// </summary>
    public System.DateTime ServerTime;

    /// <summary>
    /// Offset from local UTC to server time, set in OpenSession and added in GetServerTime; it is
    /// zero until a session opens, so GetServerTime then returns plain UtcNow.
    /// </summary>
    private System.TimeSpan timeSpan;

    /// <summary>
    /// Maps each server URL from Initial to the address TestConnection pings; Urls keeps the same
    /// URLs in input order so CurrentIndexUrl can pick one by position.
    /// </summary>
    private Dictionary <string, string> UrlsToIp = new Dictionary <string, string>();

    private List <string> Urls = new List <string>();

    public string VerBuild;

    /// <summary>
    /// Separates parameters inside a command or reply payload, e.g. id:5~name:X.
    /// </summary>
    private const char DELIMETER_PARAMETERS        = '~';

    private const char DELIMETER_PARAMETERS_EQUALS = ':';

    /// <summary>
    /// Separates the solved level IDs in the get_solved_for_acc reply.
    /// </summary>
    private const char DELIMETER_PARAMETERS_KEY_VALUE = ',';

    /// <summary>
    /// Splits a task's level data into the per-step strings stored in Levels.
    /// </summary>
    private const char DELIMETER_LEVEL_COMMAND     = '\\'; // Разделитель между уровнями

    /// <summary>
    /// Session identifier received as the sess field in OpenSession; CleanForm sends it as
    /// PHPSESSID once SessionOpen is true.
    /// </summary>
    private string Token;

    private string ServerUrl;

    private string UserAgent;

    private int Year, Month, Day;

    private int Hour, Minute, Second;

    /// <summary>
    /// Holds only the latest error text; successful requests leave it unchanged, and only Start
    /// clears it.
    /// </summary>
    public string textError;              // Сообщение об ошибке

    /// <summary>
    /// Shared by all requests: each request coroutine rebuilds it and RequestToServer posts it, so
    /// a second request started before the first is sent replaces its fields.
    /// </summary>
    private WWWForm FormNetwork;          // Форма запроса

    /// <summary>
    /// Holds the WWW that RequestToServer started most recently; every wait loop polls this field,
    /// so it sees whichever request started last.
    /// </summary>
    private WWW Request;                  // Запрос к серверу

    private Dictionary <string, string> Headers; // Заголовки

    /// <summary>
    /// Maps a level name to the DictionaryIndexToIDLevel index it was loaded under; a repeated name
    /// keeps the last index.
    /// </summary>
    public Dictionary <string, int> NameToId;

    public int CurrentIndexUrl;

    // Переменные проверки подключения
    public bool TestConnect;               // Флаг успешного тестирования

    public bool SessionOpen;               // Флаг успешного подключения

    public bool AuthorSuccess;             // Флаг проверки правильности ввода логина и пароля

    public bool СheckListSuccess;          // Флаг просмотра списка мероприятий

    public bool StatusEventSuccess;        // Флаг проверки состояния мероприятия

    public bool SelectionEventSuccess;     // Флаг выбора мероприятия

    public bool LoadSuccess;               // Флаг окончания загрузки данных

    /// <summary>
    /// Shared countdown in seconds: RequestToServer resets it to 5 and each wait loop subtracts 0.1
    /// per poll, so a request times out after about 50 polls.
    /// </summary>
    private float StandbyTime;	          // Время ожидания

    /// <summary>
    /// While true, RequestToServer may restart itself; wait loops clear it on timeout.
    /// </summary>
    private bool ActiveSession;           // Разрешено ожидание

    /// <summary>
    /// Handshake with LoadLevel: LoadLevelsEvent sets it before starting each level and waits until
    /// LoadLevel clears it.
    /// </summary>
    private bool ActiveLoadLevel;        // Разрешено ождание

    public bool LoadSucces;               // Окончания загрузки данных

    public List <string> MasNameGame;     // Массив тем доступных игроку

    public List <string> MasNameLevel;    // Массив уровней доступных игроку

    public List <string> LevelDiscription;

    private string NameAccount;          // Имя Фамилия учетной записи

    private string Login;                // Логин

    private string Password;             // Пароль

    private string StatusUser;           // Статус пользователя

    private string StartTimeEvent;       // Время начала мероприятия

    public int ID;                       // ID-аккаунта

    public int CountLevel;               // Количество уровней в мероприятии

    public int CurrentIDevent;           // Текущий выбранный ивент

    public List <string> NameEvents;      // Список имён событий

    public List <string> NameLevels;      // Список имён уровней

    /// <summary>
    /// Map the position shown to the player (0, 1, 2...) to the server's ID; both are filled in the
    /// order of the server's lists.
    /// </summary>
    private Dictionary <int, int> DictionaryIndexToIDEvent, DictionaryIndexToIDLevel; // Словарь индекс - ID события

    /// <summary>
    /// Keyed by level index; each value is that level's data split on the level delimiter.
    /// </summary>
    public Dictionary <int, string[]> Levels; // Списко левелов

    public List <string> NamesServer; // Имена серверов

    public int co;

    /// <summary>
    /// Level briefings keyed by load order 0, 1, 2...; each LoadLevelsEvent recreates the
    /// dictionary.
    /// </summary>
    public Dictionary <int, string> Brifings;

    public bool TrueGet_Result;

    public List <int> ID_levels; // Успешно сыграные левелы

    /// <summary>
    /// Counts of accepted and rejected resends in Save_result; they accumulate across calls, and
    /// Count_All is only read there.
    /// </summary>
    public int NumberOk;

    public int NumberDef;

    public int Count_All;

    /// <summary>
    /// Parses a ';'-separated server list of url=address or url=address=label entries; a label goes
    /// to the Interface component on the TGame object. E.g. "hostA=ipA;hostB=ipB=Main;" gives Urls
    /// [hostA, hostB], selects hostA and passes "Main". An entry without '=' throws
    /// IndexOutOfRangeException, a repeated URL makes Dictionary.Add throw, and an empty list makes
    /// Urls[0] throw.
    /// </summary>
    public void Initial(string STR, string VB)
    {
        VerBuild = VB;

        string[] temp = STR.Split(';');
        string Url, Ip;
        string[] SubTemp = null;

        foreach (string sub in temp)
        {
            // Stops rather than skips at an empty entry, such as the one after a trailing ';', so
            // entries after it are ignored.
            if (sub == string.Empty)
            {
                break;
            }

            SubTemp = sub.Split('=');
            Url = SubTemp[0];
            Ip = SubTemp[1];

            if (SubTemp.Length > 2)
            {
                GameObject.Find("TGame").GetComponent <Interface>().FillServerList(SubTemp[2]);
            }

            UrlsToIp.Add(Url, Ip);
            Urls.Add(Url);
        }

        CurrentIndexUrl = 0;
        ServerUrl = Urls[CurrentIndexUrl];
    }

    /// <summary>
    /// Selects the server by its position in Urls; an index outside the list throws
    /// ArgumentOutOfRangeException. Only ServerUrl and CurrentIndexUrl change, and an open session
    /// is not closed.
    /// </summary>
    public void ChangeServer(int i)
    {
        CurrentIndexUrl = i;
        ServerUrl = Urls[CurrentIndexUrl];
    }

    // Стартовые установки
    public void Start()
    {
        // Unity calls this once at startup, and Finish calls it again to reset: collections are
        // recreated and every progress flag is cleared, while Token, ID and CurrentIDevent keep
        // their values.
        TrueGet_Result = false;
        NamesServer = new List <string>();
        FormNetwork = new WWWForm();
        NameEvents = new List <string>();
        NameLevels = new List <string>();
        NameToId = new Dictionary <string, int>();
        UserAgent = "TORVILORBot 1.0";
        Headers = new Dictionary <string, string>();
        DictionaryIndexToIDEvent = new Dictionary <int, int>();
        DictionaryIndexToIDLevel = new Dictionary <int, int>();
        Levels = new Dictionary <int, string[]>();
        // RequestToServer sends these headers with every request.
        Headers.Add("User-Agent", UserAgent);

        SessionOpen = false;
        // Starting value of the shared timeout countdown, in seconds.
        StandbyTime = 5;
        textError = string.Empty;

        TestConnect = false;
        ActiveSession = false;
        ActiveLoadLevel = false;
        CountLevel = 0;
        LoadSucces = false;
        SessionOpen = false;
        AuthorSuccess = false;
        СheckListSuccess = false;
        StatusEventSuccess = false;
        SelectionEventSuccess = false;
        LoadSuccess = false;
    }

    // Очистка формы
    private void CleanForm()
    {
        // Starts an empty form for the next request and attaches the token as PHPSESSID once a
        // session is open; before OpenSession succeeds, the form goes out without it.
        FormNetwork = new WWWForm();

        if ((SessionOpen) && (!string.IsNullOrEmpty(Token)))
        {
            FormNetwork.AddField("PHPSESSID", Token);
        }
    }

	/// <summary>
	/// Builds the same save_result command as SaveResult without sending it, and prefixes it with
	/// the level ID, server time and account ID, separated by spaces. E.g. index 0 mapped to ID 17,
	/// event 3, quants 4, energy 10 and result R give "17 &lt;time&gt; &lt;ID&gt;
	/// save_result^id_competitions:3~id_task:17~quants:4~energy:10~solve:R". An index that
	/// SelectionEvent has not added throws KeyNotFoundException.
	/// </summary>
	public string GetResult(string Result, int IndexLevel, int Energy, int Quants)
	{
		int IDLevel = DictionaryIndexToIDLevel[IndexLevel];


		string STR = "save_result" + DELIMETER_COMMAND + "id_competitions:" + CurrentIDevent + DELIMETER_PARAMETERS +
									 "id_task:" + IDLevel + DELIMETER_PARAMETERS + 
									 "quants:" + Quants +  DELIMETER_PARAMETERS + 
									 "energy:" + Energy +  DELIMETER_PARAMETERS +
					                 "solve:" + Result;

		return IDLevel + " " + GetServerTime().ToString () + " " + ID + " " + STR;
	}

    // Сохранение результата
    public IEnumerator SaveResult(string Result, int IndexLevel, int Energy, int Quants)
    {
        // Translates the player's level index into the server task ID; throws KeyNotFoundException
        // for an index SelectionEvent did not add.
        int IDLevel = DictionaryIndexToIDLevel[IndexLevel];

        string STR = "save_result" + DELIMETER_COMMAND + "id_competitions:" + CurrentIDevent + DELIMETER_PARAMETERS +
                                     "id_task:" + IDLevel + DELIMETER_PARAMETERS + 
                                     "quants:" + Quants +  DELIMETER_PARAMETERS + 
                                     "energy:" + Energy +  DELIMETER_PARAMETERS +
                                     "solve:" + Result;

        // Unlike CleanForm, attaches the token whether or not SessionOpen is set.
        FormNetwork = new WWWForm();
        FormNetwork.AddField("PHPSESSID", Token);
        FormNetwork.AddField("data",STR);
        ActiveSession = true;
        // StartCoroutine runs RequestToServer up to its first yield before returning, so Request
        // already holds the new WWW when the loop below reads it.
        StartCoroutine(RequestToServer());
        string[] Message = null;

        // Ожидание выполнения
        while (!Request.isDone)
        {
            yield return new WaitForSeconds(0.1f);
            // Ожидаем 5 секунд 
            StandbyTime = StandbyTime - 0.1f;

            // On timeout, clearing ActiveSession stops RequestToServer from restarting, and the
            // countdown is reset for the next request.
            if (StandbyTime <= 0)
            {
                ActiveSession = false;
                StandbyTime = 5;
                break;
            }
        }

        if (!Request.isDone)
        {
            textError = "Превышен лимит ожидания ответа.";
        }
        else
        {
            // Декодирование сообщения
            Message = Request.text.Split(DELIMETER_COMMAND);
            // Only an ok reply is handled: it appends "# <task ID>" to the game's local log file,
            // so an error reply or a timeout leaves no log line.
            if (Message[0] == "ok")
            {
                GameObject.Find("TGame").GetComponent <TGame>().log.AddLineLocalFile("# " + IDLevel);
                Debug.Log("Win " + IDLevel);
            }
        }
    }

    // Запрос на завершения мероприятия
    public IEnumerator Finish()
    {
        CleanForm();

        // Sends the finish command; the reply text is not read.
        FormNetwork.AddField("data", "finish");
        ActiveSession = true;
        StartCoroutine(RequestToServer());

        // Ожидание выполнения
        while (!Request.isDone)
        {
            yield return new WaitForSeconds(0.1f);
            // Ожидаем 5 секунд 
            StandbyTime = StandbyTime - 0.1f;

            if (StandbyTime <= 0)
            {
                ActiveSession = false;
                StandbyTime = 5;
                break;
            }
        }

        if (!Request.isDone)
        {
            textError = "Превышен лимит ожидания ответа.";
        }

        // Resets all progress flags and lists through Start after the request, whether it
        // succeeded or timed out.
        Start();
    }

    // Запрос на выход из учетной записи
    public IEnumerator Logout()
    {
        CleanForm();

        FormNetwork.AddField("data", "logout");
        ActiveSession = true;
        StartCoroutine(RequestToServer());
        string[] Message = null;

        // Ожидание выполнения
        while (!Request.isDone)
        {
            yield return new WaitForSeconds(0.1f);
            // Ожидаем 5 секунд 
            StandbyTime = StandbyTime - 0.1f;

            if (StandbyTime <= 0)
            {
                ActiveSession = false;
                StandbyTime = 5;
                break;
            }
        }

        if (!Request.isDone)
        {
            textError = "Превышен лимит ожидания ответа.";
        }
        else
        {
            Message = Request.text.Split(DELIMETER_COMMAND);

            if (Message[0] == "ok")
            {
                // Clearing SessionOpen makes CleanForm stop sending the token, and clearing
                // AuthorSuccess makes LoginInSystem authorize again; Token itself is kept.
                SessionOpen = false;
                AuthorSuccess = false;
            }
            else if (Message[0] == "error")
            {
                textError = Message[1];
            }
        }
    }

    // Загрузка информации о заданиях мероприятия
    public IEnumerator LoadLevelsEvent()
    {
        co = 0;
        // Only the briefings are cleared before loading; NameLevels keeps growing across runs, and
        // Levels entries are overwritten per index.
        Brifings = new Dictionary <int, string>();
        LoadSuccess = false;

        string tempSTR = string.Empty;

        // Loads levels strictly one after another in dictionary order, because each LoadLevel uses
        // the shared form and request.
        foreach (KeyValuePair <int, int>CurLevel in DictionaryIndexToIDLevel)
        {
                ActiveLoadLevel = true;
                StartCoroutine(LoadLevel(CurLevel.Key, CurLevel.Value));
                while (ActiveLoadLevel)
                {
                    // The very short wait amounts in practice to one poll per frame.
                    yield return new WaitForSeconds(0.0005f);
                }
                tempSTR = tempSTR + "ID:" + CurLevel.Value + " " + (NameLevels.Count > 0 ? NameLevels[NameLevels.Count - 1] : string.Empty) + "\r\n";
        }

        // Set even if some levels failed or timed out, because LoadLevel always clears
        // ActiveLoadLevel.
        LoadSuccess = true;
        yield return null;
    }

    // Загрузка уровня
    public IEnumerator LoadLevel(int Index, int IDLevel)
    {
        CleanForm();
        // Asks for one task, e.g. get_task^id:17.
        string command = "get_task" + DELIMETER_COMMAND + 
                         "id" + DELIMETER_PARAMETERS_EQUALS + IDLevel;
        FormNetwork.AddField("data", command);
        ActiveSession = true;
        StartCoroutine(RequestToServer());
        string[] Message = null;

        // Ожидание выполнения
        while (!Request.isDone)
        {
            yield return new WaitForSeconds(0.1f);
            // Ожидаем 5 секунд 
            StandbyTime = StandbyTime - 0.1f;

            if (StandbyTime <= 0)
            {
                ActiveSession = false;
                StandbyTime = 5;
                break;
            }
        }
        string NameLevel = string.Empty;
        if (!Request.isDone)
        {
            textError = "Превышен лимит ожидания ответа.";
        }
        else
        {
            // Декодирование сообщения
            Message = Request.text.Split(DELIMETER_COMMAND);
            Debug.Log(Request.text);

            if (Message[0] == "ok")
            {
                // Декодирование аргументов 
                string[] TempSTR = Message[1].Split(new char[] { DELIMETER_PARAMETERS }, 3);

                NameLevel = TempSTR[1];

                NameLevels.Add(NameLevel);
                NameToId[NameLevel] = Index;

                Brifings.Add(Brifings.Count, TempSTR[0]);
                // The rest splits once on '&' into the description and the level data; in the
                // example above, splitting the data on '\' gives Levels[Index] = [F, L, F].
                string[] TMPSTR = TempSTR[2].Split(new char[] { '&' }, 2);

                LevelDiscription.Add(TMPSTR[0]);
                string[] STRLevel = TMPSTR[1].Split(DELIMETER_LEVEL_COMMAND);

                Levels[Index] = STRLevel;
            }
            else if (Message[0] == "error")
            {
                textError = Message[1];
            }
        }

        // Cleared on every path, including error and timeout, so LoadLevelsEvent always moves on
        // to the next level.
        ActiveLoadLevel = false;
    }

    // Запрос на выбор мероприятия
    public IEnumerator SelectionEvent(int Index)
    {
        SelectionEventSuccess = false;
        // Index is a position from СheckListEvents; it throws KeyNotFoundException if that list
        // has not been loaded.
        CurrentIDevent = DictionaryIndexToIDEvent[Index];

        // Records the chosen event as "E <event ID>" in the local log before the request is sent,
        // so the line is written even if the request fails.
        GameObject.Find("TGame").GetComponent <TGame>().log.AddLineLocalFile("E " + CurrentIDevent);

        CleanForm();
        string command = "get_competition_tasks" + DELIMETER_COMMAND + "id" + DELIMETER_PARAMETERS_EQUALS + CurrentIDevent;
        FormNetwork.AddField("data", command);
        ActiveSession = true;
        StartCoroutine(RequestToServer());
        string[] Message = null;

        // Ожидание выполнения
        while (!Request.isDone)
        {
            yield return new WaitForSeconds(0.1f);
            // Ожидаем 5 секунд 
            StandbyTime = StandbyTime - 0.1f;

            if (StandbyTime <= 0)
            {
                ActiveSession = false;
                StandbyTime = 5;
                break;
            }
        }

        if (!Request.isDone)
        {
            textError = "Превышен лимит ожидания ответа.";
        }
        else
        {
            // Декодирование сообщения
            Message = Request.text.Split(DELIMETER_COMMAND);

            if (Message[0] == "ok")
            {
                // Декодирование аргументов 
                string[] TempSTR = Message[1].Split(DELIMETER_PARAMETERS);

                // Task IDs get consecutive indexes starting at CountLevel, e.g. payload 5~9~12
                // with CountLevel 0 gives {0:5, 1:9, 2:12} and CountLevel 3. Only Start resets
                // CountLevel, so a repeated call appends after the earlier tasks. A non-numeric or
                // empty ID throws FormatException.
                foreach (string CurID in TempSTR)
                {
                    DictionaryIndexToIDLevel.Add(CountLevel, int.Parse(CurID));

                    CountLevel++;
                }

                SelectionEventSuccess = true;

                Debug.Log(Request.text);
            }
            else if (Message[0] == "error")
            {
                textError = Message[1];
            }
        }
    }

    // Запрос на состояния мероприятия
    public IEnumerator StatusEvent(int Index)
    {
        StatusEventSuccess = false;

        // Uses a local ID, so the status check leaves CurrentIDevent unchanged.
        int StatusCurrentIDevent = DictionaryIndexToIDEvent[Index];

        CleanForm();
        string command = "get_competition_status" + DELIMETER_COMMAND + "id" + DELIMETER_PARAMETERS_EQUALS + StatusCurrentIDevent;
        FormNetwork.AddField("data", command);
        ActiveSession = true;
        StartCoroutine(RequestToServer());
        string[] Message = null;

        // Ожидание выполнения
        while (!Request.isDone)
        {
            yield return new WaitForSeconds(0.1f);
            // Ожидаем 5 секунд 
            StandbyTime = StandbyTime - 0.1f;

            if (StandbyTime <= 0)
            {
                ActiveSession = false;
                StandbyTime = 5;
                break;
            }
        }


        if (!Request.isDone)
        {
            textError = "Превышен лимит ожидания ответа.";
        }
        else
        {
            // Декодирование сообщения
            Message = Request.text.Split(DELIMETER_COMMAND);

            if (Message[0] == "ok")
            {
                // Декодирование аргументов 
                string[] TempSTR = Message[1].Split(DELIMETER_PARAMETERS);

                // Takes the value of the second payload field, the text between its first and
                // second ':'; e.g. state:open~start:T gives T, and the first field is not read.
                StartTimeEvent = TempSTR[1].Split(DELIMETER_PARAMETERS_EQUALS)[1];

                StatusEventSuccess = true;
            }
            else if (Message[0] == "error")
            {
                textError = Message[1];
            }
        }
    }

    // Запрос на просмотра списка мероприятий
    public IEnumerator СheckListEvents()
    {
        СheckListSuccess = false;
        CleanForm();
        FormNetwork.AddField("data", "competitions_list");
        ActiveSession = true;
        StartCoroutine(RequestToServer());
        string[] Message = null;

        // Ожидание выполнения
        while (!Request.isDone)
        {
            yield return new WaitForSeconds(0.1f);
            // Ожидаем 5 секунд 
            StandbyTime = StandbyTime - 0.1f;

            if (StandbyTime <= 0)
            {
                ActiveSession = false;
                StandbyTime = 5;
                break;
            }
        }

        if (!Request.isDone)
        {
            textError = "Превышен лимит ожидания ответа.";
        }
        else
        {
            // Декодирование сообщения
            Message = Request.text.Split(DELIMETER_COMMAND);

            if (Message[0] == "ok")
            {
                // Декодирование аргументов 
                string[] TempSTR = Message[1].Split(DELIMETER_PARAMETERS);
                string[] TempSTR2 = null;
                int TempID = 0;
                // The payload holds id:name pairs; each gets the next index after those already in
                // NameEvents. E.g. 4:Spring~7:Final on an empty list gives {0:4, 1:7} and names
                // [Spring, Final]. Only Start resets these collections, so a repeated call
                // appends.
                foreach (string CurEvent in TempSTR)
                {
                    TempSTR2 = CurEvent.Split(DELIMETER_PARAMETERS_EQUALS);
                    TempID = int.Parse(TempSTR2[0]);
                    DictionaryIndexToIDEvent.Add(NameEvents.Count, TempID);
                    NameEvents.Add(TempSTR2[1]);
                }

                СheckListSuccess = true;
            }
            else if (Message[0] == "error")
            {
                textError = Message[1];
            }
        }
    }

    // Запрос на подключение соответствующего аккаунта
    public IEnumerator Аuthorization(string _Login, string _Password)
    {
        AuthorSuccess = false;
        CleanForm();
        FormNetwork.AddField("data", "login" + DELIMETER_COMMAND +
                                     "login" + DELIMETER_PARAMETERS_EQUALS + _Login + DELIMETER_PARAMETERS +
                                     "password" + DELIMETER_PARAMETERS_EQUALS + _Password);

        ActiveSession = true;
        StartCoroutine(RequestToServer());
        string[] Message = null;

        // Ожидание выполнения
        while (!Request.isDone)
        {
            yield return new WaitForSeconds(0.1f);
            // Ожидаем 5 секунд 
            StandbyTime = StandbyTime - 0.1f;

            if (StandbyTime <= 0)
            {
                ActiveSession = false;
                StandbyTime = 5;
                break;
            }
        }

        if (!Request.isDone)
        {
            textError = "Превышен лимит ожидания ответа.";
        }
        else
        {
            // Декодирование сообщения
            Message = Request.text.Split(DELIMETER_COMMAND);

            if (Message[0] == "ok")
            {
                // Декодирование аргументов 
                string[] TempSTR = Message[1].Split(DELIMETER_PARAMETERS);
                // Reply fields are read by position, not by key: the account ID, the name and the
                // status, each taken after its ':'. E.g. id:42~name:N~status:S gives ID 42.
                ID = int.Parse(TempSTR[0].Split(DELIMETER_PARAMETERS_EQUALS)[1]);
                NameAccount = TempSTR[1].Split(DELIMETER_PARAMETERS_EQUALS)[1];
                StatusUser = TempSTR[2].Split(DELIMETER_PARAMETERS_EQUALS)[1];

                // The credentials are kept only after the server accepts them.
                Login = _Login;
                Password = _Password;

                AuthorSuccess = true;
            }
            else if (Message[0] == "error")
            {
                textError = Message[1];
            }
        }
    }

    // Запрос на открытия сессии
    public IEnumerator OpenSession()
    {
        // Adds connect=1 to the current form without calling CleanForm, so it goes out with
        // whatever fields FormNetwork already holds; right after Start that form is empty.
        FormNetwork.AddField("connect", "1");
        ActiveSession = true;
        StartCoroutine(RequestToServer());

        // Ожидание выполнения
        while (!SessionOpen)
        {
            yield return new WaitForSeconds(0.1f);
            // Ожидаем 5 секунд 
            StandbyTime = StandbyTime - 0.1f;

            if (StandbyTime <= 0)
            {
                ActiveSession = false;
                StandbyTime = 5;
                break;
            }

            // Ends the wait as soon as the reply arrives, because SessionOpen is set only after
            // the reply is parsed below.
            if (Request.isDone)
            {
                break;
            }
        }

        string[] Message = null;

        if (!Request.isDone)
        {
            textError = "Превышен лимит ожидания ответа.";
        }
        else
        {
            // Декодирование сообщения
            Message = Request.text.Split(DELIMETER_COMMAND);

            // An error reply is not handled here: SessionOpen stays false and textError is
            // unchanged.
            if (Message[0] == "ok")
            {
                // Декодирование аргументов 
                string[] TempSTR = Message[1].Split(DELIMETER_PARAMETERS);

                foreach (string CurrentArg in TempSTR)
                {
                    string[] TempSTR2 = CurrentArg.Split(DELIMETER_PARAMETERS_EQUALS);

                    // Fields are matched by key, so their order does not matter and unknown keys
                    // are ignored.
                    switch (TempSTR2[0]) // Определение типа аргумента
                    {
                    case "sess":        // Токен
                        Token = TempSTR2[1];
                        break;

                    case "serv_time":   // Системное время сервера

                            System.DateTime CurTime = System.DateTime.UtcNow;

                            // Server time arrives as dot-separated numbers
                            // year.month.day.hour.minute.second; a value outside DateTime's ranges
                            // throws.
                            string[] Tempstr = TempSTR2[1].Split('.');

                            Year = int.Parse(Tempstr[0]);
                            Month = int.Parse(Tempstr[1]);
                            Day = int.Parse(Tempstr[2]);
                            Hour = int.Parse(Tempstr[3]);
                            Minute = int.Parse(Tempstr[4]);
                            Second = int.Parse(Tempstr[5]);

                            ServerTime = new System.DateTime(Year, Month, Day, Hour, Minute, Second);

                            // Shifts the server value back one hour before the offset is computed;
                            // the TimeSpan arguments are days, hours, minutes, seconds and
                            // milliseconds.
                            ServerTime = ServerTime.Add(new System.TimeSpan(0, -1, 00, 00, 00));

                            // E.g. server hour 12 becomes 11; with local UTC at 10:00 the offset
                            // is +1 hour, which GetServerTime then adds to UtcNow.
                            timeSpan = ServerTime - CurTime;

                            break;

                        default:
                            break;
                    }
                }
                // Set only for an ok reply, after the token is stored, so CleanForm can attach the
                // token from then on.
                SessionOpen = true;
            }
        }
    }

    // Отправка запроса на сервер
    private IEnumerator RequestToServer()
    {
        // Resets the countdown so the caller's wait loop gives this request a full 5 seconds.
        StandbyTime = 5;
        // Passing form data makes WWW send a POST to cmd1.php on the selected server, with the
        // User-Agent header set in Start.
        Request = new WWW(ServerUrl + "/cmd1.php", FormNetwork.data, Headers);
        // Yielding a WWW resumes this coroutine only after the download finishes.
        yield return Request;

        if (!Request.isDone && ActiveSession == true)
        {
            StartCoroutine(RequestToServer());
        }
    }

    // Тестирование соединения с сервером
    public IEnumerator TestConnection()
    {
        // Pings the address paired with the current server URL in Initial.
        Ping p = new Ping(UrlsToIp[Urls[CurrentIndexUrl]]);
        // Ping is not a YieldInstruction, so this waits only one frame.
        yield return p;

        int kol = 0;
        // Allows at most 19 waits of 0.1 s, about 1.9 s in all, because kol reaching 20 ends the
        // loop before a twentieth wait.
        while (!p.isDone)
        {
            kol++;

            if (kol == 20)
                break;

            yield return new WaitForSeconds(0.1f);
        }

        // Success means only that the ping finished in time; its round-trip time is not read.
        if (p.isDone)
        {
            TestConnect = true;
        }
        else
        {
            textError = "Сервер временно недоступен!";
            TestConnect = false;
        }
    }

    // Текущее время сервера
    public System.DateTime GetServerTime()
    {
        // Server time is estimated as local UTC plus the offset measured at session open; before
        // OpenSession it equals UtcNow.
        System.DateTime CurrentTime = System.DateTime.UtcNow;
        CurrentTime = CurrentTime.Add(timeSpan);
        return CurrentTime;
    }

    // Вход в учетную запись
    public IEnumerator LoginInSystem(string Login, string Password)
    {
        // Тестирование подключения
        yield return StartCoroutine(TestConnection());

        // Ожидание успешного подключения 
        int Kol = 0;

        // The stages run in a fixed order: ping, session, authorization, event list. Each stage
        // starts only if its flag is still false and is then polled with up to 19 waits of 0.1 s.
        // A stage still unfinished after that ends the whole method with yield break, so the later
        // stages do not run. A failed ping leaves everything untouched.
        if (TestConnect)
        {
            // Открытие сессии
            if (!SessionOpen)
            {
                // The session request keeps its own 5-second timeout, longer than this wait, so it
                // can still finish and set SessionOpen after this method has given up.
                StartCoroutine(OpenSession());
            }

            // Ожидание успешного открытия сессии
            while (!SessionOpen)
            {
                Kol++;
                if (Kol == 20)
                {
                    yield break;
                }
                yield return new WaitForSeconds(0.1f);
            }

            if (TestConnect)
            {
                Kol = 0;

                if (!AuthorSuccess)
                {
                    StartCoroutine(Аuthorization(Login, Password));
                }

                // Ожидание успешной авторизации
                while (!AuthorSuccess)
                {
                    Kol++;
                    if (Kol == 20)
                    {
                        yield break;
                    }
                    yield return new WaitForSeconds(0.1f);
                }

                if (AuthorSuccess)
                {
                    // Logs "A <account ID> <server time> <login>" through the TGame component on
                    // this same GameObject.
                    GetComponent <TGame>().log.AddLineLocalFile("A " + ID + " " + GetServerTime().ToString () + " " + Login);
                }
                else
                {
                    yield return null;
                }
            }

            if (TestConnect)
            {
                Kol = 0;

                if (!СheckListSuccess)
                {
                    StartCoroutine(СheckListEvents());
                }

                // Ожидание успешного приёма списка мероприятий
                while (!СheckListSuccess)
                {
                    Kol++;
                    if (Kol == 20)
                    {
                        yield break;
                    }
                    yield return new WaitForSeconds(0.1f);
                }
            }
        }
    }

    // Выбор мероприятия
    public IEnumerator SelectEvents(int index)
    {
        // Тестирование подключения
        yield return StartCoroutine(TestConnection());

        // Ожидание успешного подключения 
        int Kol = 0;

        // Запрос на тестирования состояния мероприятия
        if (!StatusEventSuccess)
        {
            // Index is a position from СheckListEvents. After the ping is awaited, StatusEvent,
            // SelectionEvent and LoadLevelsEvent run in turn, each skipped when its flag is
            // already true and abandoned after up to 19 waits of 0.1 s.
            StartCoroutine(StatusEvent(index));
        }

        // Ожидание успешного ответа
        while (!StatusEventSuccess)
        {
            Kol++;
            if (Kol == 20)
            {
                yield break;
            }
            yield return new WaitForSeconds(0.1f);
        }

        // Запрос на выбора мероприятия
        Kol = 0;

        // These flags stay true until Start resets them, so a later call with another index skips
        // the steps already done.
        if (!SelectionEventSuccess)
        {
            StartCoroutine(SelectionEvent(index));
        }

        // Ожидание успешного ответа
        while (!SelectionEventSuccess)
        {
            Kol++;
            if (Kol == 20)
            {
                yield break;
            }
            yield return new WaitForSeconds(0.1f);
        }


        // Запрос на загрузку уровней
        Kol = 0;

        if (!LoadSuccess)
        {
            // LoadLevelsEvent keeps running after this wait gives up, since yield break here does
            // not stop coroutines started with StartCoroutine.
            StartCoroutine(LoadLevelsEvent());
        }

        // Ожидание успешного ответа
        while (!LoadSuccess)
        {
            Kol++;
            if (Kol == 20)
            {
                yield break;
            }
            yield return new WaitForSeconds(0.1f);
        }
    }

    /// <summary>
    /// Asks which tasks an account has solved in an event and hands the IDs to the game's log
    /// through its Set method; TrueGet_Result reports success.
    /// </summary>
    public IEnumerator Get_Result(int ID_acc, int Id_Event)
    {
        TrueGet_Result = false;
        CleanForm();

        FormNetwork.AddField("data", "get_solved_for_acc" + DELIMETER_COMMAND +
                                     "id_competitions:" + Id_Event + DELIMETER_PARAMETERS +
                                     "account_id:" + ID_acc);
        ActiveSession = true;
        StartCoroutine(RequestToServer());

        string[] Message = null;

        // Ожидание выполнения
        while (!Request.isDone)
        {
            yield return new WaitForSeconds(0.1f);
            // Ожидаем 5 секунд 
            StandbyTime = StandbyTime - 0.1f;

            if (StandbyTime <= 0)
            {
                ActiveSession = false;
                StandbyTime = 5;
                break;
            }
        }

        if (!Request.isDone)
        {
            textError = "Превышен лимит ожидания ответа.";
        }
        else
        {
            // Декодирование сообщения
            Message = Request.text.Split(DELIMETER_COMMAND);
            if (Message[0] == "ok")
            {
                // IDs are comma-separated and empty entries are skipped, e.g. 3,8, gives [3, 8]; a
                // non-numeric entry throws FormatException.
                string[] TempSTR = Message [1].Split(DELIMETER_PARAMETERS_KEY_VALUE);
                ID_levels = new List <int> ();
                foreach (string sub in TempSTR)
                {
                    if (sub == string.Empty)
                    {
                        continue;
                    }

                    ID_levels.Add(int.Parse(sub));
                }
                TrueGet_Result = true;
                GameObject.Find("TGame").GetComponent <TGame>().log.Set(ID_levels);
            }
            else if (Message[0] == "error")
            {
                textError = Message[1];
            }
        }
    }

    /// <summary>
    /// Resends each logged result in list order and waits for one to finish before starting the
    /// next, which keeps the shared request fields to one request at a time.
    /// </summary>
    public IEnumerator OutParametrs(List <ParserLogs.Parametrs> InputResult)
    {
        foreach (ParserLogs.Parametrs CurParametrs in InputResult)
        {
            yield return StartCoroutine(Save_result(CurParametrs));
        }
    }

    /// <summary>
    /// Resends one result read from the log. Solve holds a full command such as save_result^params;
    /// the text after the first '^' becomes the parameters of a save_unsaved_solves command,
    /// followed by a fixed server_time field and the account ID.
    /// </summary>
    public IEnumerator Save_result(ParserLogs.Parametrs InputResult)
    {
        string[] temp = InputResult.Solve.Split(DELIMETER_COMMAND);
        CleanForm();
        FormNetwork.AddField("data", "save_unsaved_solves" + DELIMETER_COMMAND + temp[1] + DELIMETER_PARAMETERS + "server_time:2015.04.03.12.05.02" + DELIMETER_PARAMETERS + "account_id:" + InputResult.ID_Account);
        
        ActiveSession = true;
        string STR_Debug = string.Empty;
        StartCoroutine(RequestToServer());

             // Ожидание выполнения
        while (!Request.isDone)
        {
            yield return new WaitForSeconds(0.1f);
            // Ожидаем 5 секунд 
            StandbyTime = StandbyTime - 0.1f;

            if (StandbyTime <= 0)
            {
                ActiveSession = false;
                StandbyTime = 5;
                break;
            }
        }

        if (!Request.isDone)
        {
            textError = "Превышен лимит ожидания ответа.";
        }
        else
        {
            string[] Message = null;
            // Декодирование сообщения
            Message = Request.text.Split(DELIMETER_COMMAND);

            STR_Debug += Message[0];

            // Any reply other than ok counts as a failure; a timeout changes neither counter.
            if (Message[0] == "ok")
            {
                NumberOk++;
            }
            else
            {
                NumberDef++;
            }
        }
        // STR_Debug holds the reply status, or is empty after a timeout.
        Debug.Log(STR_Debug + "Win: " + NumberOk + "/" + Count_All + "; Def:" + NumberDef + "/" + Count_All );

    }
}
