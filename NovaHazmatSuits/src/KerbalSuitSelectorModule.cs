/*
 * Adds a flight action to a part that opens or closes the suit selection window for its vessel,
 * refusing with a screen message when no suit is unlocked or no crew is aboard, and marks the
 * action's label while that window is open for this vessel.
 */
using UnityEngine;

namespace NovaHazmatSuits
{
    public class KerbalSuitSelectorModule : PartModule
    {
        [KSPEvent(guiActive = true, guiActiveUnfocused = false,
                  guiName = "Select Suit...", active = true)]
        public void SelectSuit()
        {
            // The unlock check comes before the crew check, so with neither, only the purchase
            // message shows.
            if (!SuitProgress.AnyUnlocked)
            {
                ScreenMessages.PostScreenMessage(
                    "BUY ATLEAST ONE SUIT FROM THE BOTTOM RIGHT CORNER WITH THE YELLOW ICON!!!!.",
                    5f,
                    ScreenMessageStyle.UPPER_LEFT
                );
                return;
            }

            if (vessel == null || vessel.GetVesselCrew().Count == 0)
            {
                ScreenMessages.PostScreenMessage(
                    "There are no Kerbals aboard. if you see this then you got skill issue",
                    4f,
                    ScreenMessageStyle.UPPER_LEFT
                );
                return;
            }

            SuitSelectWindow.Toggle(vessel);
        }

        public override void OnUpdate()
        {
            BaseEvent ev = Events["SelectSuit"];
            if (ev == null) return;
            // Runs every update but writes guiName only when the label actually changes.
            string target = SuitSelectWindow.IsOpenFor(vessel) ?
                "Select Suit... [OPEN]" : "Select Suit...";
            if (ev.guiName != target) ev.guiName = target;
        }
    }
}
