// The start: does the host's part in place of Unity. It builds in code the scene and prefabs that
// the editor would hold, runs the player loop from typed commands and prints a text view in place
// of the renderer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Runs the game without Unity. The constructor builds the scene objects and prefab templates in
/// code, Command turns a typed line into a button click or a ball drag, and View prints the active
/// canvases and the board as text.
/// </summary>
public class Game {
    /// <summary>
    /// These base-36 characters name the ball templates, so ball i is Digits[i] and ball 10 is 'a'.
    /// They also label the board's rows and columns, and Command maps a typed coordinate back to a
    /// number with IndexOf.
    /// </summary>
    private const string Digits = "0123456789abcdefghijklmnopqrstuvwxyz";
    public readonly MainGame main;
    /// <summary>
    /// Buttons are kept in the order the last View printed them. "click N" invokes buttons[N - 1],
    /// so View must run before Command or the numbers point at an older screen.
    /// </summary>
    private readonly List<Button> buttons = new List<Button>();
    /// <summary>
    /// Records whether Show's last printed line came from an image, so that sibling images without
    /// children, such as three stars, join into one line like "* * -".
    /// </summary>
    private bool lastImage;

    /// <summary>
    /// Builds the scene with the saved keys kept in the file prefs.
    /// </summary>
    public Game(string prefs) {
        // Loop.roots and Application.quitting are static, so a second Game in the same process
        // drops the previous scene and quit flag before building its own.
        Loop.roots.Clear();
        Application.quitting = false;
        // The prefs are opened before any frame runs, so Start methods can read the saved keys on
        // the first frame.
        PlayerPrefs.Open(prefs);
        GameObject camera = new GameObject("Main Camera", typeof(Camera));
        camera.transform.position = new Vector3(0, 12, -1);
        Camera.main = camera.GetComponent<Camera>();
        main = camera.AddComponent<MainGame>();
        main.gamePlane = new GameObject("Plane");
        main.gamePlane.SetActive(false);
        // Wall, stone and ice share the name "#", so the text board draws them alike. View draws
        // only one-character names, which leaves "dashline" off the board.
        main.wall = Prefab("#");
        main.stone = Prefab("#");
        main.ice = Prefab("#");
        main.dirt = Prefab("o");
        main.ice2 = Prefab("~");
        main.dashline = Prefab("dashline");
        // Index 0 holds no ball, so AllBalls[i] and AllBalls2D[i] line up with ball number i. Slot
        // 0 of the 2D icons gets the "_" sprite.
        main.AllBalls = Enumerable.Range(0, 16).Select(i => i == 0 ? null : Prefab(Digits[i].ToString())).ToArray();
        main.AllVortex = Enumerable.Range(0, 7).Select(i => Prefab(((char)('A' + i)).ToString())).ToArray();
        main.AllBalls2D = Enumerable.Range(0, 16).Select(i => Sprite(i == 0 ? "_" : Digits[i].ToString())).ToArray();
        Sprite on = Sprite("*"), off = Sprite("-");

        GameObject title = Child(null, "Title", typeof(Canvas));
        Button(title, "Play", "开始", () => main.OpenCanvas(1));
        Button(title, "Language", "语言", main.ChangeLanguage);
        Button(title, "Reset", "重置", main.ResetGame);
        Button(title, "Quit", "退出", main.Quit);

        GameObject list = Child(null, "Stages", typeof(Canvas), typeof(StageEntry));
        StageEntry entry = list.GetComponent<StageEntry>();
        // The stage box is a template. Its number text and its three stars, which start with the
        // off sprite, are parented to it and so stay out of Loop.roots until the box is copied.
        entry.box = Prefab("Box", typeof(Button), typeof(Image));
        Child(entry.box, "Number", typeof(Text));
        for (int i = 0; i < 3; i++) {
            Child(entry.box, "Star", typeof(Image)).GetComponent<Image>().sprite = off;
        }
        entry.chapters = new GameObject[3];
        for (int i = 0; i < 3; i++) {
            entry.chapters[i] = Child(list, "Chapter");
            Label(entry.chapters[i], "Chapter " + (i + 1), "第" + (i + 1) + "章");
        }
        entry.star_on = on;
        entry.star_off = off;
        entry.starText = Child(list, "Total", typeof(Text)).GetComponent<Text>();
        Button(list, "Back", "返回", () => main.OpenCanvas(0));

        GameObject play = Child(null, "Play", typeof(Canvas));
        main.stageText = Label(play, "Stage ", "关卡 ");
        main.moveText = Label(play, "Moves: ", "步数: ");
        Button(play, "Undo", "撤销", main.Undo);
        Button(play, "Restart", "重来", main.Restart);
        Button(play, "Back", "返回", main.LeaveStage);
        // The canvases are kept in the order title, stage list, play. The buttons above rely on
        // this order when they call OpenCanvas(0) and OpenCanvas(1).
        main.canvas = new[] { title, list, play }.Select(c => c.GetComponent<Canvas>()).ToArray();

        main.gameOverPanel = Prefab("Result", typeof(GameOver));
        GameOver over = main.gameOverPanel.GetComponent<GameOver>();
        // All three stars start with the on sprite. GameOver receives only the third star and the
        // off sprite.
        Image[] stars = Enumerable.Range(0, 3).Select(i => Child(main.gameOverPanel, "Star", typeof(Image)).GetComponent<Image>()).ToArray();
        foreach (Image star in stars) {
            star.sprite = on;
        }
        over.star_3 = stars[2];
        over.star_off = off;
        over.moveText = Label(main.gameOverPanel, "Moves: ", "步数: ");
        over.bestText = Label(main.gameOverPanel, "Best: ", "最佳: ");
        over.minimumText = Label(main.gameOverPanel, "Minimum: ", "最少: ");
        Button(main.gameOverPanel, "Stages", "关卡", over.Button1);
        Button(main.gameOverPanel, "Retry", "重试", over.Button2);
        over.button_3 = Button(main.gameOverPanel, "Next", "下一关", over.Button3);

        main.teachPanel = new GameObject[4];
        for (int i = 0; i < 4; i++) {
            GameObject panel = main.teachPanel[i] = Prefab("Tutorial", typeof(Teach));
            Teach teach = panel.GetComponent<Teach>();
            teach.text = Child(panel, "Text", typeof(Text)).GetComponent<Text>();
            teach.arrow = Child(panel, "Arrow", typeof(Image));
            teach.arrow.GetComponent<Image>().sprite = Sprite("arrow");
            teach.arrow.SetActive(false);
            // Each panel reads its text file at once, from teach1 to teach4, so a missing file
            // throws while the scene is being built.
            teach.txt = Resources.Load<TextAsset>("teach" + (i + 1));
            Button(panel, "Next", "下一步", teach.Next);
            Button(panel, "Skip", "跳过", teach.Skip);
        }
    }

    /// <summary>
    /// Every GameObject starts in Loop.roots. SetParent moves it from the roots into the parent's
    /// children, so a parented object is reached only through its parent.
    /// </summary>
    private static GameObject Child(GameObject parent, string name, params Type[] components) {
        GameObject go = new GameObject(name, components);
        if (parent != null) {
            go.transform.SetParent(parent.transform);
        }
        return go;
    }

    /// <summary>
    /// Removing the template from the roots keeps it out of both the frame loop and the text view.
    /// Its children are already off the roots, because Child parents them.
    /// </summary>
    private static GameObject Prefab(string name, params Type[] components) {
        GameObject go = Child(null, name, components);
        Loop.roots.Remove(go);
        return go;
    }

    /// <summary>
    /// A sprite is only a name, and View prints that name in place of the picture.
    /// </summary>
    private static Sprite Sprite(string name) {
        return new Sprite { name = name };
    }

    /// <summary>
    /// View prints the Text component, while the English and Chinese strings sit beside it on
    /// MultyLanguage.
    /// </summary>
    private static MultyLanguage Label(GameObject parent, string en, string cn) {
        MultyLanguage label = Child(parent, "Label", typeof(Text), typeof(MultyLanguage)).GetComponent<MultyLanguage>();
        label.enText = en;
        label.cnText = cn;
        return label;
    }

    /// <summary>
    /// The button object is named by its English text. The listener runs only when something
    /// invokes onClick, here from Command.
    /// </summary>
    private static GameObject Button(GameObject parent, string en, string cn, Action click) {
        GameObject go = Child(parent, en, typeof(Button), typeof(Image));
        Label(go, en, cn);
        go.GetComponent<Button>().onClick.AddListener(click);
        return go;
    }

    /// <summary>
    /// The board's columns and rows, as Load scales the plane to them.
    /// </summary>
    private (int, int) Size() {
        // Rounding keeps a product just under a whole number from being cut down by one. For
        // example, a scale x of 0.7 gives 7 columns.
        Vector3 scale = main.gamePlane.transform.localScale;
        return ((int)MathF.Round(10 * scale.x), (int)MathF.Round(10 * scale.z));
    }

    private (int, int) Cell(Vector3 p) {
        (int columns, int rows) = Size();
        // The board is centred on the origin, so adding half the size shifts its cells to start at
        // 0. With 7 columns, x = -3 gives floor(0.5) = 0 and x = 3 gives floor(6.5) = 6.
        return ((int)MathF.Floor(p.x + columns / 2f), (int)MathF.Floor(p.z + rows / 2f));
    }

    /// <summary>
    /// Runs the player loop for the given number of frames, or until Application.Quit.
    /// </summary>
    public void Run(int frames) {
        // The frame in which Quit is called still finishes, and the loop stops before the next
        // one.
        for (int i = 0; i < frames && !Application.quitting; i++) {
            Loop.Frame();
        }
    }

    /// <summary>
    /// One typed command, `click N` or `drag C R DIR`, then two seconds of game time.
    /// </summary>
    public void Command(string line) {
        // RemoveEmptyEntries lets extra spaces between the words pass.
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A number out of range, or a word that is not a number, is ignored, and the two seconds
        // still run.
        if (w.Length == 2 && w[0] == "click" && int.TryParse(w[1], out int n) && n >= 1 && n <= buttons.Count) {
            buttons[n - 1].onClick.Invoke();
        }
        else if (w.Length == 4 && w[0] == "drag" && main.gamePlane.activeSelf) {
            // The ball is the first active object with a SphereCollider whose cell matches the
            // typed column and row. A character outside Digits gives -1.
            GameObject ball = Loop.roots.SelectMany(r => r.Tree()).FirstOrDefault(g => g.activeInHierarchy && g.GetComponent<SphereCollider>() != null && Cell(g.transform.position) == (Digits.IndexOf(w[1]), Digits.IndexOf(w[2])));
            // Indices match the vector array below, so "up" is 1 and becomes Vector2.up.
            int dir = Array.IndexOf(new[] { "left", "up", "right", "down" }, w[3]);
            if (ball != null && dir >= 0) {
                // The drag is one mouse movement of length 1, which OnMouseDrag can read through
                // Input.GetAxis. Resetting it afterwards keeps later frames from seeing any
                // movement.
                Input.mouse = new[] { Vector2.left, Vector2.up, Vector2.right, Vector2.down }[dir];
                // The message goes only to the ball's first MonoBehaviour, by name through
                // reflection, and nothing happens if that type has no OnMouseDrag.
                Loop.Call(ball.GetComponent<MonoBehaviour>(), "OnMouseDrag");
                Input.mouse = new Vector2();
            }
        }
        // With Time.deltaTime fixed at 1/60, 120 frames are two seconds of game time.
        Run(120);
    }

    /// <summary>
    /// The screen as text: the active canvases' texts, numbered buttons and images, then the board
    /// seen from above while the plane is shown.
    /// </summary>
    public string View() {
        // Numbering starts again at 1 on every View.
        buttons.Clear();
        List<string> lines = new List<string>();
        // Only active root canvases are printed, in root order.
        foreach (GameObject canvas in Loop.roots.Where(r => r.activeSelf && r.GetComponent<Canvas>() != null)) {
            Show(canvas, lines);
        }
        if (main.gamePlane.activeSelf) {
            (int columns, int rows) = Size();
            // One row of '.' per board row, indexed as board[row][column].
            char[][] board = Enumerable.Range(0, rows).Select(r => new string('.', columns).ToCharArray()).ToArray();
            // Board objects come from every non-canvas root and all of its descendants.
            IEnumerable<GameObject> shown = Loop.roots.Where(r => r.GetComponent<Canvas>() == null).SelectMany(r => r.Tree());
            // Only names of one character without "(Clone)" are drawn, and anything below y = 0 is
            // skipped. OrderBy puts objects without a Ball first, so a ball overwrites the tile in
            // its cell.
            foreach (GameObject g in shown.Where(g => g.activeInHierarchy && g.name.Replace("(Clone)", "").Length == 1 && g.transform.position.y >= 0).OrderBy(g => g.GetComponent<Ball>() != null)) {
                (int c, int r) = Cell(g.transform.position);
                if (c >= 0 && c < columns && r >= 0 && r < rows) {
                    // The first character of the name is drawn, so "#(Clone)" appears as '#'.
                    board[r][c] = g.name[0];
                }
            }
            // Rows are printed top first, so row 0 lands just above the column axis. A 7-row board
            // prints rows 6 down to 0.
            for (int r = rows - 1; r >= 0; r--) {
                lines.Add(Digits[r] + " " + new string(board[r]));
            }
            // Substring needs the board to have at most 36 columns.
            lines.Add("  " + Digits.Substring(0, columns));
        }
        return string.Join("\n", lines);
    }

    private void Show(GameObject go, List<string> lines) {
        // A button prints as one numbered line made of every active text and image in its subtree,
        // such as a stage box "[2] 2 * * -". Its children are not visited again.
        Button button = go.GetComponent<Button>();
        if (button != null) {
            buttons.Add(button);
            lastImage = false;
            lines.Add("[" + buttons.Count + "] " + string.Join(" ", go.Tree().Where(g => g.activeInHierarchy).Select(Shown).Where(s => s != "")));
            return;
        }
        string shown = Shown(go);
        // An object with children ends a run of images, so images from different groups never
        // share a line.
        lastImage &= go.children.Count == 0;
        // An image that follows an image line is appended to that line instead of starting a new
        // one.
        if (shown != "" && go.GetComponent<Text>() == null && lastImage) {
            lines[lines.Count - 1] += " " + shown;
        }
        else if (shown != "") {
            lines.Add(shown);
            // A text line ends a run of images, and an image line starts one.
            lastImage = go.GetComponent<Text>() == null;
        }
        // A child hidden with SetActive(false) is skipped together with all its descendants.
        foreach (GameObject child in go.children.Where(c => c.activeSelf)) {
            Show(child, lines);
        }
    }

    /// <summary>
    /// A text, or an image's sprite name; an image coloured clear shows nothing.
    /// </summary>
    private static string Shown(GameObject go) {
        Text text = go.GetComponent<Text>();
        Image image = go.GetComponent<Image>();
        // Text wins over Image on the same object, and an image with no sprite shows nothing.
        return text != null ? text.text : image != null && image.sprite != null && image.color.a > 0 ? image.sprite.name : "";
    }

    public static void Main() {
        // The prefs file sits beside the program.
        Game game = new Game(Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.txt"));
        // The first 120 frames run Start and the first Updates before anything is printed.
        game.Run(120);
        Console.WriteLine(game.View());
        // Input ends at Quit or at the end of the input stream, when ReadLine returns null.
        for (string line; !Application.quitting && (line = Console.ReadLine()) != null;) {
            game.Command(line);
            Console.WriteLine("\n" + game.View());
        }
        // Writes the kept keys to the prefs file once the loop ends, whichever way it ended.
        PlayerPrefs.Save();
    }
}
