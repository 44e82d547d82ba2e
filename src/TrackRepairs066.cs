/*
 * Tracks a vehicle's tracks as operational (Condition 1) or disabled (0), with three timed repairs
 * available. Hit disables them and records a side. Begin starts a ten-second repair, and enough
 * Damage during it cancels the repair. Tick, called regularly, finishes the repair at its deadline
 * by spending a charge, and for non-player callers it restarts a repair once any one-second
 * interruption has passed. Display turns this state into two lines of text.
 */
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Unity.Entities;
using Unity.Mathematics;


namespace VallaTec
{
    internal sealed class TrackRepairs066
    {
        /// <summary>
        /// finish holds the repair deadline in Time.time seconds, or -1 when no repair is running;
        /// loss adds up the damage taken during the current repair.
        /// </summary>
        private float finish = -1f, loss, interruptedUntil;
        private int charges = 3;
        internal int Condition { get; private set; } = 1;
        internal int BrokenSide { get; private set; }
        internal bool Disabled { get { return Condition == 0; } }
        internal void Reset()
        {
            Condition = 1;
            BrokenSide = 0;
            charges = 3;
            finish = -1f;
            loss = interruptedUntil = 0f;
        }
        internal void Hit(int side)
        {
            if (Disabled) return;
            Condition = 0;
            // Any non-negative side, including 0, is stored as 1.
            BrokenSide = side < 0 ? -1 : 1;
        }
        internal void Begin()
        {
            if (Condition == 1 || charges == 0 || finish >= 0f) return;
            finish = Time.time + 10f;
            loss = 0f;
        }
        internal void Damage(float amount, float max)
        {
            if (finish < 0f || amount <= 0f || max <= 0f) return;
            loss += amount;
            // For example, with max 200 the threshold is 10, so hits of 6 and then 5 cancel the
            // repair on the second hit.
            if (loss < max * 0.05f) return;
            finish = -1f;
            interruptedUntil = Time.time + 1f;
        }
        internal void Tick(bool player)
        {
            if (finish >= 0f && Time.time >= finish)
            {
                charges--;
                Condition = 1;
                BrokenSide = 0;
                finish = -1f;
            }
            // Begin ignores this call while the tracks are operational, out of charges or already
            // being repaired.
            if (!player && Time.time >= interruptedUntil) Begin();
        }
        internal string Display()
        {
            string state = Disabled ? "Disabled" : "Operational";
            // For example, with 4 s left the progress is (1 - 4/10) × 100 = 60%.
            string status = Time.time < interruptedUntil ? "Repair interrupted by damage" : finish >= 0f ? "Repair " + Mathf.FloorToInt(Mathf.Clamp01(1f - (finish - Time.time)/ 10f) * 100f) + "%   " + Mathf.Max(0f, finish - Time.time).ToString("F1") + " s remaining" : charges == 0 ? "No repairs remaining" : Condition < 1 ? "Press R to repair" : "";
            return "Tracks " + state + "  " + Condition + "/1    Repairs " + charges + "/3\n" + status;
        }
    }
}
