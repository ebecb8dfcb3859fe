/*
 * Builds the 60-stage select grid across three chapter panels and shows each stage's star rating
 * from PlayerPrefs. Start first rewrites stage saves when the stored "vs" is below the static vs,
 * then creates the buttons and sets started so that Refresh can run. Refresh can be called again
 * later to redraw stars and the total.
 */
using UnityEngine;
using UnityEngine.UI;

public class StageEntry : MonoBehaviour
{
    /// <summary>
    /// Both arrays are indexed by stage number minus one; stars holds -1 for a locked stage,
    /// otherwise 0 to 3.
    /// </summary>
    GameObject[] boxes = new GameObject[60];
    int[] stars = new int[60];
    public GameObject box;
    public GameObject[] chapters;
    public Sprite star_on;
    public Sprite star_off;
    public Text starText;

    private bool started = false;

    private void Start()
    {
        if (PlayerPrefs.GetInt("vs") < 3)
        {
            string[][] texts = new string[3][]
            {
                Resources.Load<TextAsset>("chapter1").text.Split('\n'),
                Resources.Load<TextAsset>("chapter2").text.Split('\n'),
                Resources.Load<TextAsset>("chapter3").text.Split('\n')
            };

            for (int i = 0; i < 60; i++)
            {
                int s = PlayerPrefs.GetInt($"s{i + 1}");
                if (s == 0)
                    continue;

                // Chapter i/20, line i%20+1, so the first line of each text is skipped; the number
                // after '*' is compared with the save's low byte.
                string txt = texts[i / 20][i % 20 + 1];
                int c = int.Parse(txt.Substring(txt.IndexOf('*') + 1));

                // A save whose low byte differs from that number, or whose high byte differs from
                // its low byte, becomes 0xFF, which Refresh reads as two stars (0 < 255).
                if (c != (s & 0xFF))
                    PlayerPrefs.SetInt($"s{i + 1}", 0xFF);
                else if (s >> 8 != (s & 0xFF))
                    PlayerPrefs.SetInt($"s{i + 1}", 0xFF);
            }

            PlayerPrefs.SetInt("vs", vs);
            PlayerPrefs.Save();
        }

        for (int i = 0; i < 60; i++)
        {
            boxes[i] = Instantiate(box);
            boxes[i].GetComponent<RectTransform>().SetParent(chapters[i / 20].GetComponent<RectTransform>());
            // Four columns 240 apart and five rows per chapter, so stage 6 (i=5) lands at (-120,
            // 80).
            boxes[i].GetComponent<RectTransform>().localPosition = new Vector2(-240 - 120 + i % 4 * 240, 320 - i % 20 / 4 * 240);
            boxes[i].GetComponentInChildren<Text>().text = (i % 20 + 1).ToString();

            // Copy of i for the listener, because a for loop's variable is shared and capturing it
            // directly would make every button see 60.
            int x = i;
            boxes[i].GetComponent<Button>().onClick.AddListener(() =>
            {
                if (stars[x] >= 0)
                    Camera.main.GetComponent<MainGame>().Load(x + 1);
            });
        }

        started = true;
        Refresh();
    }

    public void Refresh()
    {
        // Before Start has built the boxes there is nothing to update.
        if (!started)
            return;

        // Creates keys s1, s21, s41, s61 and s81 with 0, so the first stage of each chapter counts
        // as unlocked.
        for (int i = 1; i < 100; i += 20)
            if (!PlayerPrefs.HasKey($"s{i}"))
                PlayerPrefs.SetInt($"s{i}", 0);

        int total = 0;
        for (int i = 0; i < 60; i++)
        {
            int value = PlayerPrefs.GetInt($"s{i + 1}", -1);
            // A missing key gives -1 (locked: stars hidden, click ignored), 0 gives no stars,
            // otherwise a high byte below the low byte gives 2 and anything else 3, e.g. 0x0505
            // gives 3.
            stars[i] = value < 0 ? value : value == 0 ? 0 : value >> 8 < (value & 0xFF) ? 2 : 3;
            if (stars[i] >= 0)
                total += stars[i];
            Image[] images = boxes[i].GetComponentsInChildren<Image>();
            for (int j = 0; j < 3; j++)
            {
                // Images 1 to 3 are used as the three star slots.
                images[j + 1].sprite = stars[i] > j ? star_on : star_off;
                images[j + 1].color = stars[i] >= 0 ? Color.white : Color.clear;
            }
        }

        starText.text = $"{total}/180";
    }
    
    public static int vs = 3;
}
