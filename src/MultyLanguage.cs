/*
 * A text label that each GUI pass rebuilds from the selected language's string (cnText when
 * language is true) plus a suffix given through Set.
 */
using UnityEngine;
using UnityEngine.UI;

public class MultyLanguage : MonoBehaviour {
    public static bool language;
    public string enText, cnText;
    private string text = "";
    
    public void OnGUI() {
        gameObject.GetComponent<Text>().text = (language ? cnText : enText) + text;
    }
    
    public void Set(object text) {
        this.text = text.ToString();
    }
}
