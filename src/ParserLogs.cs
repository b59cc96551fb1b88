using System.Collections.Generic;
using System.IO;

namespace Torvilor_Bot_Core
{
    public class ParserLogs
    {
        // Решение, сохранённое без связи с сервером
        public class Parametrs
        {
            public string Solve;

            public int ID_Account;
        }

        public string LocalFile = "log.txt"; // Локальный файл журнала

        public List <int> ID_levels = new List <int>(); // Успешно сыгранные уровни

        // Добавление строки в локальный файл
        public void AddLineLocalFile(string Line)
        {
            File.AppendAllText(LocalFile, Line + "\n");
        }

        public void Set(List <int> IDs)
        {
            ID_levels = IDs;
        }
    }
}
