// Stand-in for Unity UI (UnityEngine.UI) and UnityEngine.Events: only the members that the plugin and
// the game stand-in call. Nothing is drawn; a button's click is its onClick invoked.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { calls.Add(call); }
        public void RemoveAllListeners() { calls.Clear(); }
        public void Invoke() { foreach (UnityAction call in calls.ToArray()) call(); }
        internal UnityEvent Copy() { return new UnityEvent { calls = new List<UnityAction>(calls) }; }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public struct Navigation
    {
        public enum Mode { Automatic, Explicit }
        public Mode mode;
        public Selectable selectOnUp, selectOnDown, selectOnLeft, selectOnRight;
    }

    public class Selectable : MonoBehaviour { public Navigation navigation; }

    public class Button : Selectable
    {
        public Events.UnityEvent onClick = new Events.UnityEvent();
        internal override Component Copy()
        {
            Button b = (Button)base.Copy();
            // Runtime listeners are copied to the clone; Unity's Instantiate keeps only serialized
            // listeners, not ones added by AddListener.
            b.onClick = onClick.Copy();
            return b;
        }
    }
}
