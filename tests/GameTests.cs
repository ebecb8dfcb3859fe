/*
 * Drives the whole game through the Game host as a player would. Each test writes a prefs file of
 * "key value" lines, builds the scene, runs two seconds of frames, then issues the same click and
 * drag commands as the console, checking the text view and the ints in PlayerPrefs. Loop.roots,
 * PlayerPrefs and Application.quitting are static, so each new Game resets the scene and reopens
 * the prefs, and the tests depend on xUnit running one class's tests one at a time. Button numbers
 * come from the latest View, which is why the helpers print the view before each command.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Plays the scene that the start builds, with typed commands, and reads the text view.
/// </summary>
public class GameTests {
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own temporary prefs file.
    /// </summary>
    private readonly string prefs = Path.GetTempFileName();
    private Game game;

    /// <summary>
    /// Without an lg key the title is in Chinese. The default "lg 0" gives the English labels that
    /// the other tests click by.
    /// </summary>
    private string Start(string keys = "lg 0") {
        File.WriteAllText(prefs, keys);
        game = new Game(prefs);
        game.Run(120);
        return game.View();
    }

    private string Do(params string[] commands) {
        foreach (string command in commands) {
            // Printing first renumbers the buttons for the screen the command will act on.
            game.View();
            game.Command(command);
        }
        return game.View();
    }

    private string Click(string label) {
        // The label must equal the button's whole text after "[n] ". The last match wins, and Last
        // throws when no button carries the label.
        string line = game.View().Split('\n').Last(l => l.StartsWith("[") && l.Substring(l.IndexOf(']') + 2) == label);
        return Do("click " + line.Substring(1, line.IndexOf(']') - 1));
    }

    private string Play(int stage) {
        Click("Play");
        // Buttons on the stage list are numbered by stage, so "click 21" opens stage 21, which
        // shows as "Stage 2 - 1".
        return Do("click " + stage);
    }

    private static int Saved(string key) {
        // Using -1 tells a missing key apart from a saved 0.
        return PlayerPrefs.GetInt(key, -1);
    }

    [Fact]
    public void StartOpensTheTitleInChinese() {
        string view = Start("");
        Assert.StartsWith("[1] 开始\n[2] 语言\n[3] 重置\n[4] 退出", view);
        Assert.DoesNotContain("Stage", view);
    }

    [Fact]
    public void LanguageSwitchesLabelsAndHoldsAfterARestart() {
        Start("");
        Assert.Contains("[1] Play", Click("语言"));
        // PlayerPrefs.Open reloads from the file, so the language holds only if the click's change
        // was written out with Save.
        game = new Game(prefs);
        game.Run(120);
        Assert.Contains("[1] Play", game.View());
        Assert.Contains("Drag a ball with the mouse", Play(1));
    }

    [Fact]
    public void ResetLeavesStagesOneTwentyOneAndFortyOneOpen() {
        Start("lg 0\nvs 3\ns1 257\ns2 0");
        Click("Play");
        Click("Back");
        Click("Reset");
        string view = Click("Play");
        Assert.Contains("[1] 1 - - -\n[2] 2\n", view);
        Assert.Contains("[21] 1 - - -\n[22] 2\n", view);
        Assert.Contains("[41] 1 - - -\n[42] 2\n", view);
        Assert.Contains("0/180", view);
        // Reset keeps lg and vs.
        Assert.Equal(0, Saved("lg"));
        Assert.Equal(3, Saved("vs"));
    }

    [Fact]
    public void QuitEndsTheProgram() {
        Start();
        Click("Quit");
        Assert.True(Application.quitting);
    }

    [Fact]
    public void StageListShowsStarsLocksAndTotal() {
        Start("lg 0\nvs 3\ns1 257\ns2 515\ns3 0");
        string view = Click("Play");
        // Exactly 60 lines are stage boxes, each a number optionally followed by three star marks.
        Assert.Equal(60, view.Split('\n').Count(l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^\[\d+\] \d+( [*-] [*-] [*-])?$")));
        // A box with no stars is a locked stage, and clicking stage 4 below leaves the list open.
        Assert.Contains("[1] 1 * * *\n[2] 2 * * -\n[3] 3 - - -\n[4] 4\n", view);
        Assert.Contains("5/180", view);
        Assert.Contains("5/180", Do("click 4"));
        Assert.Contains("Stage 1 - 3", Do("click 3"));
    }

    [Fact]
    public void OldSavesAreRewritten() {
        Start("lg 0\nvs 2\ns1 257\ns2 515\ns3 770\ns4 0");
        Click("Play");
        Assert.Equal(257, Saved("s1"));
        Assert.Equal(255, Saved("s2"));
        Assert.Equal(255, Saved("s3"));
        Assert.Equal(0, Saved("s4"));
        Assert.Equal(3, Saved("vs"));
    }

    [Fact]
    public void PlayLoadsTheBoardIconsAndLabel() {
        Start();
        string view = Play(21);
        Assert.Contains("Stage 2 - 1\nMoves: 0", view);
        Assert.Contains("\n_\n", view);
        // The board prints its top row first, with row digits on the left and column digits below.
        Assert.Contains("6 #######\n5 #..8..#\n4 #..A#.#\n3 #9.#..#\n2 #.....#\n1 #.....#\n0 #######\n  0123456", view);
        Assert.DoesNotContain("Skip", view);
    }

    [Fact]
    public void RollGoesUntilAWallAndLightsTheIcon() {
        Start();
        Play(1);
        string view = Do("drag 1 1 up");
        // Ball 1 starts at column 1, row 1 and rolls up until it stops at row 3.
        Assert.Contains("3 #1..#\n2 #...#\n1 #..A#", view);
        Assert.Contains("Moves: 1", view);
        Assert.Contains("\n_\n", view);
        // Two more rolls end the stage, and the icon line changes from "_" to "1".
        Assert.Contains("\n1\n", Do("drag 1 3 right", "drag 3 3 down"));
    }

    [Fact]
    public void RollStopsAtAnotherBall() {
        Start("lg 0\ns2 0");
        Play(2);
        Assert.Contains("1 #..12#", Do("drag 1 1 right"));
    }

    [Fact]
    public void UndoTakesBackTheLastMove() {
        Start();
        Play(1);
        Do("drag 1 1 up", "drag 1 3 right");
        string view = Click("Undo");
        Assert.Contains("3 #1..#", view);
        Assert.Contains("Moves: 1", view);
    }

    [Fact]
    public void RestartPutsEveryBallBack() {
        Start("lg 0\ns2 0");
        Play(2);
        Do("drag 4 1 up", "drag 1 1 right");
        string view = Click("Restart");
        Assert.Contains("4 #...B#\n3 #....#\n2 #....#\n1 #1.A2#", view);
        Assert.Contains("Moves: 0", view);
    }

    [Fact]
    public void LeaveStageClearsTheBoard() {
        Start();
        Play(1);
        Do("drag 1 1 up");
        string view = Click("Back");
        Assert.Contains("[1] 1 - - -", view);
        Assert.DoesNotContain("Moves", view);
        // Leaving must destroy every ball, every copied '#' tile and every ball2D_ icon, not just
        // hide them.
        Assert.DoesNotContain(Loop.roots.SelectMany(r => r.Tree()), g => g.GetComponent<Ball>() != null || g.name == "#(Clone)" || g.name.StartsWith("ball2D_"));
        Do("click 1", "drag 1 1 right");
        Click("Back");
        // Entering the stage again after a move must not bring back the result panel.
        Assert.DoesNotContain("Best", Do("click 1"));
    }

    [Fact]
    public void WinShowsTheResultSavesTheBestAndOpensThreeStages() {
        Start();
        Play(1);
        string view = Do("drag 1 1 right");
        Assert.Contains("* * *\nMoves: 1\nBest: 1\nMinimum: 1\n", view);
        Assert.Equal(257, Saved("s1"));
        // Winning stage 1 saves 0 for s2 to s4 and leaves s5 unset.
        Assert.Equal(new[] { 0, 0, 0, -1 }, new[] { "s2", "s3", "s4", "s5" }.Select(Saved));
    }

    [Fact]
    public void ResultButtonsGoToTheListRetryAndNext() {
        Start();
        Play(1);
        Do("drag 1 1 right");
        Assert.Contains("Stage 1 - 2", Click("Next"));
        // Stage 2 shows two ball icons.
        Assert.Equal(2, Loop.roots.SelectMany(r => r.Tree()).Count(g => g.name.StartsWith("ball2D_")));
        Do("drag 1 1 right", "drag 4 1 up");
        string view = Click("Retry");
        Assert.Contains("Moves: 0", view);
        Assert.DoesNotContain("Best", view);
        Assert.Contains("1 #1.A2#", view);
        Do("drag 1 1 right", "drag 4 1 up");
        Assert.Contains("[1] 1 * * *\n[2] 2 * * *\n[3] 3 - - -", Click("Stages"));
    }

    [Fact]
    public void TutorialStepsThroughFiveTextsAndCloses() {
        Start();
        Assert.Contains("Drag a ball with the mouse", Play(1));
        Assert.DoesNotContain("arrow", game.View());
        Assert.Contains("Each roll counts as one move", Click("Next"));
        Assert.Contains("arrow", game.View());
        Click("Next");
        // On the third step the arrow sits at x = 90.
        Assert.Equal(90, Loop.roots.SelectMany(r => r.Tree()).Single(g => g.name == "Arrow").transform.localPosition.x);
        Assert.DoesNotContain("arrow", Click("Next"));
        Click("Next");
        Assert.DoesNotContain("Skip", Click("Next"));
        Click("Back");
        Do("click 1");
        Assert.DoesNotContain("Skip", Click("Skip"));
    }

    [Fact]
    public void GroupMovesOnlyAsAWhole() {
        Start("lg 0\ns24 0");
        Play(24);
        // A refused drag costs no move.
        Assert.Contains("Moves: 0", Do("drag 1 3 right"));
        string view = Do("drag 1 3 up");
        Assert.Contains("5 #2...B#\n4 #.....#\n3 #1...A#\n2 #.....#\n1 #.#...#", view);
        Assert.Contains("Moves: 1", view);
    }

    [Fact]
    public void HoleKeepsItsBall() {
        Start();
        Play(41);
        Do("drag 1 1 right");
        // The ball rolled into column 3 stays there when dragged up, and that drag adds no move.
        Assert.Contains("1 ...2...", Do("drag 3 1 up"));
        Assert.Contains("Moves: 1", game.View());
    }

    [Fact]
    public void IceStopsAFreshDragSinksInARollAndRisesOnUndoAndRestart() {
        Start("lg 0\ns44 0");
        Play(44);
        // The same drag is refused each time the ice is back: at the start, after Undo and after
        // Restart.
        Assert.Contains("Moves: 0", Do("drag 5 4 down"));
        Assert.Contains("3 ....1..", Do("drag 1 3 right"));
        Assert.Contains("3 .1..A~.", Click("Undo"));
        Assert.Contains("Moves: 0", Do("drag 5 4 down"));
        Do("drag 1 3 right");
        Assert.Contains("3 .1..A~.", Click("Restart"));
        Assert.Contains("Moves: 0", Do("drag 5 4 down"));
    }

    [Fact]
    public void WallTargetTakesOnlyItsOwnBallFromItsFace() {
        Start();
        Play(21);
        Assert.Contains("4 #..8#.#", Do("drag 3 5 down"));
        Assert.Contains("3 #.9#..#", Do("drag 1 3 right"));
        Click("Restart");
        string view = Do("drag 3 5 left", "drag 1 3 up", "drag 1 4 right", "drag 3 4 down");
        Assert.Contains("3 #..9..#", view);
        // Four drags win, so the best score is 4.
        Assert.Contains("Best: 4", view);
    }

    [Fact]
    public void WinKeepsTheBestScore() {
        Start();
        Play(1);
        Assert.Contains("* * -\nMoves: 3\nBest: 3", Do("drag 1 1 up", "drag 1 3 right", "drag 3 3 down"));
        Click("Retry");
        Assert.Contains("Best: 1", Do("drag 1 1 right"));
        Click("Retry");
        Assert.Contains("* * -\nMoves: 3\nBest: 1", Do("drag 1 1 up", "drag 1 3 right", "drag 3 3 down"));
        Assert.Equal(257, Saved("s1"));
    }

    [Fact]
    public void WinOnAChaptersLastStageOpensNothingFurther() {
        Start("lg 0\ns40 0");
        Play(40);
        // One drag right on each of rows 1 to 8 wins stage 40.
        string view = Do(Enumerable.Range(1, 8).Select(r => "drag 1 " + r + " right").ToArray());
        Assert.Contains("Best: 8", view);
        Assert.DoesNotContain("Next", view);
        // Stages 21 and 41 open chapters, as the Reset test shows, so stage 40 ends chapter 2 and
        // its win creates no s42.
        Assert.Equal(-1, Saved("s42"));
    }
}
