/*
 * Runs the puzzle: builds a stage from one line of a chapter text asset, owns the grid that Ball
 * queries through MoveBall, records moves for Undo and detects completion. Load turns tokens into
 * cell codes, balls, targets and scenery, reuses pooled walls and dash lines, then calls Restart.
 * A drag flows Ball.Go → MoveBall → MoveStart, then one MoveBall per cell while sliding, then
 * MoveEnd. Cell codes: −1 floor, −2 wall, −3 wall holding a target, −4 enterable cell that stops a
 * ball, −6 block.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class MainGame : MonoBehaviour {
    public GameObject wall, dashline, gamePlane, gameOverPanel, dirt, stone, ice, ice2;
    public GameObject[] AllBalls, AllVortex, teachPanel;
    public Sprite[] AllBalls2D;
    public MultyLanguage moveText, stageText;
    public Canvas[] canvas;
    
    /// <summary>
    /// walls and lines are pooled across Load calls; vortex holds target markers spun in Update;
    /// others holds teach panels, dirt and blocks.
    /// </summary>
    private Stack<GameObject> walls = new Stack<GameObject>(), lines = new Stack<GameObject>(), vortex = new Stack<GameObject>(), others = new Stack<GameObject>();
    /// <summary>
    /// One entry per slide: bits 0–11 the start cell, 12–15 the ball's index in balls, 16 and up a
    /// block cell the slide broke, with 0 meaning none.
    /// </summary>
    private Stack<int> history = new Stack<int>();
    private List<Ball> balls = new List<Ball>();
    /// <summary>
    /// Packed side &lt;&lt; 16 | type &lt;&lt; 12 | cell; the side picks the wall face for types 8
    /// and up.
    /// </summary>
    private List<int> targets = new List<int>();
    private string[][] statements;
    /// <summary>
    /// Cell codes indexed row * xx + column, for xx columns by zz rows.
    /// </summary>
    private int[] state;
    private int xx, zz, minimum, chapter, stage;
    private bool isMoving;
    
    private void Start() {
        MultyLanguage.language = PlayerPrefs.GetInt("lg", 1) == 1;
        statements = new string[][]{Resources.Load<TextAsset>("chapter1").text.Split('\n'), Resources.Load<TextAsset>("chapter2").text.Split('\n'), Resources.Load<TextAsset>("chapter3").text.Split('\n')};
        OpenCanvas(0);
    }
    
    /// <summary>
    /// Shows exactly one of the first three canvases; index 1 also refreshes its StageEntry.
    /// </summary>
    public void OpenCanvas(int index) {
        for (int i = 0; i < 3; i++) {
            canvas[i].gameObject.SetActive(i == index);
        }
        if (index == 1) {
            canvas[1].GetComponentInChildren<StageEntry>().Refresh();
        }
    }
    
    public void ChangeLanguage() {
        PlayerPrefs.SetInt("lg", (MultyLanguage.language = !MultyLanguage.language) ? 1 : 0);
        PlayerPrefs.Save();
    }
    
    public void ResetGame() {
        PlayerPrefs.DeleteAll();
        PlayerPrefs.SetInt("lg", MultyLanguage.language ? 1 : 0);
        PlayerPrefs.SetInt("vs", StageEntry.vs);
        PlayerPrefs.Save();
    }
    
    /// <summary>
    /// Reads one digit: '0'–'9' give 0–9, and 'a' onward gives 10 and up, e.g. 'c' → 12.
    /// </summary>
    private int ToNum(char c) {
        if (c < 'a') {
            return c - '0';
        }
        return c - 'a' + 10;
    }
    
    public void LeaveStage() {
        foreach (GameOver g in canvas[2].gameObject.GetComponentsInChildren<GameOver>()) {
            Destroy(g.gameObject);
        }
        OpenCanvas(1);
        gamePlane.SetActive(false);
        foreach (Ball k in balls) {
            Destroy(k);
        }
        balls.Clear();
        while (lines.Count > 0) {
            Destroy(lines.Pop());
        }
        while (walls.Count > 0) {
            Destroy(walls.Pop());
        }
        while (vortex.Count > 0) {
            Destroy(vortex.Pop());
        }
        while (others.Count > 0) {
            Destroy(others.Pop());
        }
        Camera.main.transform.position = new Vector3(0, 12, -1);
    }
    
    public void Load(int index) {
        OpenCanvas(2);
        // Index 23 gives chapter 2, stage 3; MoveEnd rebuilds the index as chapter * 20 − 20 +
        // stage.
        stage = (index - 1) % 20 + 1;
        chapter = (index - 1) / 20 + 1;
        stageText.Set(chapter + " - " + stage);
        gamePlane.SetActive(true);
        foreach (Ball b in balls) {
            Destroy(b);
        }
        balls.Clear();
        while (vortex.Count > 0) {
            Destroy(vortex.Pop());
        }
        while (others.Count > 0) {
            Destroy(others.Pop());
        }
        targets.Clear();
        if (index == 1 || index == 24 || index == 41 || index == 44) {
            RectTransform r = Instantiate(teachPanel[index == 1 ? 0 : index == 24 ? 1 : index == 41 ? 2 : 3]).GetComponent<RectTransform>();
            r.SetParent(canvas[2].GetComponent<RectTransform>());
            r.offsetMin = new Vector2(100, 300);
            r.offsetMax = new Vector2(-100, -300);
            others.Push(r.gameObject);
        }
        float x = 0, y = 0;
        int i = MultyLanguage.language ? 270 : 370, j = 0;
        foreach (string token in statements[chapter - 1][stage].Split(' ')) {
            // '#' + column count + row count, e.g. '#86' for 8 by 6; later tokens write into the
            // state it allocates.
            if (token[0] == '#') {
                xx = ToNum(token[1]);
                zz = ToNum(token[2]);
                state = new int[xx * zz];
                gamePlane.GetComponent<Transform>().localScale = new Vector3(xx / 10.0f, 1, zz / 10.0f);
                for (int k = 0; k < state.Length; k++) {
                    // Chapter 1 rings the floor with walls, chapter 2 starts solid and is carved
                    // out by 'p' tokens, and chapter 3 rings the floor with −4 cells.
                    state[k] = chapter == 1 ? (k / xx == 0 || k / xx == zz - 1 || k % xx == 0 || k % xx == xx - 1 ? -2 : -1) : (chapter == 2 ? -2 : (k / xx == 0 || k / xx == zz - 1 || k % xx == 0 || k % xx == xx - 1 ? -4 : -1));
                }
                // Centres the grid on the origin: cell (c, r) spans x + c to x + c + 1 and y + r
                // to y + r + 1.
                x = -0.5f * xx;
                y = -0.5f * zz;
                if (token.Length == 4) {
                    Camera.main.transform.position = new Vector3(0, 13.5f, -1);
                }
            }
            else if (token[0] >= '1' && token[0] <= '9' || token[0] >= 'a' && token[0] <= 'f') {
                int t = ToNum(token[0]);
                if (token.Length == 3 || token.Length == 6) {
                    int p = ToNum(token[2]) * xx + ToNum(token[1]);
                    Ball b = Instantiate(AllBalls[t]).AddComponent<Ball>();
                    b.num = t;
                    b.initPos = p;
                    GameObject go = null;
                    // Type 8 balls get no icon, so RefreshBall2D counts them as placed and MoveEnd
                    // skips them.
                    if (t != 8) {
                        go = new GameObject("ball2D_" + j, typeof(Image));
                        RectTransform r = go.GetComponent<RectTransform>();
                        r.SetParent(canvas[2].GetComponent<RectTransform>());
                        r.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, 0);
                        r.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Bottom, 0, 0);
                        if (chapter == 2 && stage == 20) {
                            r.sizeDelta = new Vector2(50, 50);
                            // Half-size icons in two rows, e.g. icon j = 3 sits at (i + 50, 55).
                            r.anchoredPosition = new Vector2(i + j / 2 * 50, 105 - j % 2 * 50);
                        }
                        else {
                            r.sizeDelta = new Vector2(100, 100);
                            r.anchoredPosition = new Vector2(i + j * 100, 80);
                        }
                        j++;
                        b.ball2D = go.GetComponent<Image>();
                    }
                    balls.Add(b);
                }
                if (token.Length == 4 || token.Length == 6) {
                    int q = ToNum(token[token.Length - 2]) * xx + ToNum(token[token.Length - 3]);
                    int s = token[token.Length - 1] - '0';
                    // E.g. type 3 at cell 17 with side 0 packs to 3 << 12 | 17 = 12305.
                    targets.Add(s << 16 | t << 12 | q);
                    if (t < 8) {
                        vortex.Push(Instantiate(AllVortex[t - 1], new Vector3(x + q % xx + 0.5f, 0.01f, -0.5f * zz + q / xx + 0.5f), Quaternion.identity));
                    }
                    else {
                        // Types 8 and up put the target in a wall cell; side 0–3 places the marker
                        // just outside its −x, +z, +x or −z face.
                        state[q] = -3;
                        if (s == 0) {
                            vortex.Push(Instantiate(AllVortex[t - 9], new Vector3(x + q % xx - 0.01f, 0.5f, y + q / xx + 0.5f), Quaternion.Euler(0, 0, 90)));
                        }
                        else if (s == 1) {
                            vortex.Push(Instantiate(AllVortex[t - 9], new Vector3(x + q % xx + 0.5f, 0.5f, y + q / xx + 1.01f), Quaternion.Euler(90, 0, 0)));
                        }
                        else if (s == 2) {
                            vortex.Push(Instantiate(AllVortex[t - 9], new Vector3(x + q % xx + 1.01f, 0.5f, y + q / xx + 0.5f), Quaternion.Euler(0, 0, 90)));
                        }
                        else {
                            vortex.Push(Instantiate(AllVortex[t - 9], new Vector3(x + q % xx + 0.5f, 0.5f, y + q / xx - 0.01f), Quaternion.Euler(90, 0, 0)));
                        }
                    }
                }
            }
            else if (token[0] == 'p' || token[0] == 'w') {
                int p, q, s, t;
                if (token.Length == 3) {
                    p = q = ToNum(token[1]);
                    s = t = ToNum(token[2]);
                }
                else if (token.Length == 4) {
                    p = ToNum(token[1]);
                    q = ToNum(token[2]);
                    s = t = ToNum(token[3]);
                }
                else {
                    p = ToNum(token[1]);
                    q = ToNum(token[2]);
                    s = ToNum(token[3]);
                    t = ToNum(token[4]);
                }
                for (int k = p; k <= q; k++) {
                    for (int l = s; l <= t; l++) {
                        state[l * xx + k] = token[0] == 'p' ? -1 : -2;
                    }
                }
            }
            else if (token[0] == 'h' || token[0] == 'i') {
                // 'h' lays a −4 dirt cell on the floor; 'i' stands a −6 block in the cell.
                int p = ToNum(token[1]), q = ToNum(token[2]);
                state[q * xx + p] = token[0] == 'h' ? -4 : -6;
                others.Push(Instantiate(token[0] == 'h' ? dirt : ice2, new Vector3(x + 0.5f + p, (token[0] == 'h' ? 0.001f : 0.5f), y + 0.5f + q), Quaternion.Euler(90, 0, 0)));
            }
            else if (token[0] == 'g') {
                // Leader index then child indices into balls, single digits in ball-token order,
                // so those balls must already be parsed.
                Ball k = balls[token[1] - '0'];
                for (int l = 2; l < token.Length; l++) {
                    k.AddChild(balls[token[l] - '0']);
                }
            }
            else if (token[0] == '*') {
                minimum = int.Parse(token.Substring(1));
            }
        }
        // Last stage's walls and lines move into m and n, are reused as needed, fresh ones are
        // made when they run out, and leftovers are destroyed.
        Stack<GameObject> m = new Stack<GameObject>(), n = new Stack<GameObject>();
        while (walls.Count > 0) {
            m.Push(walls.Pop());
        }
        while (lines.Count > 0) {
            n.Push(lines.Pop());
        }
        for (int k = 0; k < state.Length; k++) {
            if (state[k] == -2 || state[k] == -3) {
                GameObject l = m.Count > 0 ? m.Pop() : chapter == 1 ? Instantiate(wall) : (chapter == 2 ? Instantiate(stone) : Instantiate(ice));
                l.GetComponent<Transform>().position = new Vector3(x + 0.5f + k % xx, 0.5f, y + 0.5f + k / xx);
                walls.Push(l);
            }
        }
        // Dash lines number (xx − 1)·zz between columns plus xx·(zz − 1) between rows, 31 on a 5
        // by 4 board.
        for (int k = 1; k < xx; k++) {
            for (int l = 0; l < zz; l++) {
                GameObject go = n.Count > 0 ? n.Pop() : Instantiate(dashline);
                go.GetComponent<Transform>().position = new Vector3(x + k, 0.01f, y + l + 0.5f);
                go.GetComponent<Transform>().rotation = Quaternion.Euler(90, 0, 90);
                lines.Push(go);
            }
        }
        for (int k = 0; k < xx; k++) {
            for (int l = 1; l < zz; l++) {
                GameObject go = n.Count > 0 ? n.Pop() : Instantiate(dashline);
                go.GetComponent<Transform>().position = new Vector3(x + k + 0.5f, 0.01f, y + l);
                go.GetComponent<Transform>().rotation = Quaternion.Euler(90, 0, 0);
                lines.Push(go);
            }
        }
        while (n.Count > 0) {
            Destroy(n.Pop());
        }
        while (m.Count > 0) {
            Destroy(m.Pop());
        }
        Restart();
    }
    
    public void Quit() {
        Application.Quit();
    }
    
    /// <summary>
    /// Returns the ball, and through SetPos and RollTo its children, to the recorded start cell,
    /// refreshes icons, and lifts a block the slide broke back to −6.
    /// </summary>
    public void Undo() {
        if (isMoving || history.Count == 0) {
            return;
        }
        int t = history.Pop();
        moveText.Set(history.Count);
        Ball b = balls[(t >> 12) & 15];
        b.SetPos(t & 4095);
        b.RollTo(new Vector3(-0.5f * xx + (t & 4095) % xx + 0.5f, 0.5f, -0.5f * zz + (t & 4095) / xx + 0.5f));
        if (b.parent != null) {
            foreach (Ball k in b.children) {
                RefreshBall2D(k);
            }
        }
        RefreshBall2D(b);
        if (t >> 16 != 0) {
            foreach (GameObject k in others) {
                if (k.transform != null && k.transform.position.x == -0.5f * xx + 0.5f + (t >> 16) % xx && k.transform.position.z == -0.5f * zz + 0.5f + (t >> 16) / xx) {
                    k.transform.position += Vector3.up * 2;
                    state[t >> 16] = -6;
                    return;
                }
            }
        }
    }
    
    public void Restart() {
        moveText.Set("0");
        history.Clear();
        isMoving = false;
        foreach (Ball k in balls) {
            k.dir = -1;
            k.pos = k.initPos;
            k.transform.position = new Vector3(-0.5f * xx + k.pos % xx + 0.5f, 0.5f, -0.5f * zz + k.pos / xx + 0.5f);
            k.transform.rotation = Quaternion.Euler(90, 0, 0);
            RefreshBall2D(k);
        }
        foreach (GameObject k in others) {
            // A sunk block is lifted back and its cell recovered from position, e.g. xx 6, zz 4,
            // block at x −1.5, z 0.5 gives cell 2·6 + 1 = 13.
            if (k.transform != null && k.transform.position.y < -1.0f) {
                state[(int)(k.transform.position.z + 0.5f * zz) * xx + (int)(k.transform.position.x + 0.5f * xx)] = -6;
                k.transform.position += Vector3.up * 2;
            }
        }
    }
    
    /// <summary>
    /// Uses the ball's own sprite when a target of its exact type is at its cell, else sprite 0; a
    /// ball without an icon counts as placed.
    /// </summary>
    private bool RefreshBall2D(Ball ball) {
        if (ball.ball2D == null) {
            return true;
        }
        bool t = false;
        foreach (int s in targets) {
            if (((s >> 12) & 15) == ball.num && (s & 4095) == ball.pos) {
                t = true;
            }
        }
        ball.ball2D.sprite = AllBalls2D[t ? ball.num : 0];
        return t;
    }
    
    public bool IsMoving() {
        return isMoving;
    }
    
    /// <summary>
    /// Returns the next cell in the group's direction or −1 to stop. A ball can leave only a −1
    /// cell, so entering −3 or −4 ends the slide one step later.
    /// </summary>
    public int MoveBall(Ball ball) {
        if (ball.pos < 0 || state[ball.pos] != -1) {
            return -1;
        }
        int pos = ball.pos;
        if (ball.GetDir() == 0) {
            pos--;
        }
        else if (ball.GetDir() == 1) {
            pos += xx;
        }
        else if (ball.GetDir() == 2) {
            pos++;
        }
        else {
            pos -= xx;
        }
        if (state[pos] == -1 || state[pos] == -4) {
            foreach (Ball b in balls) {
                if (b.pos == pos) {
                    // A cell held by a member of the same group is allowed, since that member
                    // moves in the same step.
                    if (!(ball.parent != null && b.parent == ball.parent)) {
                        return -1;
                    }
                }
            }
        }
        else {
            if (state[pos] == -2) {
                return -1;
            }
            if (state[pos] == -3) {
                foreach (int s in targets) {
                    // A wall target admits a ball only when it moves against that face (dir ^ 2
                    // swaps 0↔2 and 1↔3) and the target type equals the ball's type with bit 8
                    // set, e.g. 3 into 11.
                    if (s >> 16 == (ball.GetDir() ^ 2) && ((s >> 12) & 15) == (ball.num | 8) && (s & 4095) == pos) {
                        return pos;
                    }
                }
                return -1;
            }
            if (state[pos] == -6) {
                // At drag start a block just blocks; mid-slide the first hit sinks it, frees the
                // cell and tags the current history entry for Undo, and the ball still stops.
                if (!isMoving) {
                    return -1;
                }
                foreach (GameObject k in others) {
                    if (k.transform != null && k.transform.position.x == -0.5f * xx + 0.5f + pos % xx && k.transform.position.z == -0.5f * zz + 0.5f + pos / xx) {
                        state[pos] = -1;
                        k.transform.position += Vector3.down * 2;
                        history.Push(history.Pop() | pos << 16);
                        return -1;
                    }
                }
            }
        }
        return pos;
    }
    
    /// <summary>
    /// Ball.Go calls this after the first cell is accepted, so the entry exists before mid-slide
    /// MoveBall calls tag it; e.g. ball 2 from cell 17 pushes 8209.
    /// </summary>
    public void MoveStart(Ball ball) {
        isMoving = true;
        history.Push(balls.IndexOf(ball) << 12 | ball.startPos);
        moveText.Set(history.Count);
    }
    
    /// <summary>
    /// Moving a type 8 ball never ends the stage; otherwise the stage is complete when every other
    /// ball's icon is lit.
    /// </summary>
    public void MoveEnd(Ball ball) {
        isMoving = false;
        ball.startPos = -1;
        bool t;
        if (ball.num != 8) {
            if (ball.parent != null) {
                foreach (Ball k in ball.children) {
                    RefreshBall2D(k);
                }
            }
            RefreshBall2D(ball);
            t = true;
            foreach (Ball b in balls) {
                t &= b.num == 8 || b.ball2D.sprite != AllBalls2D[0];
            }
            if (t) {
                GameObject go = Instantiate(gameOverPanel);
                RectTransform r = go.GetComponent<RectTransform>();
                r.SetParent(canvas[2].GetComponent<RectTransform>());
                r.offsetMin = new Vector2(100, 300);
                r.offsetMax = new Vector2(-100, -300);
                go.GetComponent<GameOver>().Set(chapter * 20 - 20 + stage, history.Count, minimum);
            }
        }
    }
    
    private void Update() {
        // Markers spin −60° a second about their own y axis, which for wall markers points out of
        // the face.
        foreach (GameObject go in vortex) {
            go.GetComponent<Transform>().Rotate(0, -60 * Time.deltaTime, 0);
        }
    }
}
