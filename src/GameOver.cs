/*
 * Shows the result panel for a finished stage, saves the best score and unlocks following stages
 * in PlayerPrefs, and offers three buttons: back to the stage list, replay, or next stage.
 */
using UnityEngine;
using UnityEngine.UI;

public class GameOver : MonoBehaviour {
    public Image star_3;
    public Sprite star_off;
    public GameObject button_3;
    public MultyLanguage moveText, bestText, minimumText;
    
    private int index;
    
    public void Set(int index, int move, int minimum) {
        // Each stage key packs minimum << 8 | moves capped at 255, and 0 means unscored. A lower
        // count replaces the stored one, e.g. stored 15, new 13, minimum 12 gives 12 << 8 | 13 =
        // 3085.
        int r = PlayerPrefs.GetInt("s" + index);
        if (r == 0 || (r & 255) > move) {
            r = minimum << 8 | (move > 255 ? 255 : move);
        }
        // Unlocks up to three following stages, but never past the chapter's 20th stage. Example:
        // index 18 unlocks 19 and 20.
        for (int i = 1; i <= 3 && (index - 1) % 20 + i < 20; i++) {
            if (!PlayerPrefs.HasKey("s" + (index + i))) {
                PlayerPrefs.SetInt("s" + (index + i), 0);
            }
        }
        PlayerPrefs.SetInt("s" + index, r);
        PlayerPrefs.Save();
        moveText.Set(move);
        bestText.Set(r & 255);
        minimumText.Set(minimum);
        if (move > minimum) {
            star_3.sprite = star_off;
        }
        // The 20th stage of a chapter hides the next-stage button.
        if (index % 20 == 0) {
            button_3.SetActive(false);
        }
        this.index = index;
    }
    
    public void Button1() {
        Camera.main.GetComponent<MainGame>().LeaveStage();
        Camera.main.GetComponent<MainGame>().OpenCanvas(1);
        Destroy(gameObject);
    }
    
    public void Button2() {
        Camera.main.GetComponent<MainGame>().Restart();
        Destroy(gameObject);
    }
    
    public void Button3() {
        Camera.main.transform.position = new Vector3(0, 12, -1);
        Camera.main.GetComponent<MainGame>().Load(index + 1);
        Destroy(gameObject);
    }
}
