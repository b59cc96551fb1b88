// Stand-in for the engine (UnityEngine): the immediate-mode GUI, drawn as text lines, the screen,
// the remembered preferences (a key=value file) and the log (standard output).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class GUILayoutOption
    {
    }

    public static class GUILayout
    {
        public static readonly List <string> Lines = new List <string>();  // The panel as drawn in the last frame

        private static string row;  // The horizontal group being drawn, or null

        private static void Draw(string item)
        {
            if (row != null)
            {
                row += item;
            }
            else
            {
                Lines.Add(item);
            }
        }

        public static void Space(float pixels)
        {
            Draw(string.Empty);
        }

        public static void BeginHorizontal()
        {
            row = string.Empty;
        }

        public static void EndHorizontal()
        {
            Lines.Add(row);
            row = null;
        }

        public static void Label(string text)
        {
            Draw(text);
        }

        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption();
        }

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            Draw("[" + text + "]");
            return text;
        }

        public static string PasswordField(string password, char maskChar, int maxLength, params GUILayoutOption[] options)
        {
            Draw("[" + new string(maskChar, password.Length) + "]");
            return password;
        }

        public static bool Toggle(bool value, string text)
        {
            Draw((value ? "[x] " : "[ ] ") + text);
            return value;
        }

        // True in the frame in which the host clicks this label
        public static bool Button(string text)
        {
            Draw("<" + text + ">");
            return text == Engine.clicked;
        }
    }

    public static class Screen
    {
        public static int width
        {
            get { return 1024; }
        }

        public static int height
        {
            get { return 768; }
        }
    }

    // Read from PlayerPrefs.txt in the working folder, one key=value a line
    public static class PlayerPrefs
    {
        private static Dictionary <string, string> Read()
        {
            Dictionary <string, string> prefs = new Dictionary <string, string>();
            if (File.Exists("PlayerPrefs.txt"))
            {
                foreach (string line in File.ReadAllLines("PlayerPrefs.txt"))
                {
                    string[] pair = line.Split('=', 2);
                    if (pair.Length == 2)
                    {
                        prefs[pair[0]] = pair[1];
                    }
                }
            }
            return prefs;
        }

        public static bool HasKey(string key)
        {
            return Read().ContainsKey(key);
        }

        public static string GetString(string key)
        {
            return Read().GetValueOrDefault(key, string.Empty);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }
}
