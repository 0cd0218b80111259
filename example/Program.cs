// The example: does Unity's part for the game, with the engine's stand-in in stubs/UnityEngine.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// Runs before Build and before any frame, so the scripts see Android from their first Start;
// without the flag the platform keeps the stub's default, LinuxPlayer.
if (args.Contains("--android")) {
    Application.platform = RuntimePlatform.Android;
}
GameObject root = Example.Build();
// 第一帧：Main.Start
Engine.Frame(1f / Example.FPS);
Console.Write("== first frame\n" + Example.Screen(root));
string line;
// quitAsked is checked before each read, so a frame that calls Application.Quit ends the loop
// without waiting for more input; end of input (null) also ends it.
while (!Application.quitAsked && (line = Console.ReadLine()) != null) {
    if (!Example.Do(root, line)) {
        Console.WriteLine("commands: start, stop, temp, drag DX DY, wait SECONDS, back");
        continue;
    }
    Console.Write("== " + line + "\n" + Example.Screen(root));
}
if (Application.quitAsked) {
    Console.WriteLine("quit");
}

public static class Example {
    public const int FPS = 60;

    // 搭建场景：720 x 1080 的画布，原点在中心，挂着 Main
    public static GameObject Build() {
        // Positions are local to the parent and the canvas sits at the origin, so its edges are at
        // x = ±360 and y = ±540, with top at 500 and down at -500 just inside them.
        GameObject canvas = add(null, "canvas", 0, 0, 720, 1080);
        GameObject top = add(canvas, "top", 0, 500, 720, 80);
        add(top, "time", -200, 0, 200, 60).AddComponent<Text>();
        add(top, "size", 200, 0, 200, 60).AddComponent<Text>();
        add(add(canvas, "tips", 0, 0, 300, 100), "text", 0, 0, 300, 100).AddComponent<Text>();
        // goEnemy and goBullet fill the canvas at (0, 0), so a child's local position equals its
        // canvas position, which is what the tests compare.
        GameObject enemy = add(add(canvas, "goEnemy", 0, 0, 720, 1080), "enemy", -310, 540, 100, 100);
        enemy.AddComponent<Image>();
        enemy.AddComponent<Enemy>();
        GameObject player = add(canvas, "player", 0, -300, 100, 100);
        player.AddComponent<Image>();
        player.AddComponent<Player>();
        add(add(canvas, "goBullet", 0, 0, 720, 1080), "bullet", 0, 0, 10, 50).AddComponent<Image>();
        GameObject down = add(canvas, "down", 0, -500, 720, 80);
        string[] buttons = { "start", "stop", "temp" };
        for (int i = 0; i < buttons.Length; i++) {
            // For i = 0, 1, 2 the buttons land at x = -240, 0 and 240; Do finds them by the paths
            // down/start, down/stop and down/temp.
            add(down, buttons[i], 240 * (i - 1), 0, 200, 60).AddComponent<Button>();
        }
        // 美术资源不在代码里：空白占位
        GameObject temp = add(canvas, "temp", 0, 0, 600, 800);
        temp.AddComponent<Image>();
        temp.SetActive(false);
        canvas.AddComponent<Main>();
        return canvas;
    }

    private static GameObject add(GameObject parent, string name, float x, float y, float width, float height) {
        GameObject g = new GameObject(name);
        g.transform.SetParent(parent?.transform);
        g.transform.localPosition = new Vector2(x, y);
        g.GetComponent<RectTransform>().sizeDelta = new Vector2(width, height);
        return g;
    }

    // 执行一条命令，不认识时返回 false
    public static bool Do(GameObject root, string line) {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Each word after the command is parsed with the invariant culture; one that fails becomes
        // NaN, so "drag 10 x" or "wait 1,5" is rejected before anything runs.
        float[] n = words.Skip(1).Select(w => float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : float.NaN).ToArray();
        if (n.Any(float.IsNaN)) {
            return false;
        }
        switch (words.FirstOrDefault()) {
            case "start" or "stop" or "temp" when n.Length == 0:
                root.transform.Find("down/" + words[0]).GetComponent<Button>().onClick.Invoke();
                return true;
            case "drag" when n.Length == 2:
                Drag(root, n[0], n[1]);
                return true;
            case "wait" when n.Length == 1:
                // wait 0.5 gives Math.Round(30) = 30 frames; a negative or tiny value rounds to
                // zero or less and runs none.
                for (int i = (int)Math.Round(n[0] * FPS); i > 0; i--) {
                    Engine.Frame(1f / FPS);
                }
                return true;
            case "back" when n.Length == 0:
                // Frame clears the pressed keys at its end, so GetKeyDown sees Escape in exactly
                // this one frame.
                Engine.PressKey(KeyCode.Escape);
                Engine.Frame(1f / FPS);
                return true;
        }
        return false;
    }

    // 如事件系统：在画布上拖动 (dx, dy)
    public static void Drag(GameObject root, float dx, float dy) {
        // The drag distance rides in position, and one data object goes through begin, drag and
        // end; the root must carry a component implementing all three interfaces, or GetComponent
        // yields null.
        PointerEventData data = new PointerEventData { position = new Vector2(dx, dy) };
        root.GetComponent<IBeginDragHandler>().OnBeginDrag(data);
        root.GetComponent<IDragHandler>().OnDrag(data);
        root.GetComponent<IEndDragHandler>().OnEndDrag(data);
    }

    // 渲染器的替身：每个显示的物体一行，路径、位置、大小、文字或颜色
    public static string Screen(GameObject root) {
        StringBuilder sb = new StringBuilder();
        print(sb, root.transform, root.name);
        return sb.ToString();
    }

    private static void print(StringBuilder sb, Transform t, string path) {
        // Returning here without visiting the children has the same effect as checking
        // activeInHierarchy for everything below.
        if (!t.gameObject.activeSelf) {
            return;
        }
        Vector3 p = t.localPosition;
        Vector2 size = t.GetComponent<RectTransform>().sizeDelta;
        Text text = t.GetComponent<Text>();
        Image image = t.GetComponent<Image>();
        string look = text != null ? " \"" + text.text + "\""
            : image == null ? ""
            : image.color == Color.red ? " red" : image.color == Color.green ? " green" : " white";
        // With the 0.# format and invariant culture, the player at the start of a round prints as
        // canvas/player (0, -300) 100x100 white.
        sb.AppendLine(FormattableString.Invariant($"{path} ({p.x:0.#}, {p.y:0.#}) {size.x:0.#}x{size.y:0.#}{look}"));
        for (int i = 0; i < t.childCount; i++) {
            Transform child = t.GetChild(i);
            print(sb, child, path + "/" + child.gameObject.name);
        }
    }
}
