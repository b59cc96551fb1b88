using UnityEngine;
using Torvilor_Bot_Core;

public class TGame : MonoBehaviour
{
    public ParserLogs log = new ParserLogs();

    public string ServerList;   // Список серверов "url=ip[=имя];…"

    public string VerBuild;     // Версия сборки

    // Стартовые установки
    private void Start()
    {
        GetComponent <Network>().Initial(ServerList, VerBuild);
    }
}
