/*
 * Records fighter behaviour during battle phases to an appended text log in the persistent data
 * folder. Poll is meant to be called repeatedly: at most every quarter second of unscaled time it
 * checks the battle phase, opens an observation window when Battle begins, and reads a Snapshot
 * from each MelsavelFighterAI into a per-id Record that accumulates altitude range, travelled
 * distance and heading change. Lines are buffered through Line and written in one append by Flush.
 * EndWindow writes a per-fighter summary when the phase leaves Battle or when Close is called.
 * Toggle and Draw switch the recorder and briefly show its state on screen.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace VallaTec {
    // Sparse append-only observer. It is intentionally separate from flight
    // authority and never overwrites the prior session log.
    internal static class MelsavelAircraftDiagnostics365 {
        internal static bool Enabled = true;
        /// <summary>
        /// Sentinel start value: unless MelsavelBattlePhase.Current returns -99, the next Poll
        /// treats the phase as changed and, in Battle, opens a new window.
        /// </summary>
        private static int lastPhase = -99;
        private static float nextPoll;
        /// <summary>
        /// Unscaled time of the next once-per-second SAMPLE tick; zero makes the first poll of a
        /// window sample immediately.
        /// </summary>
        private static float nextSample;
        /// <summary>
        /// Unscaled time until which Draw shows the on/off box; Toggle sets it three seconds ahead.
        /// </summary>
        private static float notificationUntil;
        private static int round;
        private static float startTime;
        /// <summary>
        /// Limits the write-failure warning to one per enabled period; Toggle clears it when
        /// diagnostics are switched back on.
        /// </summary>
        private static bool reportedIOFailure;
        /// <summary>
        /// Per-fighter accumulators keyed by Snapshot.Id; cleared when a window ends or diagnostics
        /// are toggled.
        /// </summary>
        private static readonly Dictionary<int, Record> records = new Dictionary<int, Record>();
        /// <summary>
        /// Lines wait here until Flush appends them in a single write.
        /// </summary>
        private static readonly StringBuilder pending = new StringBuilder();

        private static string LogPath { get { return Path.Combine(Application.persistentDataPath, "MelsavelAircraft.log"); } }
        private static string F(float n) { return n.ToString("0.00", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Prefixes every line with an ISO 8601 round-trip UTC timestamp, the current round and the
        /// scaled game time, giving lines such as "... round=2 gameTime=41.25 STATE ...".
        /// </summary>
        private static void Line(string message) {
            pending.Append(DateTime.UtcNow.ToString("o")).Append(" round=").Append(round)
                .Append(" gameTime=").Append(F(Time.time)).Append(' ').AppendLine(message);
        }
        /// <summary>
        /// The buffer is cleared in finally even when the write fails, so lines from a failed write
        /// are dropped rather than kept and retried.
        /// </summary>
        private static void Flush() {
            if (pending.Length == 0) return;
            try {
                Directory.CreateDirectory(Application.persistentDataPath);
                File.AppendAllText(LogPath, pending.ToString());
            } catch (Exception e) {
                if (!reportedIOFailure) Debug.LogWarning("[MelsavelAircraft365] Log write failed: " + e.Message);
                reportedIOFailure = true;
            } finally { pending.Length = 0; }
        }

        internal static void Announce() {
            Debug.Log("[MelsavelAircraft365] Diagnostics ON by default; Numpad 4 toggles; log=" + LogPath);
            Debug.Log("[MelsavelAircraft366] Arcade altitude and visual smoothing enabled for three shared fighters.");
            Debug.Log("[MelsavelAircraft370] Optional pilot styles, visual damage reaction, Bf109 arcade loop and 3.9-second turn and speed bonus.");
            Debug.Log("[MelsavelAircraft377] Bf109 v371 game-space loop active when enabled; normal bank animation yields during loop.");
            // The session header is written only while enabled; the console messages above are
            // logged either way.
            if (Enabled) { Line("SESSION controller=SharedFighterR2 source=365 diagnostics=366 visualInterpolation=true ambientAltitude=true"); Flush(); }
        }
        internal static void Toggle() {
            if (Enabled) { Line("DIAGNOSTICS_OFF partialRound=true"); Flush(); }
            // Clearing records and resetting lastPhase means no summary is written for a battle in
            // progress; the next Poll runs at once because nextPoll is zero, and it starts a new
            // window if the phase is Battle.
            Enabled = !Enabled; notificationUntil = Time.unscaledTime + 3f; records.Clear(); lastPhase = -99; nextPoll = nextSample = 0f;
            if (Enabled) { reportedIOFailure = false; Line("DIAGNOSTICS_ON newObservationWindow=true"); Flush(); }
            Debug.Log("[MelsavelAircraft365] Aircraft Diagnostics: " + (Enabled ? "ON" : "OFF"));
        }
        internal static void Draw() {
            // Uses unscaled time so the box still disappears after three seconds while the game is
            // paused; the x position is clamped to at least 8 pixels on narrow screens.
            if (Time.unscaledTime < notificationUntil)
                GUI.Box(new Rect(Mathf.Max(8f, Screen.width - 240f), 52f, 228f, 30f), "Aircraft Diagnostics: " + (Enabled ? "ON" : "OFF"));
        }

        private static void EndWindow(string reason) {
            // Only a window opened in Battle has anything to summarise, so other phase changes
            // write nothing.
            if (lastPhase != MelsavelBattlePhase.Battle) return;
            Line("OBSERVATION_END reason=" + reason + " duration=" + F(Time.time - startTime) + " uniqueObserved=" + records.Count);
            foreach (var pair in records) {
                var r = pair.Value;
                Line("SUMMARY id=" + pair.Key + " profile=" + r.Profile + " team=" + r.Team +
                    " samples=" + r.Samples + " transitions=" + r.Transitions + " reactionSamples=" + r.ReactionSamples +
                    " minY=" + F(r.MinY) + " maxY=" + F(r.MaxY) + " observedDistance=" + F(r.Distance) +
                    " accumulatedHeadingChange=" + F(r.YawTravel) + " lastHP=" + F(r.LastHp) +
                    " lastObservedAlive=" + r.LastAlive + " lastSeenAt=" + F(r.LastTime));
            }
            records.Clear();
        }

        internal static void Poll() {
            // Throttled to four checks per second of unscaled time, independent of frame rate.
            if (!Enabled || Time.unscaledTime < nextPoll) return; nextPoll = Time.unscaledTime + .25f;
            try {
                int p = MelsavelBattlePhase.Current;
                if (p != lastPhase) {
                    // EndWindow runs before lastPhase is updated because it checks the phase being
                    // left.
                    EndWindow("phaseChange"); lastPhase = p;
                    if (p == MelsavelBattlePhase.Battle) {
                        round++; startTime = Time.time; nextSample = 0f;
                        Line("OBSERVATION_BEGIN phase=1 scope=three_shared_fighters");
                    }
                }
                // Outside phase 1 only the buffered lines are written; no fighters are read.
                if (p != 1) { Flush(); return; }

                // A SAMPLE line for every fighter is forced once per second; between ticks, only
                // transitions produce one.
                bool sample = Time.unscaledTime >= nextSample; if (sample) nextSample = Time.unscaledTime + 1f;
                // Presence is recomputed each poll, so the ROSTER count reflects the fighters read
                // this time, while records of vanished fighters stay for the summary.
                foreach (var item in records.Values) item.Present = false;
                foreach (MelsavelFighterAI fighter in MelsavelFighterAI.Aircraft) {
                    Snapshot s;
                    if (fighter == null || !fighter.TryReadDiagnostics365(out s)) continue;
                    Record r;
                    // On first sight the record starts at the current position and heading, so dy,
                    // distance and heading change are zero for that poll.
                    bool first = !records.TryGetValue(s.Id, out r);
                    if (first) {
                        r = new Record { Profile = s.Profile, Team = s.Team, MinY = s.Position.y, MaxY = s.Position.y,
                            Position=s.Position, Yaw=s.Heading };
                        records.Add(s.Id, r);
                        Line("OBSERVED id=" + s.Id + " profile=" + s.Profile + " team=" + s.Team + " controller=SharedFighterR2");
                    }
                    // A new record always counts as a transition; its State is still null, so the
                    // STATE line reports "unobserved" as the previous state.
                    bool transition = first || r.State != s.State || r.Damage != s.Damage || r.Reaction != s.Reaction || r.LastAlive != s.Alive;
                    if (transition) {
                        r.Transitions++;
                        Line("STATE id=" + s.Id + " profile=" + s.Profile + " previous=" + (r.State ?? "unobserved") +
                            " current=" + s.State + " damage=" + s.Damage + " reaction=" + s.Reaction +
                            " alive=" + s.Alive + " reason=observed_state_change");
                    }
                    r.Present = true; r.State = s.State; r.Damage = s.Damage; r.Reaction = s.Reaction; r.LastAlive = s.Alive;
                    r.LastHp = s.Hp; r.LastTime = Time.time;
                    float dy = s.Position.y - r.Position.y;
                    r.MinY = Mathf.Min(r.MinY, s.Position.y); r.MaxY = Mathf.Max(r.MaxY, s.Position.y);
                    // Approximates path length by summing straight-line hops between polls about a
                    // quarter second apart.
                    r.Distance += Vector3.Distance(s.Position, r.Position);
                    // DeltaAngle takes the shortest signed difference, so a heading change from
                    // 350 to 10 degrees adds 20, not 340.
                    r.YawTravel += Mathf.Abs(Mathf.DeltaAngle(r.Yaw, s.Heading));
                    r.Position = s.Position; r.Yaw = s.Heading; r.LastY = s.Position.y;
                    r.Samples++;
                    if (s.Reaction) r.ReactionSamples++;
                    if (sample || transition)
                        Line("SAMPLE id=" + s.Id + " profile=" + s.Profile + " team=" + s.Team + " state=" + s.State +
                            " hp=" + F(s.Hp) + "/" + F(s.MaxHp) + " speed=" + F(s.Speed) +
                            " pos=(" + F(s.Position.x) + "," + F(s.Position.y) + "," + F(s.Position.z) + ")" +
                            " dy=" + F(dy) + " heading=" + F(s.Heading) + " pitch=" + F(s.Pitch) + " bank=" + F(s.Bank) +
                            " poseError=" + F(s.PoseError) + " reaction=" + s.Reaction +
                            " ambientYRate=" + F(s.AmbientRate) + " floor=" + F(s.AltitudeFloor) + " ceiling=" + F(s.AltitudeCeiling) +
                            " renderAngleError=" + F(s.RenderAngleError));
                }
                if (sample) {
                    int present = 0;
                    foreach (var item in records.Values) if (item.Present) present++;
                    Line("ROSTER currentlyObserved=" + present + " totalObserved=" + records.Count);
                }
                Flush();
            } catch (Exception e) { Line("DIAGNOSTIC_ERROR " + e.GetType().Name + ": " + e.Message); Flush(); }
        }

        internal static void Close(string reason) {
            if (!Enabled) return; EndWindow(reason);
            lastPhase = -99; // require a fresh battle entry for any later observation window
            Flush();
        }
        /// <summary>
        /// Running totals and last-seen values for one fighter within the current window.
        /// </summary>
        private sealed class Record {
            internal string? Profile, Team, State, Damage;
            internal bool Reaction, Present, LastAlive;
            internal float MinY, MaxY, LastY, LastHp, LastTime, Yaw, YawTravel, Distance;
            internal int Samples, Transitions, ReactionSamples;
            internal Vector3 Position;
        }
        /// <summary>
        /// Values a fighter fills through TryReadDiagnostics365; Id keys its Record.
        /// </summary>
        internal sealed class Snapshot {
            internal int Id; internal string? Profile, Team, State, Damage;
            internal bool Reaction, Alive; internal float Hp, MaxHp, Speed, Bank, Heading, Pitch, PoseError,
                AmbientRate, AltitudeFloor, AltitudeCeiling, RenderAngleError; internal Vector3 Position;
        }
    }
}
