/*
 * Maps a ButtonStyles value to a color set for Button, returning a new ButtonStyle on every call,
 * so callers can change its fields without affecting other buttons. Blue, and any value outside
 * the enum, get the parameterless constructor, whose field initializers hold the blue colors.
 */
namespace RalraRex.Controls.SkinV2
{
    using System.Drawing;

    /// <summary>
    /// A collection of predefined button styles
    /// </summary>
    public static class ButtonStyleFactory
    {
        /// <summary>
        /// An enum of the pre-defined button styles
        /// </summary>
        public enum ButtonStyles { Blue = 0, Green, Red, Yellow }

        public static ButtonStyle getButtonStyle(ButtonStyleFactory.ButtonStyles style)
        {
            switch (style)
            {
                // Blue relies entirely on the ButtonStyle field initializers.
                case ButtonStyleFactory.ButtonStyles.Blue:
                    return new ButtonStyle();

                // Green and Red set all seven colors through object initializers, which run after
                // the parameterless constructor.
                case ButtonStyleFactory.ButtonStyles.Green:
                    return new ButtonStyle
                    {
                        TOP_GRADIENT = Color.FromArgb(163, 193, 48),
                        BOTTOM_GRADIENT = Color.FromArgb(100, 165, 21),
                        BORDER = Color.FromArgb(100, 130, 5),
                        FOCUS_BORDER_COLOR = Color.FromArgb(100, 130, 5),
                        DROP_SHADOW = Color.FromArgb(180, 255, 255, 255),
                        HOVER_TEXT = Color.FromArgb(255, 255, 255, 255),
                        TEXT_DROP_SHADOW = Color.FromArgb(255, 97, 129, 25)
                    };

                case ButtonStyleFactory.ButtonStyles.Red:
                    return new ButtonStyle
                    {
                        TOP_GRADIENT = Color.FromArgb(190, 140, 140),
                        BOTTOM_GRADIENT = Color.FromArgb(188, 12, 0),
                        BORDER = Color.FromArgb(166, 14, 4),
                        FOCUS_BORDER_COLOR = Color.FromArgb(166, 14, 4),
                        DROP_SHADOW = Color.FromArgb(213, 150, 146),
                        HOVER_TEXT = Color.White,
                        TEXT_DROP_SHADOW = Color.FromArgb(166, 14, 4)
                    };

                // Yellow sets only the two gradient colors; the border, focus border, both shadows
                // and the hover text keep the blue defaults.
                case ButtonStyleFactory.ButtonStyles.Yellow:
                    return new ButtonStyle
                    {
                        TOP_GRADIENT = Color.FromArgb(255, 222, 109),
                        BOTTOM_GRADIENT = Color.FromArgb(253, 186, 28)
                    };

                // An integer cast to ButtonStyles outside the four names lands here and gets the
                // blue defaults.
                default:
                    return new ButtonStyle();
            }
        }
    }
}
