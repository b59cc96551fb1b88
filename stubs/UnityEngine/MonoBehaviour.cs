// Stand-in for the engine (UnityEngine): scene objects, components, coroutines and the frame loop,
// run as the engine runs them. A host builds the scene with new GameObject(name) and AddComponent<T>(),
// then runs frames with Engine.Frame() or Engine.Run(seconds) and clicks a label with Engine.Click(label).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class GameObject
    {
        internal static readonly List <GameObject> Scene = new List <GameObject>();

        internal readonly List <MonoBehaviour> Components = new List <MonoBehaviour>();

        public readonly string name;

        public GameObject(string name)
        {
            this.name = name;
            Scene.Add(this);
        }

        public static GameObject Find(string name)
        {
            return Scene.Find(o => o.name == name);
        }

        public T AddComponent <T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            component.gameObject = this;

            // As a scene load does: public string fields left null become "", public List fields empty lists
            foreach (FieldInfo field in typeof(T).GetFields())
            {
                if (field.GetValue(component) != null)
                {
                    continue;
                }

                if (field.FieldType == typeof(string))
                {
                    field.SetValue(component, string.Empty);
                }
                else if (field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(List <>))
                {
                    field.SetValue(component, Activator.CreateInstance(field.FieldType));
                }
            }

            Components.Add(component);
            return component;
        }

        public T GetComponent <T>()
        {
            return Components.OfType <T>().FirstOrDefault();
        }
    }

    public class MonoBehaviour
    {
        public GameObject gameObject;

        internal bool started;

        public T GetComponent <T>()
        {
            return gameObject.GetComponent <T>();
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Engine.Begin(routine);
        }
    }

    public sealed class Coroutine
    {
        internal IEnumerator routine;

        internal object wait;        // What it yielded last

        internal double resumeAt;    // For WaitForSeconds: when it may go on

        internal bool done;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class Engine
    {
        private static readonly List <Coroutine> running = new List <Coroutine>();

        private static readonly Stopwatch clock = Stopwatch.StartNew();

        internal static string clicked;  // The label clicked for the next frame

        internal static Coroutine Begin(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { routine = routine };
            Step(coroutine);
            return coroutine;
        }

        // Runs the coroutine to its next yield
        private static void Step(Coroutine coroutine)
        {
            bool more = false;
            Call(() => more = coroutine.routine.MoveNext());

            if (!more)
            {
                coroutine.done = true;
                return;
            }

            coroutine.wait = coroutine.routine.Current;
            if (coroutine.wait is WaitForSeconds wait)
            {
                coroutine.resumeAt = clock.Elapsed.TotalSeconds + wait.seconds;
            }
            running.Add(coroutine);
        }

        private static bool Due(Coroutine coroutine)
        {
            switch (coroutine.wait)
            {
            case WWW request:
                return request.isDone;
            case Coroutine other:
                return other.done;
            case WaitForSeconds _:
                return clock.Elapsed.TotalSeconds >= coroutine.resumeAt;
            default:
                return true;
            }
        }

        // Calls Start or OnGUI, private or public, where the component has it
        private static void Send(string message)
        {
            foreach (MonoBehaviour component in GameObject.Scene.SelectMany(o => o.Components).ToList())
            {
                if (message == "Start")
                {
                    if (component.started)
                    {
                        continue;
                    }
                    component.started = true;
                }

                MethodInfo method = component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
                if (method != null)
                {
                    Call(() => method.Invoke(component, null));
                }
            }
        }

        // An exception ends what threw it and is logged, as the engine does
        private static void Call(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Console.WriteLine((e as TargetInvocationException)?.InnerException ?? e);
            }
        }

        // One frame: Start on each new component, the due coroutines, then OnGUI
        public static void Frame()
        {
            Send("Start");

            foreach (Coroutine coroutine in running.ToList())
            {
                if (Due(coroutine))
                {
                    running.Remove(coroutine);
                    Step(coroutine);
                }
            }

            GUILayout.Lines.Clear();
            Send("OnGUI");
            clicked = null;
        }

        // Frames until no coroutine runs or the seconds have passed; true when none runs
        public static bool Run(float seconds)
        {
            double until = clock.Elapsed.TotalSeconds + seconds;
            do
            {
                Thread.Sleep(15);
                Frame();
            }
            while (running.Count > 0 && clock.Elapsed.TotalSeconds < until);

            return running.Count == 0;
        }

        // The host clicks the label: its Button is true in the next frame
        public static void Click(string label)
        {
            clicked = label;
        }

        // An empty scene, as before a scene load
        public static void Reset()
        {
            GameObject.Scene.Clear();
            running.Clear();
        }
    }
}
