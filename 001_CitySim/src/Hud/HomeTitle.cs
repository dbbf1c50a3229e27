namespace CitySim.Hud
{
    using UnityEngine;

    /// <summary>
    /// The home-screen title logo, drawn from a baked transparent texture.
    /// </summary>
    public static class HomeTitle
    {
        /// <summary>The title art, Resources-loaded (mirrors HudIcons icons).</summary>
        public const string LogoResource = "UI/Title/logo";

        /// <summary>Outlined text drawn when the logo art is missing.</summary>
        public const string Placeholder = "CitySim";

        /// <summary>Logo-ratio slot in the top space above the nav: it matches
        /// the logo's 2:1 art aspect, so the art isn't squashed.</summary>
        public const float SlotW = 720f, SlotH = 360f, SlotTop = 6f;

        static Texture2D _logo;
        /// <summary>
        /// Caches the outcome of the first lookup, including a null result, so a missing logo is
        /// not reloaded every frame.
        /// </summary>
        static bool _tried;

        public static Texture2D Logo
        {
            get
            {
                if (!_tried)
                {
                    // Set before loading, so a failed load is never retried.
                    _tried = true;
                    _logo = Resources.Load<Texture2D>(LogoResource);
                }

                return _logo; // null when the art is not present
            }
        }

        /// <summary>Top-center logo-ratio slot (canvas space).</summary>
        public static Rect Slot => new Rect(
            HudUi.DesignW / 2f - SlotH, SlotTop, SlotW, SlotH);

        /// <summary>Contain-draws the logo; falls back to the outlined
        /// placeholder text when the art is missing.</summary>
        public static void Draw()
        {
            var slot = Slot;
            var logo = Logo;
            if (logo == null)
            {
                HudUi.Outlined(slot, Placeholder, 170, true, 3f);
                return;
            }

            // ScaleToFit keeps the art's aspect inside the slot, letterboxing instead of
            // stretching if the art is not exactly 2:1.
            GUI.DrawTexture(slot, logo, ScaleMode.ScaleToFit, alphaBlend: true);
        }
    }
}
