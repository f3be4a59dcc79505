// Scene player: the host's part of the Unity stand-in, and the program's entry point. It builds
// the scene objects the scripts look up, runs Unity's frame loop at the target frame rate and
// takes one command a line from standard input, one command a frame (see the README).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;

public static class ScenePlayer
{
    public static void Main(string[] args)
    {
        Load(args.Contains("--editor"));

        BlockingCollection<string> commands = new BlockingCollection<string>();
        Thread reader = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
                commands.Add(line);
            commands.CompleteAdding();
        });
        reader.IsBackground = true;
        reader.Start();

        mNextFrame = DateTime.Now;
        string command;
        do
        {
            if (!commands.TryTake(out command))
                command = commands.IsCompleted ? "quit" : null;
        }
        while (Run(command));
    }

    // Set when frames keep to the target frame rate in real time; tests run them at once.
    private static DateTime? mNextFrame;

    // Builds the scene in the working folder: the app folder is the working folder.
    public static void Load(bool editor)
    {
        Scene.objects.Clear();
        Scene.behaviours.Clear();
        Scene.pendingStarts.Clear();
        Scene.invokes.Clear();
        Scene.pendingDestroys.Clear();
        Camera.all.Clear();
        Time.time = 0;

        Application.dataPath = Path.Combine(Directory.GetCurrentDirectory(), "Assets");
        Application.isEditor = editor;
        PlayerPrefs.Load("PlayerPrefs.txt");

        new GameObject("Main Camera").AddComponent<Camera>();
        new GameObject("ZoomCamera").AddComponent<Camera>();
        new GameObject("Dials");
        foreach (string name in new[] { "Graph Text", "XLabelText", "ZLabelText", "XLabelText2", "ZLabelText2" })
            new GameObject(name).AddComponent<TextMesh>();

        GameObject grid = new GameObject("Grid");
        grid.AddComponent<AudioSource>();
        grid.AddComponent<AudioSource>();
        grid.AddComponent<Main>();
    }

    // Runs one frame with one command; a null command just runs a frame. False once it has quit.
    public static bool Run(string command)
    {
        string[] words = (command ?? string.Empty).Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        string verb = words.Length > 0 ? words[0] : string.Empty;
        int frames = 1;
        KeyCode heldKey = KeyCode.None;
        try
        {
            switch (verb)
            {
                case "": break;
                case "wait": frames = int.Parse(words[1]); break;
                case "key": Press(Enum.Parse<KeyCode>(words[1])); break;
                case "hold":
                    heldKey = Enum.Parse<KeyCode>(words[1]);
                    frames = int.Parse(words[2]);
                    Press(heldKey);
                    break;
                case "click":
                    string[] click = command.Trim().Substring(5).Trim().Split(' ');
                    int number = 1;
                    bool numbered = click.Length > 1 && int.TryParse(click[click.Length - 1], out number);
                    Scene.pendingClickNumber = numbered ? number : 1;
                    Scene.pendingClickText = string.Join(" ", numbered ? click.Take(click.Length - 1) : click);
                    break;
                case "type":
                    Scene.pendingFieldNumber = int.Parse(words[1]);
                    Scene.pendingFieldText = words.Length > 2 ? words[2] : string.Empty;
                    break;
                case "mouse":
                    Input.mousePosition = new Vector3(Number(words[1]), Number(words[2]), 0);
                    break;
                case "button":
                    int button = int.Parse(words[1]);
                    bool pressed = words[2] == "down";
                    Input.buttonHeld[button] = pressed;
                    Input.buttonDown[button] = pressed;
                    Event.current.type = pressed ? EventType.MouseDown : EventType.MouseUp;
                    break;
                case "scroll": Input.scroll = Number(words[1]); break;
                case "pick": SendToObject(words[1], "OnMouseDown"); break;
                case "enter": SendToObject(words[1], "OnMouseEnter"); break;
                case "screen": break;
                case "quit":
                    // On quit each behaviour gets only OnDestroy, with no OnApplicationQuit sent
                    // before it as Unity does.
                    foreach (MonoBehaviour behaviour in Scene.behaviours.ToArray())
                        behaviour.SendMessage("OnDestroy");
                    PlayerPrefs.Save("PlayerPrefs.txt");
                    return false;
                default:
                    Console.Error.WriteLine("unknown command: " + command);
                    break;
            }
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
        {
            Console.Error.WriteLine("bad command: " + command);
        }

        for (int i = 0; i < frames; i++)
            Frame(i < frames - 1 ? heldKey : KeyCode.None);
        if (verb == "click" && Scene.pendingClickText != null)
            Console.Error.WriteLine("nothing to click: " + Scene.pendingClickText);
        Scene.pendingClickText = null;
        if (verb == "screen")
            Console.Write(Dump());
        return true;
    }

    // The text of the last GUI pass, the TextMeshes, the cameras and the sounds playing.
    public static string Dump()
    {
        List<string> lines = new List<string>(Scene.drawn);
        foreach (GameObject o in Scene.objects)
        {
            foreach (TextMesh mesh in o.GetComponents<TextMesh>())
                lines.Add("text \"" + o.name + "\": " + mesh.text);
            foreach (Camera camera in o.GetComponents<Camera>())
                lines.Add("camera \"" + o.name + "\" " + (camera.isOrthoGraphic ? "orthographic " : "perspective ") + camera.transform.position
                    + " size " + camera.orthographicSize.ToString(CultureInfo.InvariantCulture) + " background " + camera.backgroundColor);
            foreach (AudioSource source in o.GetComponents<AudioSource>().Where(s => s.isPlaying))
                lines.Add("audio playing \"" + (source.clip == null ? string.Empty : source.clip.name) + "\"");
        }
        return string.Join(Environment.NewLine, lines) + Environment.NewLine;
    }

    private static float Number(string text)
    {
        return float.Parse(text, CultureInfo.InvariantCulture);
    }

    private static void Press(KeyCode key)
    {
        Input.held.Add(key);
        Input.down.Add(key);
    }

    private static void SendToObject(string name, string message)
    {
        GameObject target = GameObject.Find(name);
        if (target == null)
        {
            Console.Error.WriteLine("no object: " + name);
            return;
        }
        foreach (MonoBehaviour behaviour in target.GetComponents<MonoBehaviour>())
            behaviour.SendMessage(message);
    }

    private static void Frame(KeyCode keepHeld)
    {
        // With targetFrameRate left at its default of -1, frames here are paced at 30 a second,
        // where a Unity desktop player runs as fast as it can.
        int frameRate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 30;
        if (mNextFrame.HasValue)
        {
            mNextFrame = mNextFrame.Value.AddSeconds(1.0 / frameRate);
            TimeSpan wait = mNextFrame.Value - DateTime.Now;
            if (wait > TimeSpan.Zero)
                Thread.Sleep(wait);
        }
        // deltaTime is always one step at the target rate rather than the measured time of the
        // last frame as in Unity, so Time.time moves by the same amount even when a frame runs
        // late or tests run frames at once.
        Time.deltaTime = 1f / frameRate;
        Time.time += Time.deltaTime;
        Event.current.mousePosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);

        MonoBehaviour[] starting = Scene.pendingStarts.ToArray();
        Scene.pendingStarts.Clear();
        foreach (MonoBehaviour behaviour in starting.Where(b => !b.mDestroyed))
            behaviour.SendMessage("Start");

        foreach (MonoBehaviour behaviour in Scene.behaviours.ToArray().Where(b => !b.mDestroyed))
            behaviour.SendMessage("Update");

        foreach (Scene.Invoke invoke in Scene.invokes.ToArray())
        {
            for (; invoke.next <= Time.time && !invoke.target.mDestroyed; invoke.next += Math.Max(invoke.rate, 1e-4f))
                invoke.target.SendMessage(invoke.method);
        }

        Scene.drawn = new List<string>();
        Scene.indent = 0;
        Scene.fieldCount = 0;
        Scene.clickCount = 0;
        GUI.contentColor = Color.white;
        foreach (MonoBehaviour behaviour in Scene.behaviours.ToArray().Where(b => !b.mDestroyed))
            behaviour.SendMessage("OnGUI");
        Scene.pendingFieldNumber = 0;

        foreach (UnityEngine.Object o in Scene.pendingDestroys.ToArray())
            o.DestroyNow();
        Scene.pendingDestroys.Clear();

        // A key pressed this frame is released in the next, unless it is held on; mouse events
        // last one frame.
        Input.up.Clear();
        Input.up.UnionWith(Input.held.Where(k => k != keepHeld));
        Input.held.RemoveWhere(k => k != keepHeld);
        Input.down.Clear();
        Array.Clear(Input.buttonDown);
        Input.scroll = 0;
        Event.current.type = EventType.Repaint;
    }
}
