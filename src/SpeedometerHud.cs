/*
 * Draws the active sled's current speed in metres per second at the bottom-right of the screen. It
 * appears only while the speedometer option is on and the controller reports sledding.
 */
using HarmonyLib;
using UnityEngine;

namespace ShieldSledding
{
    // Minimal speedometer HUD. Updates each frame from the controllers tracked velocity.
    internal sealed class SpeedometerHud : MonoBehaviour
    {
        private GUIStyle _style;

        private void OnGUI()
        {
            if (!ConfigManager.EnableSpeedometer.Value) return;
            var sled = ShieldSledController.Instance;
            if (sled == null || !sled.IsSledding) return;

            // The style is built once, inside OnGUI, where GUI.skin is available.
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 18,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.LowerRight
                };
                _style.normal.textColor = Color.white;
            }

            float mps = sled.CurrentSpeed;
            string text = $"{mps:F1} m/s";

            // A 160×60 box inset 20 pixels from the right and bottom edges, with text anchored to
            // its lower-right corner.
            Rect r = new Rect(Screen.width - 180f, Screen.height - 80f, 160f, 60f);
            GUI.Label(r, text, _style);
        }
    }
}
