/*
 * Runs a short tutorial panel: Start keeps one language's lines from the paired text and shows the
 * first, and each Next call advances a step, showing or moving the arrow and finally hiding the
 * panel. Skip hides it at once.
 */
using UnityEngine;
using UnityEngine.UI;

public class Teach : MonoBehaviour
{
    public GameObject arrow;
    public Text text;
    public TextAsset txt;

    private string[] texts;
    private int current;

    private void Start()
    {
        string[] s = txt.text.Split('\n');
        texts = new string[s.Length / 2];
        for (int i = 0; i < s.Length / 2; i++)
        {
            // Lines come in pairs, and the second of each pair is used when MultyLanguage.language
            // is true.
            texts[i] = s[i * 2 + (MultyLanguage.language ? 1 : 0)];
        }
        gameObject.SetActive(true);
        current = 0;
        text.text = texts[0];
    }

    public void Next()
    {
        switch (++current)
        {
            case 1:
                arrow.SetActive(true);
                break;
            case 2:
                {
                    // Step 2 moves and resizes the arrow that step 1 made visible.
                    RectTransform rt = arrow.GetComponent<RectTransform>();
                    rt.localPosition = new Vector2(90, -150);
                    rt.sizeDelta = new Vector2(480, 100);
                    break;
                }
            case 3:
                arrow.SetActive(false);
                break;
            case 5:
                gameObject.SetActive(false);
                break;

        }
        // Step 5 only hides the panel, so texts is read at indices 0 to 4.
        if (current != 5)
            text.text = texts[current];
    }

    public void Skip()
    {
        gameObject.SetActive(false);   
    }
}
