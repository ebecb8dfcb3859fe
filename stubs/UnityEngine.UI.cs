// Stand-in for Unity's UnityEngine.UI: only the members that src/ and example/ call.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI {
    public class Image : Behaviour {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public class Text : Behaviour {
        public string text = "";
    }

    public class Button : Behaviour {
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public class ButtonClickedEvent {
            internal readonly List<Action> listeners = new List<Action>();

            public void AddListener(Action action) {
                listeners.Add(action);
            }

            /// <summary>
            /// A click: the host calls it.
            /// </summary>
            public void Invoke() {
                foreach (Action a in listeners) {
                    a();
                }
            }
        }
    }
}
