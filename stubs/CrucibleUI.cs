// Stand-in for Crucible's UI plug-in (com.cyribex.crucible.ui), written from its callers: notices
// shown where the player sees them (the game's message HUD), HUD panels under a canvas and text
// made with the kit's font and colours. Nothing is drawn; a panel is shown or hidden.
using System;
using TMPro;
using UnityEngine;
using BepInEx;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// Mimics the UI kit without drawing. A notice goes to the game's message HUD, centred or
    /// top-left, and only while its source registration is active. A panel is a hidden root with a
    /// child content transform, built only while the plug-in is awake. Update shows or hides the
    /// panel, and Dispose destroys it.
    /// </summary>
    public enum KitNoticeKind { Information }
    public enum KitColorRole { Accent }

    public sealed record KitNotice(string Text, KitNoticeKind Kind, string Detail, int Priority, Sprite Icon,
        bool Center, bool Persistent, bool ReplaceSame);

    [BepInPlugin("com.cyribex.crucible.ui", "Crucible UI", "0.3.22")]
    public sealed class CrucibleUiPlugin : BaseUnityPlugin
    {
        public static bool Active { get; private set; }

        void Awake()
        {
            KitCanvas.Font = new TMP_FontAsset();
            Active = true;
        }

        void OnDestroy()
        {
            Active = false;
            KitCanvas.Font = null;
        }
    }

    public static class KitNotices
    {
        public static void Show(ProductRegistration source, KitNotice notice)
        {
            if (source == null || !source.IsActive) return;
            MessageHud.instance?.ShowMessage(notice.Center ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, notice.Text);
        }
    }

    public static class KitAppearance
    {
        public static Color Color(KitColorRole role) => new Color(1f, 0.75f, 0.3f);
    }

    public static class KitCanvas
    {
        public static TMP_FontAsset Font { get; internal set; }

        public static TMP_Text Text(Transform parent, string name, string text, float size, Color color,
            TextAlignmentOptions alignment, bool wrap)
        {
            var go = new GameObject(name);
            go.AddComponent<RectTransform>().SetParent(parent);
            var label = go.AddComponent<TMP_Text>();
            label.text = text; label.fontSize = size; label.color = color; label.alignment = alignment;
            label.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
            return label;
        }
    }

    /// <summary>A panel on a HUD canvas: Root is placed and sized, Content holds what it shows.</summary>
    public sealed class KitHudPanel : IDisposable
    {
        KitHudPanel(RectTransform root, RectTransform content) { Root = root; Content = content; }
        public RectTransform Root { get; }
        public RectTransform Content { get; }
        public bool Visible => Root != null && Root.gameObject.activeSelf;

        public static KitHudPanel Create(Transform canvas, string name, Vector2 size, Vector2 position, string productId, string id)
        {
            if (canvas == null || !CrucibleUiPlugin.Active) return null;
            var root = new GameObject(name).AddComponent<RectTransform>();
            root.SetParent(canvas);
            root.sizeDelta = size; root.anchoredPosition = position;
            var content = new GameObject(name + "_Content").AddComponent<RectTransform>();
            content.SetParent(root);
            root.gameObject.SetActive(false);
            return new KitHudPanel(root, content);
        }

        public void SetInteractive(Component element, bool interactive) { }
        public void SetPosition(Vector2 position) => Root.anchoredPosition = position;
        public void Update(bool visible) { if (Root != null) Root.gameObject.SetActive(visible); }
        public void Dispose() { if (Root != null) UnityEngine.Object.Destroy(Root.gameObject); }
    }
}
