/*
 * Gives each stack of a perk its own countdown and removes the perk through the player whenever a
 * countdown reaches zero, with optional sounds at the halfway point and on removal. Two parallel
 * lists hold a remaining time and a halfway-played flag per stack. SynchronizeStacks keeps both
 * lists the same length as the perk's stack count. Timers survive saves as a count followed by
 * time and flag pairs, and a successful load makes Initialize keep the loaded values instead of
 * refilling them. The counter text shows the shortest remaining timer in one of four formats.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MelvoTec.Functions;
using UnityEngine;

namespace MelvoTec.Perks.Modules
{
    [Serializable]
    public class PerkModule_StackRemovalTimer : PerkModule
    {
        /// <summary>
        /// Seconds each stack lasts; the halfway sound fires at duration / 2, which is 60 seconds
        /// by default.
        /// </summary>
        public float duration = 120f;
        public PerkModule_RemovalTimer.RemovalTimerDisplayType removalTimerDisplayType = PerkModule_RemovalTimer.RemovalTimerDisplayType.Stylish;
        public bool playHalfTimerSound = true;
        public bool playRemovalSound = true;
        public AudioClip halfTimerSound;
        public AudioClip removalSound;
        public string removalTimerPrefix = "<size=1.0><color=#9c372f>";

        /// <summary>
        /// Index-aligned with halfwayTicks: entry i of each list belongs to the same stack.
        /// </summary>
        private List<float> stackTimers = new List<float>();
        private List<bool> halfwayTicks = new List<bool>();
        /// <summary>
        /// Set only by a load that parsed a count; once set, Initialize does not reset the timers.
        /// </summary>
        private bool hasLoaded;
        private Perk perk;

        public override void Initialize(Perk p, bool firstTime)
        {
            base.Initialize(p, firstTime);
            if (p == null) return;

            this.perk = p;

            // Missing clips are looked up by name and may still be null afterwards; Update falls
            // back to clip handler sounds in that case.
            if (halfTimerSound == null) halfTimerSound = UtilFunctions.FindAudioClip("perk_loss");
            if (removalSound == null) removalSound = UtilFunctions.FindAudioClip("player_injury_healed");

            if (!hasLoaded)
            {
                stackTimers.Clear();
                halfwayTicks.Clear();

                // Fresh start: one full timer per current stack.
                for (int i = 0; i < p.GetStackAmount(); i++)
                {
                    stackTimers.Add(duration);
                    halfwayTicks.Add(false);
                }
            }

            // Also pads or trims loaded timers to the current stack count.
            SynchronizeStacks();
        }

        public override void AddModule(int amount = 1, bool firstTime = true)
        {
            base.AddModule(amount, firstTime);

            for (int i = 0; i < amount; i++)
            {
                stackTimers.Add(duration);
                halfwayTicks.Add(false);
            }

            // SynchronizeStacks then trims or pads to the perk's stack count as it stands at this
            // moment.
            SynchronizeStacks();
        }

        public override void Update()
        {
            base.Update();

            // Timers do not run while paused, without a game manager, or before Initialize has
            // stored the perk.
            if (perk == null || CL_GameManager.gMan == null || CL_GameManager.gMan.isPaused) return;

            SynchronizeStacks();

            ENT_Player player = ENT_Player.GetPlayer();
            if (player == null) return;

            // Walks backwards so RemoveAt does not shift entries still to be visited.
            for (int i = stackTimers.Count - 1; i >= 0; i--)
            {
                stackTimers[i] -= Time.deltaTime;

                // Fires once per stack: with a duration of 120, when that timer drops to 60 or
                // less.
                if (!halfwayTicks[i] && stackTimers[i] <= duration / 2f)
                {
                    halfwayTicks[i] = true;

                    if (playHalfTimerSound)
                    {
                        if (halfTimerSound == null) ENT_Player.playerObject.clipHandler.PlaySound("perk:timerhalf");
                        else AudioManager.PlayUISound(halfTimerSound, 1f, 1f);
                    }
                }

                if (stackTimers[i] > 0f) continue;

                // The expired stack's entries are removed before the player is asked to remove the
                // perk, and each expired timer makes its own RemovePerk call.
                stackTimers.RemoveAt(i);
                halfwayTicks.RemoveAt(i);

                player.RemovePerk(perk);

                if (playRemovalSound)
                {
                    if (removalSound != null) AudioManager.PlayUISound(removalSound, 1f, 1f);
                    else PlayDefaultSound("perk:loss");
                }
            }
        }

        private static void PlayDefaultSound(string sound)
        {
            if (ENT_Player.playerObject == null) return;
            if (ENT_Player.playerObject.clipHandler == null) return;
            ENT_Player.playerObject.clipHandler.PlaySound(sound);
        }

        private void SynchronizeStacks()
        {
            // Flags are first matched to the timer count. Both lists are then trimmed from the
            // end, dropping the newest timers, or padded with full timers until they equal the
            // stack count.
            if (perk == null) return;

            while (halfwayTicks.Count > stackTimers.Count) halfwayTicks.RemoveAt(halfwayTicks.Count - 1);
            while (halfwayTicks.Count < stackTimers.Count) halfwayTicks.Add(false);

            int stacks = perk.GetStackAmount();
            while (stackTimers.Count > stacks)
            {
                stackTimers.RemoveAt(stackTimers.Count - 1);
                halfwayTicks.RemoveAt(halfwayTicks.Count - 1);
            }

            while (stackTimers.Count < stacks)
            {
                stackTimers.Add(duration);
                halfwayTicks.Add(false);
            }
        }

        public override List<string> GetSaveData()
        {
            List<string> data = new List<string>();
            // Layout is the count, then a time and a flag per stack; for example two stacks give
            // 2, 87.5, 0, 30, 1. Invariant culture keeps the decimal point stable.
            data.Add(stackTimers.Count.ToString());

            for (int i = 0; i < stackTimers.Count; i++)
            {
                data.Add(stackTimers[i].ToString(CultureInfo.InvariantCulture));
                data.Add(halfwayTicks[i] ? "1" : "0");
            }

            return data;
        }

        public override void LoadSaveData(PerkModuleSaveInfo m)
        {
            base.LoadSaveData(m);
            // Empty data keeps whatever the module already holds and leaves hasLoaded unchanged.
            if (m.data == null || m.data.Count == 0) return;

            stackTimers.Clear();
            halfwayTicks.Clear();

            // An unreadable count leaves both lists empty and hasLoaded false, so Initialize
            // rebuilds full timers.
            if (!int.TryParse(m.data[0], out int count)) return;
            for (int i = 0; i < count; i++)
            {
                int timerIndex = 1 + i * 2;
                // Stops at the first incomplete pair. With a count of 2 the pairs sit at indices
                // 1-2 and 3-4, so 5 entries are needed.
                if (timerIndex + 1 >= m.data.Count) break;
                // A bad time skips that stack entirely, so fewer timers than count may load.
                if (!float.TryParse(m.data[timerIndex], NumberStyles.Float, CultureInfo.InvariantCulture, out float timer)) continue;

                bool halfway = m.data[timerIndex + 1] == "1";
                // Negative times are clamped to 0, so that stack expires on the next Update.
                stackTimers.Add(Mathf.Max(0f, timer));
                halfwayTicks.Add(halfway);
            }

            hasLoaded = true;
        }

        public override string GetCounterString()
        {
            // No stacks means no counter text.
            if (stackTimers.Count == 0) return "";

            // Display the shortest of the active stack timers.
            float displayTimer = Mathf.Max(0f, stackTimers[0]);
            foreach (var timer in stackTimers) displayTimer = Mathf.Min(displayTimer, timer);

            if (removalTimerDisplayType == PerkModule_RemovalTimer.RemovalTimerDisplayType.Time)
            {
                // Example: 75 seconds gives 01:15.
                return removalTimerPrefix + TimeSpan.FromSeconds(displayTimer).ToString(@"mm\:ss");
            }
            if (removalTimerDisplayType == PerkModule_RemovalTimer.RemovalTimerDisplayType.Seconds)
            {
                // Rounded up, so 12.3 seconds shows 13.
                return removalTimerPrefix + Mathf.CeilToInt(displayTimer).ToString();
            }
            if (removalTimerDisplayType == PerkModule_RemovalTimer.RemovalTimerDisplayType.Range)
            {
                // Buckets are under 10, under 30, under 60, and otherwise above 60; 45 seconds
                // shows <60.
                if (displayTimer < 10) return removalTimerPrefix + "<10";
                if (displayTimer < 30) return removalTimerPrefix + "<30";
                if (displayTimer < 60) return removalTimerPrefix + "<60";
                return removalTimerPrefix + ">60";
            }
            if (removalTimerDisplayType == PerkModule_RemovalTimer.RemovalTimerDisplayType.Stylish)
            {
                // Same buckets as Range, shown as words.
                if (displayTimer < 10) return removalTimerPrefix + "Soon";
                if (displayTimer < 30) return removalTimerPrefix + "A Bit";
                if (displayTimer < 60) return removalTimerPrefix + "A While";
                return removalTimerPrefix + "A Long Time";
            }

            // Any other display type shows nothing.
            return "";
        }
    }
}
