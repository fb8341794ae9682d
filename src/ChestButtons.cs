using UnityEngine;
using UnityEngine.UI;

namespace ControllerPro
{
    // The Take All / Stack All pair under a container grid. While on, both buttons are hidden and their
    // gamepad keys cleared; when turned off, the keys and the buttons come back.
    internal static class ChestButtons
    {
        static UIGamePad take, stack;            // the game's own gamepad bindings on the two buttons
        static string takeKey, stackKey;         // their keys (restored when turned off)
        static CanvasGroup takeGroup, stackGroup;
        /// <summary>
        /// True once the buttons are hidden; restoring runs only after that.
        /// </summary>
        static bool applied;

        /// <summary>
        /// A CanvasGroup is added when the button has none, and it stays on the button.
        /// </summary>
        static CanvasGroup Group(Button b)
        {
            if (b == null) return null;
            CanvasGroup g = b.GetComponent<CanvasGroup>();
            return g != null ? g : b.gameObject.AddComponent<CanvasGroup>();
        }

        static void Show(CanvasGroup g, bool show)
        {
            if (g == null) return;
            g.alpha = show ? 1f : 0f;    // invisible, not "collapsed" — the panel's layout is untouched
            g.interactable = show;
            g.blocksRaycasts = show;
        }

        // Clearing the keys keeps the pad buttons from triggering the hidden buttons.
        public static void Apply(InventoryGui gui, bool on, float ring)
        {
            // Captured on first use, so the stored key is the game's own key from before any
            // clearing.
            if (take == null && gui.m_takeAllButton != null)
            {
                take = gui.m_takeAllButton.GetComponent<UIGamePad>();
                takeKey = take != null ? take.m_zinputKey : null;
                takeGroup = Group(gui.m_takeAllButton);
            }
            if (stack == null && gui.m_stackAllButton != null)
            {
                stack = gui.m_stackAllButton.GetComponent<UIGamePad>();
                stackKey = stack != null ? stack.m_zinputKey : null;
                stackGroup = Group(gui.m_stackAllButton);
            }
            if (!on) // off — the buttons and their keys come back
            {
                // Turning off without a prior hide does nothing, so keys the game sets are never
                // overwritten.
                if (!applied) return;
                applied = false;
                if (take != null) take.m_zinputKey = takeKey;
                if (stack != null) stack.m_zinputKey = stackKey;
                Show(takeGroup, true);
                Show(stackGroup, true);
                return;
            }
            applied = true;
            if (take != null) take.m_zinputKey = "";
            if (stack != null) stack.m_zinputKey = "";
            Show(takeGroup, false);
            Show(stackGroup, false);
        }
    }
}
