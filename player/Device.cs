// The start: does the Unity player's part for one device and no more (../shared/PLAYER.md). It
// builds the scene that the editor held, runs the frame loop, feeds it the commands typed on
// standard input and prints what the screen shows.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

/// <summary>
/// Command may be called from any thread, while Frame and all the other state belong to the one
/// loop thread that calls it.
/// </summary>
public class Device
{
    /// <summary>
    /// Command fills this from the input thread, and only Frame drains it. A null entry stands for
    /// the end of input.
    /// </summary>
    private readonly ConcurrentQueue<string> commands = new ConcurrentQueue<string>();

    /// <summary>
    /// Run queues input actions here, and Frame plays one of them per frame, so a click's MouseDown
    /// and MouseUp fall in separate frames. No new command is read while any of them are left.
    /// </summary>
    private readonly Queue<Action> steps = new Queue<Action>();

    private readonly List<Event> events = new List<Event>();

    private readonly Stopwatch clock = Stopwatch.StartNew();

    private float wait_until;

    private bool input_ended;

    private string screen;

    public MainController game;

    public Device(string address, bool multitouch)
    {
        Network.address = address;
        Input.multiTouchEnabled = multitouch;
        GameObject camera = new GameObject("Main Camera", "MainCamera");
        camera.transform.position = new Vector3(0, 10, 0);
        camera.AddComponent<Camera>();
        game = camera.AddComponent<MainController>();
        game.menu_bg = (Texture2D)Resources.Load("menu_bg");
        game.logo = (Texture2D)Resources.Load("logo");
        game.sliderkey_candy = (Texture2D)Resources.Load("sliderkey_candy");
        game.sliderkey_time = (Texture2D)Resources.Load("sliderkey_time");
        camera.AddComponent<AudioSource>();
        camera.AddComponent<NetworkView>();
        Box("Table", "Untagged", new Vector3(0, -50, 0), new Vector3(2000, 100, 2000));
        // Walls just off the table's edges (x = +-5.12, z = +-3), deep enough to hold a flicked candy or bowl.
        Wall(0, new Vector3(-505.12f, 0, 0), new Vector3(1000, 100, 2006));
        Wall(1, new Vector3(0, 0, 503), new Vector3(10.24f, 100, 1000));
        Wall(2, new Vector3(505.12f, 0, 0), new Vector3(1000, 100, 2006));
        Wall(3, new Vector3(0, 0, -503), new Vector3(10.24f, 100, 1000));
        // Each template is taken out of GameObject.scene, which Frame scans for scripts to start,
        // and kept in Resources.prefabs under its name.
        Prefab("jellybean", "candy", 0.3f);
        Prefab("bowl", "bowl", 1);
    }

    public void Command(string line) => commands.Enqueue(line);

    // One frame; false once the game quit or the input ended.
    public bool Frame()
    {
        Time.time = (float)clock.Elapsed.TotalSeconds;
        Input.touches = new Touch[0];
        events.Clear();
        // Commands that queue no step (wait, look or an unknown one) run at once and reading goes
        // on, so look followed by click falls in one frame. After wait 1, reading stops here until
        // a second has passed.
        while (steps.Count == 0 && Time.time >= wait_until && !input_ended && commands.TryDequeue(out string line))
        {
            Run(line);
        }
        if (steps.Count > 0)
        {
            steps.Dequeue()();
        }
        Network.Poll();
        // This takes a snapshot of the scene, so objects created by these Start calls are started
        // in the next frame.
        foreach (MonoBehaviour script in GameObject.scene.ToArray().SelectMany(o => o.components.OfType<MonoBehaviour>()).Where(s => !s.started))
        {
            script.started = true;
            script.owner.Call("Start");
        }
        GameObject.Broadcast("FixedUpdate");
        Physics.Step(0.02f);
        GameObject.Broadcast("Update");
        // Each queued event gets its own OnGUI pass, and a Repaint pass always comes last.
        // Input.keyDown is cleared in the repaint, so GetKeyDown holds in FixedUpdate, Update and
        // the KeyDown pass but not in the repaint.
        foreach (Event e in events.Append(new Event { type = EventType.Repaint }))
        {
            if (e.type == EventType.Repaint)
            {
                Input.keyDown = null;
                GUI.drawn.Clear();
            }
            Event.current = e;
            GUI.modal = false;
            GameObject.Broadcast("OnGUI");
            GUI.EndPass();
        }
        // This carries the last repaint's modal state into the next frame, so Hit already blocks
        // controls under a window in event passes that run before ModalWindow is called.
        GUI.modalBefore = GUI.modal;
        if (string.Join(" | ", GUI.drawn) != screen)
        {
            screen = string.Join(" | ", GUI.drawn);
            Console.WriteLine("screen: " + screen);
        }
        // input_ended is set only when the null is read, and the wait gate also holds that read
        // back, so a trailing wait still runs out before the end.
        if (Application.quitting || input_ended && steps.Count == 0)
        {
            GameObject.Broadcast("OnApplicationQuit");
            return false;
        }
        return true;
    }

    private void Run(string line)
    {
        if (line == null)
        {
            input_ended = true;
            return;
        }
        // Every word after the first is read as a float, and any that fails to parse becomes 0:
        // click 10 abc gives (10, 0). A command with too few numbers makes the indexing below
        // throw.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        float[] numbers = words.Skip(1).Select(w => float.TryParse(w, out float n) ? n : 0).ToArray();
        switch (words.FirstOrDefault())
        {
            case "click":
                Mouse(EventType.MouseDown, numbers[0], numbers[1]);
                Mouse(EventType.MouseUp, numbers[0], numbers[1]);
                break;
            case "drag":
                Mouse(EventType.MouseDown, numbers[0], numbers[1]);
                Stroke(numbers, (x, y) => Mouse(EventType.MouseDrag, x, y));
                Mouse(EventType.MouseUp, numbers[2], numbers[3]);
                break;
            case "touch":
                Finger(TouchPhase.Began, numbers[0], numbers[1]);
                Stroke(numbers, (x, y) => Finger(TouchPhase.Moved, x, y));
                Finger(TouchPhase.Ended, numbers[2], numbers[3]);
                break;
            case "key":
                KeyCode key = Enum.Parse<KeyCode>(words[1]);
                steps.Enqueue(() =>
                {
                    Input.keyDown = key;
                    events.Add(new Event { type = EventType.KeyDown, keyCode = key });
                });
                steps.Enqueue(() => events.Add(new Event { type = EventType.KeyUp, keyCode = key }));
                break;
            case "type":
                // This keeps the rest of the line after type and one space, with inner spaces
                // kept: type hi there gives hi there, which the next TextField drawn takes up.
                string text = line.Substring(line.IndexOf("type") + 5);
                steps.Enqueue(() => GUI.typed = text);
                break;
            case "tilt":
                steps.Enqueue(() => Input.acceleration = new Vector3(numbers[0], numbers[1], numbers[2]));
                break;
            case "wait":
                wait_until = Time.time + numbers[0];
                break;
            case "look":
                // This lists every object with a candy component, bowls included, with its
                // position turned into screen pixels. For example, x = -5.12, z = 3 gives 0,0, and
                // x = 5.12, z = -3 gives 1024,600.
                foreach (candy thing in GameObject.scene.Select(o => o.GetComponent("candy")).OfType<candy>())
                {
                    Vector3 p = thing.transform.position;
                    Console.WriteLine($"object: {thing.tag} {thing.color.r},{thing.color.g},{thing.color.b} at {Math.Round(p.x * 100 + 512)},{Math.Round(300 - p.z * 100)}");
                }
                Console.WriteLine("look: " + screen);
                break;
            default:
                Console.WriteLine("unknown command: " + line);
                break;
        }
    }

    // The points between a stroke's two ends, a frame each.
    private void Stroke(float[] numbers, Action<float, float> at)
    {
        // This gives five evenly spaced points at sixths of the way, leaving the ends out: from
        // 0,0 to 60,0 it gives x = 10, 20, 30, 40 and 50.
        for (int i = 1; i <= 5; i++)
        {
            at(numbers[0] + (numbers[2] - numbers[0]) * i / 6, numbers[1] + (numbers[3] - numbers[1]) * i / 6);
        }
    }

    private void Mouse(EventType type, float x, float y)
    {
        steps.Enqueue(() =>
        {
            // Commands give y from the top, but Input.mousePosition counts from the bottom of a
            // 600-high screen, so y = 100 becomes 500 there, while the GUI event keeps 100.
            Input.mousePosition = new Vector3(x, 600 - y, 0);
            events.Add(new Event { type = type, mousePosition = new Vector2(x, y) });
        });
    }

    // A touch, as on a touch device: Input.mousePosition follows the finger.
    private void Finger(TouchPhase phase, float x, float y)
    {
        steps.Enqueue(() =>
        {
            Input.mousePosition = new Vector3(x, 600 - y, 0);
            Input.touches = new[] { new Touch { phase = phase, position = new Vector2(x, 600 - y) } };
        });
    }

    private GameObject Box(string name, string tag, Vector3 position, Vector3 size)
    {
        GameObject box = new GameObject(name, tag);
        box.transform.position = position;
        box.AddComponent<UnityEngine.Collider>().size = size;
        return box;
    }

    private void Wall(int side, Vector3 position, Vector3 size)
    {
        GameObject wall = Box("Wall", "wall", position, size);
        wall.collider.isTrigger = true;
        wall.AddComponent<playerwall>().side = side;
    }

    private void Prefab(string name, string tag, float size)
    {
        GameObject prefab = Box(name, tag, Vector3.zero, new Vector3(size, size, size));
        prefab.AddComponent<candy>();
        prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<Renderer>();
        GameObject.scene.Remove(prefab);
        Resources.prefabs[name] = prefab;
    }
}
