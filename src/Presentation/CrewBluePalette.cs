/*
 * Holds the crew UI's fixed colors and maps UI element names onto a smaller set of shape names.
 */
using UnityEngine;

namespace CyneDex.Presentation
{
    /// <summary>Deep-space frosted-glass palette. Names stay stable for UI materials.</summary>
    public static class CrewBluePalette
    {
        public static readonly Color Ink = new Color(.94f, .97f, 1.00f, 1f);
        public static readonly Color Muted = new Color(.60f, .71f, .86f, 1f);
        public static readonly Color Accent = new Color(.46f, .77f, 1.00f, 1f);
        public static readonly Color DeepInk = new Color(.035f, .13f, .29f, 1f);

        /// <summary>
        /// Several element names share one shape, so row and banner both give surface. The input,
        /// slider and progress names pass through unchanged, and any unlisted name returns null, so
        /// callers must handle null.
        /// </summary>
        public static string Shape(string name)
        {
            return name switch
            {
                "panel" or "panel-header" or "panel-light" or "card" => "panel",
                "surface" or "row" or "banner" => "surface",
                "row-hover" => "surface-hover",
                "button-primary" => "primary",
                "button-primary-hover" => "primary-hover",
                "button-primary-active" => "primary-pressed",
                "close" or "button" => "secondary",
                "button-hover" or "close-hover" => "secondary-hover",
                "button-active" => "secondary-pressed",
                "button-disabled" or "toggle-disabled" => "disabled",
                "toggle-on" => "checked",
                "toggle-off" => "input",
                "input" or "slider-thumb" or "progress-track"
                    or "input-focused" or "progress-fill" => name,
                _ => null
            };
        }
    }
}
