// Stand-in for the game: the tooltip of a slot. One tooltip object is shared by all and placed
// beside the slot that shows it.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UITooltip : MonoBehaviour
{
    private static GameObject m_tooltip;
    private static UITooltip m_current;
    private static readonly Vector3[] s_corners = new Vector3[4];

    public string m_topic = "";
    public string m_text = "";

    public void Set(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
    }

    /// <summary>
    /// In this stub the tooltip opens only when this method is called. The game's tooltip also
    /// opens and closes as the pointer enters and leaves its element.
    /// </summary>
    public void Show()
    {
        if (m_tooltip == null) m_tooltip = Build(transform.root);
        if (!m_tooltip.activeSelf) m_tooltip.SetActive(true);
        m_current = this;
        Transform box = m_tooltip.transform.GetChild(0);
        string topic = Localization.instance.Localize(m_topic), text = Localization.instance.Localize(m_text);
        TMP_Text t = box.Find("Topic").GetComponent<TMP_Text>();
        if (t.text != topic) t.text = topic;
        t = box.Find("Text").GetComponent<TMP_Text>();
        if (t.text != text) t.text = text;
        AnchorTooltip();
    }

    public static void HideTooltip()
    {
        if (m_tooltip != null && m_tooltip.activeSelf) m_tooltip.SetActive(false);
        m_current = null;
    }

    // Puts the box's top left corner at the slot's top right corner.
    private void AnchorTooltip()
    {
        ((RectTransform)transform).GetWorldCorners(s_corners);
        m_tooltip.transform.position = s_corners[2];
        m_tooltip.transform.SetAsLastSibling();
    }

    // A holder at the anchor point with the box as its first child.
    private static GameObject Build(Transform parent)
    {
        GameObject root = new GameObject("Tooltip", typeof(RectTransform));
        root.transform.SetParent(parent, false);
        RectTransform rt = (RectTransform)root.transform;
        rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
        rt.sizeDelta = Vector2.zero;

        GameObject box = new GameObject("Bkg", typeof(RectTransform));
        box.transform.SetParent(root.transform, false);
        box.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.85f);
        RectTransform b = (RectTransform)box.transform;
        b.anchorMin = b.anchorMax = Vector2.zero;
        b.pivot = new Vector2(0f, 1f);
        b.sizeDelta = new Vector2(300f, 160f);

        string[] names = { "Topic", "Text" };
        for (int i = 0; i < 2; i++)
        {
            GameObject go = new GameObject(names[i], typeof(RectTransform));
            go.transform.SetParent(box.transform, false);
            TMP_Text t = go.AddComponent<TextMeshProUGUI>();
            t.fontSize = i == 0 ? 20f : 16f;
            RectTransform r = (RectTransform)go.transform;
            r.anchorMin = new Vector2(0f, 1f);
            r.anchorMax = new Vector2(1f, 1f);
            r.pivot = new Vector2(0.5f, 1f);
            r.anchoredPosition = new Vector2(0f, -10f - i * 34f);
            r.sizeDelta = new Vector2(-20f, i == 0 ? 30f : 100f);
        }
        return root;
    }
}
