using System;
using System.Collections.Generic;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI.Phone.Messages;
using UnityEngine;

namespace ScheduleTweaks
{
    // An NPC offers you a deal: in the first couple of seconds the Accept and
    // window buttons are dead, so anything accepted then gets swallowed. Wait it out.
    internal static class AutoAccept
    {
        private const float Delay = 1.5f;
        /// <summary>
        /// Every entry gets the same Delay on a rising clock, so due times never decrease along the
        /// queue and Tick only needs to look at the head.
        /// </summary>
        private static readonly Queue<(Customer customer, float due)> Pending = new();
        /// <summary>
        /// Spans are built in this order, so the index DealMath.PickWindow returns and the
        /// configured setting's index both point into this array.
        /// </summary>
        private static readonly EDealWindow[] Order =
        {
            EDealWindow.Morning, EDealWindow.Afternoon, EDealWindow.Evening, EDealWindow.LateNight
        };
        /// <summary>
        /// Cached after the first lookup. The true argument lets FindObjectOfType also find the
        /// selector while it is inactive.
        /// </summary>
        private static DealWindowSelector _selector;

        internal static void Enqueue(Customer c)
        {
            if (!Mod.AutoAcceptDeals.Value || c == null) return;
            // only on the host: a client accepting this way books a deal the host's
            // world never sees, and the host then deals with the NPC alone
            if (!Net.IsHost) return;
            Pending.Enqueue((c, Time.realtimeSinceStartup + Delay));
        }

        internal static void Tick()
        {
            while (Pending.Count > 0 && Pending.Peek().due <= Time.realtimeSinceStartup)
            {
                Customer c = Pending.Dequeue().customer;
                // A failing customer is logged and dropped, and the remaining due entries still
                // run this frame.
                try { Accept(c); } catch (Exception e) { Mod.Warn("Auto-accept failed: " + e.Message); }
            }
        }

        private static void Accept(Customer c)
        {
            // Rechecked after the delay because the offer may have been answered, withdrawn or
            // turned into a contract in the meantime.
            if (c == null || c.OfferedContractInfo == null || c.CurrentContract != null) return;
            ContractInfo info = c.OfferedContractInfo;

            if (!TryPickWindow(out EDealWindow window))
            {
                // nothing open: the player answers it themselves
                Mod.Log("Auto-accept: no deal window open for " + c.NPC.FullName + ", left for you to answer.");
                Ui.Toast($"{c.NPC.FirstName} wants a deal: answer it in Messages");
                return;
            }

            c.PlayerAcceptedContract(window);

            if (!Mod.MuteAcceptToast.Value)
            {
                Ui.Toast($"Deal accepted: {c.NPC.FirstName}, {MoneyManager.FormatAmount(info.Payment, false, false)}, {Pretty(window)}");
            }
        }

        // Picks the best window the game will actually let us set right now.
        // Reads validity straight off the selector, so a rule added with the game
        // later never has to be mirrored by hand.
        private static bool TryPickWindow(out EDealWindow window)
        {
            window = default;
            if (_selector == null)
                _selector = UnityEngine.Object.FindObjectOfType<DealWindowSelector>(true);
            if (_selector == null) return false;

            var reasons = new System.Text.StringBuilder();
            var spans = new List<(int start, int end, bool open)>();
            foreach (EDealWindow w in Order)
            {
                DealWindowInfo info = DealWindowInfo.GetWindowInfo(w);
                bool valid = _selector.IsWindowValid(w);
                // The :0000 format pads times, so 600 prints as 0600.
                reasons.Append($" {w}[{info.StartTime:0000}-{info.EndTime:0000}{(valid ? "" : " closed")}]");
                spans.Add((TimeManager.GetMinSumFrom24HourTime(info.StartTime),
                    TimeManager.GetMinSumFrom24HourTime(info.EndTime), valid));
            }
            bool hasSetting = Enum.TryParse(Mod.AutoAcceptWindow.Value, out EDealWindow setting);
            // An unreadable setting gives -1, which PickWindow gets as no preference.
            int setIdx = hasSetting ? Array.IndexOf(Order, setting) : -1;
            int pick = DealMath.PickWindow(
                TimeManager.GetMinSumFrom24HourTime(NetworkSingleton<TimeManager>.Instance.CurrentTime),
                spans, setIdx);

            if (pick >= 0) window = Order[pick];
            // Getting the configured window is the quiet case. Only a fallback or a miss is logged
            // with every window's state.
            if (pick >= 0 && pick == setIdx) return true;
            bool found = pick >= 0;
            Mod.Log($"Auto-accept at {NetworkSingleton<TimeManager>.Instance.CurrentTime:0000}:" +
                $" picked {(found ? window.ToString() : "none")} from{reasons}");
            return found;
        }

        internal static string Pretty(EDealWindow w) =>
            w == EDealWindow.LateNight ? "late night" : w.ToString().ToLowerInvariant();
    }
}
