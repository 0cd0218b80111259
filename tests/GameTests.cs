/*
 * xUnit tests drive the scene from Example.Build through the stub engine one frame at a time, with
 * Example.Do, Drag and Screen standing in for a player at the console. Each test gets its own
 * canvas, and the constructor runs one frame so the scripts have started. The engine's list of
 * behaviours is static, so earlier tests' canvases stay in it, and only deactivating them in
 * Dispose keeps their Start and Update from running. Assertions read the lines Screen prints or
 * the active children of goEnemy and goBullet. step is a small bot that drags the player each
 * frame, and run, fired and feed build on it to play long stretches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

// 每个玩法一个测试：用例子的场景、替身的逐帧和例子的点击、拖动、按键
public class GameTests : IDisposable {
    private readonly GameObject root = Example.Build();
    private Transform player => root.transform.Find("player");
    private int size => int.Parse(root.transform.Find("top/size").GetComponent<Text>().text);

    public GameTests() {
        Engine.Frame(1f / Example.FPS);
    }

    // 旧场景不再运行
    public void Dispose() {
        root.SetActive(false);
    }

    // 如在例子里键入一条命令
    private void type(string line) {
        Example.Do(root, line);
    }

    // 屏幕上该路径的那一行，隐藏时为 null
    private string line(string path) {
        // The trailing space keeps "player" from matching a longer name; an object that is hidden,
        // or under a hidden parent, has no line, so the result is null.
        return Example.Screen(root).Split('\n').FirstOrDefault(l => l.StartsWith("canvas/" + path + " "));
    }

    private List<Transform> shown(string holder) {
        Transform h = root.transform.Find(holder);
        return Enumerable.Range(0, h.childCount).Select(h.GetChild).Where(t => t.gameObject.activeSelf).ToList();
    }

    // 每帧前把玩家拖到碰不到敌人的地方，或只碰到要吃的颜色；再运行一帧
    private void step(Color? eat = null) {
        // reach is the centre distance at which the player touches an enemy, plus 4 spare: 50 for
        // half an enemy and 5 * size for half the player, so 104 at size 10; half is also 5 *
        // size, which keeps the search inside the limits where drags are clamped.
        int reach = 50 + 5 * size + 4, half = 50 + 5 * (size - 10);
        // With eat null no colour equals it, so every enemy is one to avoid.
        var enemies = shown("goEnemy").Select(e => (e.localPosition, eaten: e.GetComponent<Image>().color == eat)).ToList();
        int score(float x, float y) {
            // 新一波在 540 出现
            int bad = y > 540 - reach ? 1 : 0, good = 0;
            foreach (var e in enemies) {
                float dx = Math.Abs(e.localPosition.x - x), dy = Math.Abs(e.localPosition.y - y);
                if (dx >= reach || dy >= reach) {
                    continue;
                }
                if (!e.eaten) {
                    bad++;
                } else {
                    // An eaten-colour enemy overlapping by more than 8 inside reach on both axes
                    // counts 1 and a graze counts 2, so good is 1 only for exactly one firm
                    // overlap and nothing else.
                    good += dx < reach - 8 && dy < reach - 8 ? 1 : 2;
                }
            }
            // 只吃一个
            return bad > 0 ? 100 * bad : good == 1 ? -1 : 0;
        }
        Vector3 p = player.localPosition;
        (float x, float y) best = (p.x, p.y);
        int least = score(p.x, p.y);
        // The grid is scanned only while the current spot touches something to avoid, or fully
        // when a colour is wanted; strict < keeps the first lowest spot, so -1 beats any 0.
        for (int y = half - 540; y <= 540 - half && (least > 0 || eat != null); y += 10) {
            for (int x = half - 360; x <= 360 - half; x += 10) {
                int s = score(x, y);
                if (s < least) {
                    least = s;
                    best = (x, y);
                }
            }
        }
        Example.Drag(root, best.x - p.x, best.y - p.y);
        Engine.Frame(1f / Example.FPS);
    }

    private void run(float seconds) {
        for (int i = (int)Math.Round(seconds * Example.FPS); i > 0; i--) {
            step();
        }
    }

    // 吃该颜色直到大小为 to 或回合结束，至多十分钟；返回最后一帧射出的子弹
    private List<Transform> feed(Color eat, int to) {
        List<Transform> last = new List<Transform>();
        // feed(colour, 0) never reaches its size, so it runs until the tips panel appears.
        for (int i = 0; size != to && !root.transform.Find("tips").gameObject.activeSelf && i < 600 * Example.FPS; i++) {
            last = fired(eat);
        }
        return last;
    }

    // 运行一步，返回这一帧射出的子弹
    private List<Transform> fired(Color? eat) {
        Dictionary<Transform, float> before = shown("goBullet").ToDictionary(b => b, b => b.localPosition.y);
        step(eat);
        // A bullet counts as just fired if it was not shown before this step or if its y dropped
        // during it.
        return shown("goBullet").Where(b => !before.TryGetValue(b, out float y) || b.localPosition.y < y).ToList();
    }

    [Fact]
    public void OpeningShowsSizeAndTimeOnly() {
        Assert.EndsWith("\"10\"", line("top/size"));
        Assert.EndsWith("\"00:00\"", line("top/time"));
        Assert.All(new[] { "tips", "player", "goEnemy/enemy", "goBullet/bullet" }, path => Assert.Null(line(path)));
    }

    [Fact]
    public void StartShowsPlayerAndAWave() {
        type("start");
        Assert.Equal("canvas/player (0, -300) 100x100 white", line("player"));
        List<Transform> wave = shown("goEnemy");
        Assert.Equal(3, wave.Select(e => e.localPosition.x).Distinct().Count());
        // Enemy x values sit on lanes 124 apart, starting at -310: -310, -186, -62, 62, 186, 310.
        Assert.All(wave, e => Assert.Equal(0, (e.localPosition.x + 310) % 124));
        Assert.All(wave, e => Assert.Equal(540, e.localPosition.y));
        Assert.Single(wave, e => e.GetComponent<Image>().color == Color.red);
        type("wait 1");
        Assert.EndsWith("\"00:01\"", line("top/time"));
    }

    [Fact]
    public void StopPausesAndResumes() {
        type("start");
        type("stop");
        Assert.EndsWith("\"stop\"", line("tips/text"));
        string held = line("goEnemy/enemy") + line("top/time") + line("player");
        Example.Drag(root, 100, 0);
        type("wait 2");
        Assert.Equal(held, line("goEnemy/enemy") + line("top/time") + line("player"));
        Assert.Null(line("tips"));
        type("stop");
        Assert.EndsWith("\"go on\"", line("tips/text"));
        type("wait 1");
        Assert.NotEqual(held, line("goEnemy/enemy") + line("top/time") + line("player"));
    }

    [Fact]
    public void TempShowsThenHidesThePanel() {
        type("temp");
        Assert.NotNull(line("temp"));
        type("temp");
        Assert.Null(line("temp"));
    }

    [Fact]
    public void DragMovesThePlayerInsideTheScreen() {
        type("start");
        type("drag 100 50");
        Assert.StartsWith("canvas/player (100, -250) ", line("player"));
        type("drag 1000 -1000");
        // The request goes past the screen and is clamped to 360 - 50 = 310 and -540 + 50 = -490
        // for a 100-wide player.
        Assert.StartsWith("canvas/player (310, -490) ", line("player"));
        // 暂停时松手：继续后再拖，从玩家现在的位置起
        Main main = root.GetComponent<Main>();
        PointerEventData held = new PointerEventData { position = new Vector2(-10, 0) };
        main.OnBeginDrag(held);
        main.OnDrag(held);
        type("stop");
        main.OnEndDrag(held);
        type("stop");
        type("drag 0 10");
        // The OnDrag before the pause moved x from 310 to 300, and drag 0 10 then adds only 10 to
        // y: (300, -480).
        Assert.StartsWith("canvas/player (300, -480) ", line("player"));
    }

    [Fact]
    public void EnemiesFallInWavesAndAreUsedAgain() {
        type("start");
        run(1);
        Assert.All(shown("goEnemy"), e => Assert.Equal(440, e.localPosition.y, 1));
        run(1.75f);
        Assert.Equal(3, shown("goEnemy").Count);
        run(0.1f);
        Assert.Equal(6, shown("goEnemy").Count);
        // 落出下边界的敌人被回收：屏幕上至多四波
        run(23);
        Assert.All(shown("goEnemy"), e => Assert.True(e.localPosition.y > -540));
        // Twelve children means no more than four waves of three were ever created, so hidden
        // enemies are reused.
        Assert.Equal(12, root.transform.Find("goEnemy").childCount);
    }

    [Fact]
    public void RedGrowsGreenShrinks() {
        type("start");
        feed(Color.red, 11);
        Assert.EndsWith("\"11\"", line("top/size"));
        Assert.Contains(" 110x110 ", line("player"));
        feed(Color.green, 10);
        Assert.EndsWith("\"10\"", line("top/size"));
        Assert.Contains(" 100x100 ", line("player"));
    }

    [Fact]
    public void BulletsFireFromSize18() {
        type("start");
        Transform bullet = feed(Color.red, 18).Single();
        Vector3 p = player.localPosition;
        Assert.Equal($"canvas/goBullet/bullet ({p.x}, {p.y + 100}) 10x90 white", line("goBullet/bullet"));
        step();
        Assert.Equal(p.y + 100 + 200f / Example.FPS, bullet.localPosition.y, 2);
        // 越大射得越快；子弹碰到敌人两者都隐藏
        List<int> shots = new List<int>();
        int hits = 0;
        for (int frame = 0; frame < 60 * Example.FPS; frame++) {
            bool big = size >= 20;
            List<Transform> enemies = shown("goEnemy"), bullets = shown("goBullet");
            // Red is eaten until size 22 and nothing after; a shot counts toward the spacing check
            // only if the size was already 20 or more before the step.
            if (fired(size < 22 ? Color.red : null).Any() && big) {
                shots.Add(frame);
            }
            // A bullet shown before the step and hidden after it, below y 400, counts as a hit and
            // must have a hidden enemy within 53 in x.
            foreach (Transform b in bullets.Where(b => !b.gameObject.activeSelf && b.localPosition.y < 400)) {
                hits++;
                Assert.Contains(enemies, e => !e.gameObject.activeSelf && Math.Abs(e.localPosition.x - b.localPosition.x) < 53);
            }
        }
        Assert.True(hits > 0);
        Assert.Contains(shots.Zip(shots.Skip(1), (a, b) => b - a), gap => gap < 2.5f * Example.FPS);
    }

    [Fact]
    public void TimerCountsAndRestartsTheRoundAfterAnHour() {
        type("start");
        run(61);
        Assert.EndsWith("\"01:01\"", line("top/time"));
        // 61 + 3540.5 = 3601.5 s still reads 60:00; 0.6 s more, 3602.1 s in all, starts a new
        // round with the timer at 00:00 and the player back at (0, -300).
        run(3540.5f);
        Assert.EndsWith("\"60:00\"", line("top/time"));
        run(0.6f);
        Assert.EndsWith("\"00:00\"", line("top/time"));
        Assert.Equal("canvas/player (0, -300) 100x100 white", line("player"));
    }

    [Fact]
    public void BackQuitsOnAndroidOnly() {
        type("back");
        Assert.False(Application.quitAsked);
        Application.platform = RuntimePlatform.Android;
        type("back");
        Application.platform = RuntimePlatform.LinuxPlayer;
        Assert.True(Application.quitAsked);
    }

    [Fact]
    public void RoundEndsUnder3AndOver28() {
        string held() => line("player") + line("top/time") + string.Concat(shown("goEnemy").Select(e => e.localPosition));
        type("start");
        // Green is eaten down to the losing size 3, then red up to the winning 28; target 0 is
        // never reached, so feed stops when the tips panel shows.
        foreach ((Color eat, string tip, string last) in new[] { (Color.green, "lose", "3"), (Color.red, "win", "28") }) {
            feed(eat, 0);
            Assert.EndsWith($"\"{tip}\"", line("tips/text"));
            Assert.EndsWith($"\"{last}\"", line("top/size"));
            string over = held();
            type("stop");
            Assert.EndsWith($"\"{tip}\"", line("tips/text"));
            Example.Drag(root, 100, 100);
            type("wait 1");
            Assert.Equal(over, held());
            // 新的一回合：旧的敌人和子弹都隐藏
            Assert.Equal(tip == "win", shown("goBullet").Any());
            type("start");
            Assert.EndsWith("\"10\"", line("top/size"));
            Assert.Equal(new float[] { 540, 540, 540 }, shown("goEnemy").Select(e => e.localPosition.y));
            Assert.Empty(shown("goBullet"));
        }
    }

    [Fact]
    public void GrowingMovesTheEdgeInAndBulletsStopUnder18() {
        type("start");
        feed(Color.red, 18);
        type("drag 1000 1000");
        // At size 18 the player is 180 wide, so the far corner is clamped to 360 - 90 = 270 and
        // 540 - 90 = 450.
        Assert.StartsWith("canvas/player (270, 450) ", line("player"));
        feed(Color.green, 17);
        for (int i = 0; i < 3 * Example.FPS; i++) {
            Assert.Empty(fired(null));
        }
        Assert.Equal(17, size);
        Assert.Single(feed(Color.red, 18));
    }
}
