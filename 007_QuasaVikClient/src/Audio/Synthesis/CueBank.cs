/*
 * Builds every game sound cue by synthesis into a float sample buffer, from per-sound tables and
 * one recipe method per sound. Render checks the rate and take, sizes a Mix from Seconds, seeds
 * its random stream from the sound and take, and sends it through Voice to the matching recipe.
 * Each recipe builds one layer at a time in the Mix: excitation rung through modal banks, thumps,
 * filtered noise, grains or brass tones. Commit scales each layer to its own peak and adds it into
 * Out, and some recipes then add reflections and reverb over Out in place. Render finishes the cue
 * with DC removal, edge fades and peak normalization.
 */
using System;

namespace QuasaVik.Client.Audio.Synthesis
{
    /// <summary>
    /// Every member is static, and no static field is written after initialization; each Render
    /// call builds its own Mix.
    /// </summary>
    public static class CueBank
    {
        /// <summary>
        /// Equals the largest value Takes returns, four, for the two footstep sounds.
        /// </summary>
        public const int MaxTakes = 4;
        /// <summary>
        /// Fade lengths in milliseconds handed to SynthKit.EdgeFade in Render; at 48000 Hz they
        /// span 96 and 192 samples.
        /// </summary>
        private const double FadeInMs = 2.0;
        private const double FadeOutMs = 4.0;

        /// <summary>
        /// Lists each of the 26 sounds Voice handles exactly once. Seconds and Peak also have an
        /// explicit case for every one of them, so their default branches never apply to an entry
        /// here.
        /// </summary>
        public static readonly GameSound[] RenderOrder = new[]
        {
            GameSound.UiHover, GameSound.UiClick, GameSound.UiConfirm, GameSound.UiCancel, GameSound.UiAdjust, GameSound.Error,
            GameSound.InventoryOpen, GameSound.InventoryClose, GameSound.InventoryMove, GameSound.InventoryDrop,
            GameSound.Interact, GameSound.Pickup, GameSound.ChestOpen, GameSound.ChestClose,
            GameSound.Footstep, GameSound.Jump, GameSound.Land,
            GameSound.Announcement, GameSound.Warning, GameSound.Victory, GameSound.Defeat,
            GameSound.KillConfirm, GameSound.ZoneTick, GameSound.Death,
            GameSound.FootstepRight, GameSound.MatchFound
        };

        /// <summary>
        /// Render rejects any take outside 0 to Takes-1. Footstep reads two bits of the take,
        /// giving four variants, while InventoryMove and Land scale pitch or timing by the take
        /// over three variants.
        /// </summary>
        public static int Takes(GameSound sound)
        {
            switch (sound)
            {
                case GameSound.Footstep:
                case GameSound.FootstepRight:
                    return 4;
                case GameSound.InventoryMove:
                case GameSound.Land:
                    return 3;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Buffer length in seconds. Render multiplies it by the rate and rounds up, and the Mix
        /// loops stop at that length, so modal rings and tails are cut off there.
        /// </summary>
        public static float Seconds(GameSound sound)
        {
            switch (sound)
            {
                case GameSound.UiHover: return 0.06f;
                case GameSound.UiClick: return 0.09f;
                case GameSound.UiAdjust: return 0.08f;
                case GameSound.UiConfirm:
                case GameSound.UiCancel:
                case GameSound.InventoryOpen:
                case GameSound.ZoneTick:
                    return 0.30f;
                case GameSound.InventoryClose: return 0.28f;
                case GameSound.InventoryMove:
                case GameSound.Footstep:
                case GameSound.FootstepRight:
                    return 0.16f;
                case GameSound.InventoryDrop:
                case GameSound.Land:
                    return 0.38f;
                case GameSound.Error: return 0.34f;
                case GameSound.Interact:
                case GameSound.Jump:
                    return 0.26f;
                case GameSound.Pickup: return 0.40f;
                case GameSound.ChestOpen:
                case GameSound.Warning:
                    return 0.80f;
                case GameSound.ChestClose: return 0.62f;
                case GameSound.Announcement: return 1.10f;
                case GameSound.Victory:
                case GameSound.Defeat:
                    return 2.20f;
                case GameSound.KillConfirm: return 0.50f;
                case GameSound.Death: return 1.20f;
                case GameSound.MatchFound: return 0.90f;
                default: return 0.20f;
            }
        }

        /// <summary>
        /// Passed to SynthKit.NormalizePeak as Render's last step, after the Commit peaks have
        /// already set the balance between layers inside the cue.
        /// </summary>
        public static float Peak(GameSound sound)
        {
            switch (sound)
            {
                case GameSound.UiHover: return 0.54f;
                case GameSound.UiClick: return 0.50f;
                case GameSound.UiAdjust: return 0.56f;
                case GameSound.UiConfirm: return 0.51f;
                case GameSound.UiCancel: return 0.56f;
                case GameSound.InventoryOpen: return 0.84f;
                case GameSound.InventoryClose: return 0.62f;
                case GameSound.InventoryMove: return 0.54f;
                case GameSound.InventoryDrop: return 0.47f;
                case GameSound.Error: return 0.62f;
                case GameSound.Interact: return 0.71f;
                case GameSound.Pickup: return 0.54f;
                case GameSound.ChestOpen: return 0.68f;
                case GameSound.ChestClose: return 0.62f;
                case GameSound.Footstep:
                case GameSound.FootstepRight:
                    return 0.42f;
                case GameSound.Jump: return 0.36f;
                case GameSound.Land: return 0.60f;
                case GameSound.Announcement: return 0.64f;
                case GameSound.Warning: return 0.59f;
                case GameSound.Victory: return 0.66f;
                case GameSound.Defeat: return 0.64f;
                case GameSound.KillConfirm: return 0.87f;
                case GameSound.ZoneTick: return 0.86f;
                case GameSound.Death: return 0.81f;
                case GameSound.MatchFound: return 0.52f;
                default: return 0.50f;
            }
        }

        /// <summary>
        /// Per-sound loudness target in LUFS, from -32 for UiHover up to -14 for Victory and
        /// Defeat, with an explicit case for every sound in RenderOrder.
        /// </summary>
        public static float TargetLufs(GameSound sound)
        {
            switch (sound)
            {
                case GameSound.UiHover: return -32f;
                case GameSound.UiClick: return -29f;
                case GameSound.UiAdjust: return -29f;
                case GameSound.UiConfirm: return -21f;
                case GameSound.UiCancel: return -21f;
                case GameSound.InventoryOpen: return -21f;
                case GameSound.InventoryClose: return -21f;
                case GameSound.InventoryMove: return -25f;
                case GameSound.InventoryDrop: return -23f;
                case GameSound.Error: return -22f;
                case GameSound.Interact: return -21f;
                case GameSound.Pickup: return -20f;
                case GameSound.ChestOpen: return -18f;
                case GameSound.ChestClose: return -19f;
                case GameSound.Footstep: return -27f;
                case GameSound.FootstepRight: return -27f;
                case GameSound.Jump: return -23f;
                case GameSound.Land: return -22f;
                case GameSound.Announcement: return -17f;
                case GameSound.Warning: return -16f;
                case GameSound.Victory: return -14f;
                case GameSound.Defeat: return -14f;
                case GameSound.KillConfirm: return -16f;
                case GameSound.ZoneTick: return -21f;
                case GameSound.Death: return -16f;
                case GameSound.MatchFound: return -17f;
                default: return -21f;
            }
        }

        /// <summary>
        /// Allowance in dB: 15 for the five sounds whose recipes are built on low thumps or struck
        /// bodies (InventoryDrop, ChestClose, both footsteps, Land) and 12 for all others.
        /// </summary>
        public static float MaxHighPassLossDb(GameSound sound)
        {
            switch (sound)
            {
                case GameSound.InventoryDrop:
                case GameSound.ChestClose:
                case GameSound.Footstep:
                case GameSound.Land:
                case GameSound.FootstepRight:
                    return 15f;
                default: return 12f;
            }
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException unless rate is positive and take is below
        /// Takes(sound). The returned array is the Mix's Out buffer, allocated fresh on each call.
        /// </summary>
        public static float[] Render(GameSound sound, int take, int rate)
        {
            if (rate <= 0) throw new ArgumentOutOfRangeException("rate");
            int takes = Takes(sound);
            // For Footstep with take 4, the message reads "Footstep has 4 take(s).".
            if (take < 0 || take >= takes) throw new ArgumentOutOfRangeException("take", sound + " has " + takes + " take(s).");

            // KillConfirm at 48000 Hz gives ceil(0.5 * 48000) = 24000 samples.
            int count = (int)Math.Ceiling(Seconds(sound) * rate);
            // The seed string joins the sound's enum name and the take, so one sound and take
            // always produce the same string and each take gets a different one. Rng.Seed decides
            // how the string becomes state.
            var mix = new Mix(count, rate, take, Rng.Seed("cue:" + sound + ":" + take));
            Voice(sound, mix);

            var result = mix.Out;
            // These steps run in this order on the whole cue. NormalizePeak comes last, so
            // Peak(sound) applies to the signal after DC removal and fades have reshaped it.
            SynthKit.RemoveDc(result, rate);
            SynthKit.EdgeFade(result, rate, FadeInMs, FadeOutMs);
            SynthKit.NormalizePeak(result, Peak(sound));
            return result;
        }

        /// <summary>
        /// Some recipes are shared with different arguments: UiConfirm and UiCancel both use
        /// Marimba with a rising and a falling note pair, and the two footsteps both use Footstep.
        /// A value with no case leaves Out all zeros.
        /// </summary>
        private static void Voice(GameSound sound, Mix mix)
        {
            switch (sound)
            {
                case GameSound.UiHover: UiHover(mix); break;
                case GameSound.UiClick: UiClick(mix); break;
                case GameSound.UiConfirm: Marimba(mix, 880.0, 1318.51); break;
                case GameSound.UiCancel: Marimba(mix, 659.26, 440.0); break;
                case GameSound.UiAdjust: UiAdjust(mix); break;
                case GameSound.InventoryOpen: Rustle(mix, 700.0, 2200.0, false); break;
                case GameSound.InventoryClose: Rustle(mix, 2200.0, 700.0, true); break;
                case GameSound.InventoryMove: InventoryMove(mix); break;
                case GameSound.InventoryDrop: InventoryDrop(mix); break;
                case GameSound.Error: Error(mix); break;
                case GameSound.Interact: Interact(mix); break;
                case GameSound.Pickup: Pickup(mix); break;
                case GameSound.ChestOpen: ChestOpen(mix); break;
                case GameSound.ChestClose: ChestClose(mix); break;
                case GameSound.Footstep: Footstep(mix, 1.0, 1.0f); break;
                case GameSound.FootstepRight: Footstep(mix, 0.94, 1.19f); break;
                case GameSound.Jump: Jump(mix); break;
                case GameSound.Land: Land(mix); break;
                case GameSound.Announcement: Announcement(mix); break;
                case GameSound.Warning: Warning(mix); break;
                case GameSound.Victory: Victory(mix); break;
                case GameSound.Defeat: Defeat(mix); break;
                case GameSound.KillConfirm: KillConfirm(mix); break;
                case GameSound.ZoneTick: ZoneTick(mix); break;
                case GameSound.Death: Death(mix); break;
                case GameSound.MatchFound: MatchFound(mix); break;
            }
        }

        /// <summary>
        /// Marimba partials as frequency ratios, multipliers on the t60 given to Modes, and gains,
        /// matched by index. With t60 0.20 the partials decay in 0.20, 0.08 and 0.03 s.
        /// </summary>
        private static readonly double[] s_MarimbaRatios = { 1.0, 3.93, 9.2 };
        private static readonly double[] s_MarimbaT60 = { 1.0, 0.4, 0.15 };
        private static readonly double[] s_MarimbaGains = { 1.0, 0.32, 0.1 };

        /// <summary>
        /// Bright bell partials, used by Pickup, MatchFound and Victory; the 2.01 ratio sits just
        /// above the octave.
        /// </summary>
        private static readonly double[] s_BrightBellRatios = { 1.0, 2.01, 3.98, 5.43 };
        private static readonly double[] s_BrightBellT60 = { 1.0, 0.62, 0.35, 0.2 };
        private static readonly double[] s_BrightBellGains = { 1.0, 0.3, 0.12, 0.05 };

        /// <summary>
        /// Tierce bell partials, with a hum tone at 0.5, the nominal at 1.0 and a minor third at
        /// 1.2 (6:5). Announcement's 440 Hz strike puts that third at 528 Hz.
        /// </summary>
        private static readonly double[] s_TierceBellRatios = { 0.5, 1.0, 1.2, 1.5, 2.0, 2.5, 3.01 };
        private static readonly double[] s_TierceBellT60 = { 1.0, 0.85, 0.7, 0.55, 0.5, 0.32, 0.22 };
        private static readonly double[] s_TierceBellGains = { 0.28, 1.0, 0.5, 0.25, 0.55, 0.18, 0.12 };

        /// <summary>
        /// A noise burst rings two short modes. The dry 0.12 keeps some raw noise audible on top of
        /// the ring.
        /// </summary>
        private static void UiHover(Mix m)
        {
            int rate = m.Rate;
            // The burst lasts attack plus ten tau, 1.6 ms, which is 77 samples at 48000 Hz.
            m.Burst(0.003, 0.0001, 0.00015, 1.0f);
            var tone = new ModalBank();
            tone.Add(1760.0, 0.025, 1.0, rate);
            tone.Add(4400.0, 0.012, 0.55, rate);
            m.Ring(ref tone, 0.12f);
            m.Commit(1.0f);
        }

        /// <summary>
        /// Two layers: the modal click at full level, then a highpass noise tick at 0.45. Each
        /// Commit normalizes its own layer, so only these two peaks set the tick's level against
        /// the body.
        /// </summary>
        private static void UiClick(Mix m)
        {
            int rate = m.Rate;
            m.Burst(0.003, 0.0002, 0.0006, 1.0f);
            var tone = new ModalBank();
            tone.Add(880.0, 0.040, 1.0, rate);
            tone.Add(2350.0, 0.040, 0.6, rate);
            tone.Add(3960.0, 0.040, 0.4, rate);
            m.Ring(ref tone, 0.0f);
            m.Commit(1.0f);
            m.Noise(0.003, 0.0002, 0.0007, SvfMode.Highpass, 2000.0, 0.7, 1.0f);
            m.Commit(0.45f);
        }

        /// <summary>
        /// A 0.6 ms strike, 29 samples at 48000 Hz, rings two modes. The upper one sits at 2.5
        /// times the lower and dies in less than half the time.
        /// </summary>
        private static void UiAdjust(Mix m)
        {
            int rate = m.Rate;
            m.Strike(0.003, 0.0006, 1.0f);
            var tone = new ModalBank();
            tone.Add(1320.0, 0.035, 1.0, rate);
            tone.Add(3300.0, 0.015, 0.2, rate);
            m.Ring(ref tone, 0.0f);
            m.Commit(1.0f);
        }

        /// <summary>
        /// Two notes 70 ms apart share one layer, the second struck at 0.9.
        /// </summary>
        private static void Marimba(Mix m, double first, double second)
        {
            m.Modes(0.003, 0.00035, first, s_MarimbaRatios, s_MarimbaT60, s_MarimbaGains, 0.20, 1.0f);
            m.Modes(0.073, 0.00035, second, s_MarimbaRatios, s_MarimbaT60, s_MarimbaGains, 0.20, 0.9f);
            m.Commit(1.0f);
            // Reflections process Out after the Commit, so any layer committed later would stay
            // dry.
            EarlyReflections.Apply(m.Out, m.Rate, ReflectionPreset.Outdoor, -20.0f);
        }

        /// <summary>
        /// A grain cloud swept by a bandpass, then a small struck body. The opening sweep rises
        /// from 700 to 2200 Hz, and the closing one falls over the same range.
        /// </summary>
        private static void Rustle(Mix m, double fromHz, double toHz, bool closing)
        {
            int rate = m.Rate;
            m.Grains(new GrainSpec
            {
                StartSeconds = 0.004,
                EndSeconds = 0.200,
                Density = 420.0,
                LowHz = 500.0,
                HighHz = 4200.0,
                Q = 1.6,
                MinSeconds = 0.003,
                MaxSeconds = 0.012,
                MinLevel = 0.30f,
                MaxLevel = 1.0f
            });
            // SweepLayer replaces Layer with the filtered grains and zeroes everything outside 4
            // to 220 ms. It must run after Grains and before anything else is added to this layer.
            m.SweepLayer(0.004, 0.220, fromHz, toHz, 1.1);
            m.Commit(1.0f);

            // One bank variable serves both branches; only one branch runs, so it never holds both
            // sets of modes.
            var body = new ModalBank();
            if(closing)
            {
                // the lid meets the frame at 0.215s, then the box drops its own little body under it.
                m.Strike(0.215, 0.00025, 1.0f);
                body.Add(1900.0, 0.03, 1.0, rate);
                body.Add(3100.0, 0.02, 0.6, rate);
                m.Ring(ref body, 0.0f);
                m.Commit(0.55f);
            }
            else
            {
                // The opening click lands at 40 ms, inside the rustle, and its modes are higher
                // and ring longer than the closing ones.
                m.Strike(0.040, 0.0002, 1.0f);
                body.Add(2800.0, 0.06, 1.0, rate);
                body.Add(4100.0, 0.045, 0.7, rate);
                m.Ring(ref body, 0.0f);
                m.Commit(0.5f);
            }
        }

        /// <summary>
        /// A cloth slide followed by a knock whose pitch comes from the take: 220, 240 and 260 Hz
        /// for takes 0, 1 and 2.
        /// </summary>
        private static void InventoryMove(Mix m)
        {
            int rate = m.Rate;
            // One Rng draw scales the slide length. That same value sets both where the slide ends
            // and when the knock strikes, so the knock lands where the slide stops.
            double clothSeconds = 0.085 * (1.0 + 0.15 * m.Rng.Next());
            double hz = 220.0 + 20.0 * m.Take;
            m.ClothSlide(0.004, 0.004 + clothSeconds, 1800.0, 38.0);
            m.Commit(0.6f);

            double settle = 0.004 + clothSeconds;
            m.Strike(settle, 0.0008, 1.0f);
            var knock = new ModalBank();
            // For take 1 the partials fall at 240, 556.8 and 1020 Hz.
            knock.Add(hz, 0.060, 1.0, rate);
            knock.Add(hz * 2.32, 0.035, 0.6, rate);
            knock.Add(hz * 4.25, 0.018, 0.35, rate);
            m.Ring(ref knock, 0.0f);
            m.Commit(1.0f);
        }

        /// <summary>
        /// An 80 Hz thump that starts at 120 Hz because drop is 0.5, then bright grains from 30 to
        /// 200 ms committed well under it at 0.35.
        /// </summary>
        private static void InventoryDrop(Mix m)
        {
            m.Thump(0.004, 80.0, 0.5, 0.05, 0.7);
            m.Commit(1.0f);

            m.Grains(new GrainSpec
            {
                StartSeconds = 0.030,
                EndSeconds = 0.200,
                Density = 160.0,
                LowHz = 1200.0,
                HighHz = 6000.0,
                Q = 1.4,
                MinSeconds = 0.002,
                MaxSeconds = 0.008,
                MinLevel = 0.20f,
                MaxLevel = 1.0f
            });
            m.Commit(0.35f);
        }

        /// <summary>
        /// Two strikes 110 ms apart, each ringing a fresh four-mode bank, share one layer and one
        /// Commit. The mode pairs 233.08/246.94 Hz and 932.32/987.76 Hz lie close enough to beat,
        /// at about 13.9 and 55.4 Hz.
        /// </summary>
        private static void Error(Mix m)
        {
            int rate = m.Rate;
            for(int i = 0; i < 2; i++)
            {
                double at = 0.003 + 0.110 * i;
                // The 1.8 ms strike is 86 samples at 48000 Hz, much softer than the
                // sub-millisecond clicks. The repeat is struck at 0.85.
                m.Strike(at, 0.0018, i == 0 ? 1.0f : 0.85f);
                var tone = new ModalBank();
                tone.Add(233.08, 0.14, 1.0, rate);
                tone.Add(246.94, 0.13, 0.85, rate);
                tone.Add(932.32, 0.05, 0.3, rate);
                tone.Add(987.76, 0.05, 0.25, rate);
                // Ring consumes the first strike's excitation before the second Strike is written,
                // so each bank hears only its own strike.
                m.Ring(ref tone, 0.0f);
            }
            m.Commit(1.0f);
        }

        /// <summary>
        /// A short grain scuffle from 4 to 80 ms, then a low knock at 70 ms and a higher tick at
        /// 105 ms. Each is on its own layer, so the Commit peaks 0.6, 1.0 and 0.6 set their
        /// balance.
        /// </summary>
        private static void Interact(Mix m)
        {
            int rate = m.Rate;
            m.Grains(new GrainSpec
            {
                StartSeconds = 0.004,
                EndSeconds = 0.080,
                Density = 420.0,
                LowHz = 700.0,
                HighHz = 1700.0,
                Q = 2.0,
                MinSeconds = 0.004,
                MaxSeconds = 0.014,
                MinLevel = 0.40f,
                MaxLevel = 1.0f
            });
            m.Commit(0.6f);

            m.Strike(0.070, 0.0005, 1.0f);
            var first = new ModalBank();
            first.Add(520.0, 0.16, 1.0, rate);
            first.Add(1340.0, 0.10, 0.6, rate);
            first.Add(2900.0, 0.04, 0.25, rate);
            m.Ring(ref first, 0.0f);
            m.Commit(1.0f);

            m.Strike(0.105, 0.0002, 1.0f);
            var second = new ModalBank();
            second.Add(1900.0, 0.07, 1.0, rate);
            second.Add(3300.0, 0.05, 0.6, rate);
            m.Ring(ref second, 0.0f);
            m.Commit(0.6f);
        }

        /// <summary>
        /// Two bright bell notes 47 ms apart, 1174.66 Hz then 1760 Hz, then a sparse 5 to 9 kHz
        /// grain shimmer at 0.18 before outdoor reflections.
        /// </summary>
        private static void Pickup(Mix m)
        {
            m.Modes(0.003, 0.0002, 1174.66, s_BrightBellRatios, s_BrightBellT60, s_BrightBellGains, 0.28, 0.85f);
            m.Modes(0.050, 0.0002, 1760.0, s_BrightBellRatios, s_BrightBellT60, s_BrightBellGains, 0.28, 1.0f);
            m.Commit(1.0f);

            m.Grains(new GrainSpec
            {
                StartSeconds = 0.010,
                EndSeconds = 0.200,
                Density = 90.0,
                LowHz = 5000.0,
                HighHz = 9000.0,
                Q = 3.0,
                MinSeconds = 0.002,
                MaxSeconds = 0.006,
                MinLevel = 0.20f,
                MaxLevel = 1.0f
            });
            m.Commit(0.18f);
            EarlyReflections.Apply(m.Out, m.Rate, ReflectionPreset.Outdoor, -20.0f);
        }

        /// <summary>
        /// A latch click at 10 ms, a hinge creak from 60 to 550 ms, then the body struck at 600 ms.
        /// Room then processes the whole Out.
        /// </summary>
        private static void ChestOpen(Mix m)
        {
            int rate = m.Rate;
            m.Strike(0.010, 0.0002, 1.0f);
            var latch = new ModalBank();
            latch.Add(2200.0, 0.020, 1.0, rate);
            latch.Add(3600.0, 0.015, 0.7, rate);
            m.Ring(ref latch, 0.0f);
            m.Commit(0.6f);

            // The Friction frequency slides from 30 to 55 Hz across the span, and Ring runs the
            // three-mode hinge bank over that excitation.
            m.Creak(0.060, 0.550, 30.0, 55.0, 0.25);
            var hinge = new ModalBank();
            hinge.Add(230.0, 0.12, 1.0, rate);
            hinge.Add(610.0, 0.09, 0.8, rate);
            hinge.Add(1150.0, 0.06, 0.6, rate);
            m.Ring(ref hinge, 0.0f);
            m.Commit(1.0f);

            m.Strike(0.600, 0.0012, 1.0f);
            var body = new ModalBank();
            body.Add(180.0, 0.080, 1.0, rate);
            body.Add(420.0, 0.060, 0.7, rate);
            body.Add(950.0, 0.035, 0.4, rate);
            m.Ring(ref body, 0.0f);
            m.Commit(0.5f);
            Room(m.Out, rate);
        }

        /// <summary>
        /// The order of ChestOpen reversed in time: a shorter creak from 10 to 160 ms with falling
        /// friction frequency, the heavy close at 200 ms, then a latch at 330 ms.
        /// </summary>
        private static void ChestClose(Mix m)
        {
            int rate = m.Rate;
            m.Creak(0.010, 0.160, 45.0, 35.0, 0.25);
            var hinge = new ModalBank();
            hinge.Add(260.0, 0.10, 1.0, rate);
            hinge.Add(640.0, 0.08, 0.8, rate);
            hinge.Add(1220.0, 0.05, 0.5, rate);
            m.Ring(ref hinge, 0.0f);
            m.Commit(0.6f);

            m.Strike(0.200, 0.0015, 1.0f);
            var body = new ModalBank();
            body.Add(140.0, 0.080, 1.0, rate);
            body.Add(330.0, 0.080, 0.8, rate);
            body.Add(720.0, 0.080, 0.55, rate);
            m.Ring(ref body, 0.0f);
            // The thump and the rung body share this layer, so the Saturate that follows shapes
            // both together before Commit.
            m.Thump(0.200, 110.0, 0.30, 0.06, 0.9);
            m.Saturate(2.5f);
            m.Commit(1.0f);

            // A mid-band noise crack on its own layer at the same 200 ms, committed at 0.4 of the
            // impact.
            m.Noise(0.200, 0.0005, 0.008, SvfMode.Bandpass, 900.0, 0.8, 1.0f);
            m.Commit(0.4f);

            m.Strike(0.330, 0.0002, 1.0f);
            var latch = new ModalBank();
            latch.Add(2400.0, 0.020, 1.0, rate);
            latch.Add(3900.0, 0.015, 0.7, rate);
            m.Ring(ref latch, 0.0f);
            m.Commit(0.4f);
            Room(m.Out, rate);
        }

        /// <summary>
        /// Bit 0 of the take picks the pitch factor (0.96 or 1.04) and bit 1 the pitch drop (0.30
        /// or 0.70), so takes 0 to 3 cover all four combinations.
        /// </summary>
        private static void Footstep(Mix m, double heelScale, float heelGain)
        {
            // For FootstepRight take 1 this gives 100 * 0.94 * 1.04 = 97.76 Hz.
            double hz = 100.0 * heelScale * ((m.Take & 1) == 0 ? 0.96 : 1.04);
            double drop = (m.Take & 2) == 0 ? 0.30 : 0.70;
            m.Thump(0.003, hz, drop, 0.025, 0.6);
            // heelGain is the heel layer's Commit peak. FootstepRight's 1.19 makes its heel louder
            // against the scuff and grit than the left foot's 1.0.
            m.Commit(heelGain);

            m.Noise(0.003, 0.0005, 0.006, SvfMode.Bandpass, 1400.0, 0.8, 1.0f);
            m.Commit(0.3f);

            // The grit start is 28 ms plus 20 ms times one Rng.Unit draw, and the cloud lasts 50
            // ms from there. MaxGrains takes one more draw, so the grit count also varies with the
            // seed.
            double gritFrom = 0.028 + 0.020 * m.Rng.Unit();
            m.Grains(new GrainSpec
            {
                StartSeconds = gritFrom,
                EndSeconds = gritFrom + 0.050,
                Density = 260.0,
                LowHz = 600.0,
                HighHz = 3000.0,
                Q = 1.5,
                MinSeconds = 0.004,
                MaxSeconds = 0.012,
                MinLevel = 0.40f,
                MaxLevel = 1.0f,
                MaxGrains = 6 + m.Rng.Range(5)
            });
            m.Commit(0.45f);
        }

        /// <summary>
        /// A short grain push-off, then bandpass noise from 10 to 230 ms whose centre rises
        /// geometrically from 400 to 1600 Hz, passing 800 Hz halfway.
        /// </summary>
        private static void Jump(Mix m)
        {
            m.Grains(new GrainSpec
            {
                StartSeconds = 0.004,
                EndSeconds = 0.050,
                Density = 280.0,
                LowHz = 800.0,
                HighHz = 4000.0,
                Q = 1.4,
                MinSeconds = 0.003,
                MaxSeconds = 0.010,
                MinLevel = 0.30f,
                MaxLevel = 1.0f
            });
            m.Commit(0.55f);

            m.SweptNoise(0.010, 0.230, 400.0, 1600.0, 1.2);
            m.Commit(1.0f);
        }

        private static void Land(Mix m)
        {
            // The take sets the timing. heelAt is 4, 6.8 and 9.6 ms and toeAt is 16, 22.8 and 29.6
            // ms for takes 0, 1 and 2, so later takes spread heel and toe further apart.
            double heelAt = 0.004 + 0.0028 * m.Take;
            double toeAt = heelAt + 0.012 + 0.004 * m.Take;

            // Heel and toe thumps share one layer, each pitch nudged by its own Rng draw.
            m.Thump(heelAt, 105.0 * (1.0 + 0.04 * m.Rng.Next()), 0.5, 0.030, 0.6);
            m.Thump(toeAt, 96.0 * (1.0 + 0.04 * m.Rng.Next()), 0.5, 0.030, 0.6);
            m.Commit(0.8f);

            // A longer toe thump with tau 60 ms sits on its own layer, committed at the full 1.0.
            m.Thump(toeAt, 90.0 * (1.0 + 0.05 * m.Rng.Next()), 0.4, 0.060, 0.65);
            m.Commit(1.0f);

            m.Noise(heelAt, 0.0005, 0.010, SvfMode.Bandpass, 1200.0, 0.7, 1.0f);
            m.Commit(0.35f);

            // Two grain clouds share one layer: a dense burst just after the toe, then a sparse
            // tail out to toeAt + 200 ms. They are normalized together by one Commit, so the
            // tail's MaxLevel of 0.40 keeps it below the burst.
            m.Grains(new GrainSpec
            {
                StartSeconds = toeAt + 0.010,
                EndSeconds = toeAt + 0.080,
                Density = 320.0,
                LowHz = 1200.0,
                HighHz = 6000.0,
                Q = 1.4,
                MinSeconds = 0.002,
                MaxSeconds = 0.008,
                MinLevel = 0.30f,
                MaxLevel = 1.0f
            });
            m.Grains(new GrainSpec
            {
                StartSeconds = toeAt + 0.080,
                EndSeconds = toeAt + 0.200,
                Density = 70.0,
                LowHz = 1500.0,
                HighHz = 6000.0,
                Q = 1.4,
                MinSeconds = 0.002,
                MaxSeconds = 0.006,
                MinLevel = 0.10f,
                MaxLevel = 0.40f
            });
            m.Commit(0.4f);
        }

        /// <summary>
        /// Two tierce-bell notes 90 ms apart, 440 and 659.26 Hz, over a 220 Hz six-harmonic brass
        /// bed at half level. Hall then adds reverb with a 1.2 s time argument.
        /// </summary>
        private static void Announcement(Mix m)
        {
            int rate = m.Rate;
            m.Modes(0.003, 0.0006, 440.0, s_TierceBellRatios, s_TierceBellT60, s_TierceBellGains, 0.70, 1.0f);
            m.Modes(0.093, 0.0006, 659.26, s_TierceBellRatios, s_TierceBellT60, s_TierceBellGains, 0.70, 0.85f);
            m.Commit(1.0f);

            m.Brass(0.020, 220.0, 0.25, 0.35, 0.25, 6, 0.003, 1.0f);
            m.Commit(0.5f);
            Hall(m.Out, rate, 1.2);
        }

        /// <summary>
        /// Three bell notes spaced 87 ms apart, 659.26, 880 and 1318.51 Hz, each struck harder than
        /// the one before: 0.8, 0.9, 1.0.
        /// </summary>
        private static void MatchFound(Mix m)
        {
            int rate = m.Rate;
            m.Modes(0.003, 0.0002, 659.26, s_BrightBellRatios, s_BrightBellT60, s_BrightBellGains, 0.5, 0.8f);
            m.Modes(0.090, 0.0002, 880.0, s_BrightBellRatios, s_BrightBellT60, s_BrightBellGains, 0.5, 0.9f);
            m.Modes(0.180, 0.0002, 1318.51, s_BrightBellRatios, s_BrightBellT60, s_BrightBellGains, 0.5, 1.0f);
            m.Commit(1.0f);
            Room(m.Out, rate);
        }

        /// <summary>
        /// Written straight into Layer: two 245 ms tones starting 280 ms apart, each 220 Hz plus
        /// 330 Hz OddTone.
        /// </summary>
        private static void Warning(Mix m)
        {
            float[] layer = m.Layer;
            int rate = m.Rate;
            for(int pair = 0; pair < 2; pair++)
            {
                int from = m.At(0.003 + 0.28 * pair);
                // With Seconds at 0.80, the second tone ends at 0.528 s and fits; the clamp guards
                // the end against a shorter buffer.
                int to = Math.Min(layer.Length, m.At(0.003 + 0.28 * pair + 0.245));
                for(int i = from; i < to; i++)
                {
                    double t = (i - from) / (double)rate;
                    // The span of 0.245 s equals the last two Adsr arguments, 0.200 + 0.045.
                    double env = SynthKit.Adsr(t, 0.012, 0.050, 0.85, 0.200, 0.045);
                    // Tremolo swings the level between 0.30 and 1.00, 25 times a second.
                    double tremolo = 0.65 + 0.35 * Math.Sin(2.0 * Math.PI * 25.0 * t);
                    double note = OddTone(t, 220.0) + 0.8 * OddTone(t, 330.0);
                    layer[i] += (float)(env * tremolo * note);
                }
            }
            m.Commit(1.0f);
            Hall(m.Out, rate, 0.6);
        }

        /// <summary>
        /// C4, E4, G4 and C5, used both as an arpeggio and as a chord.
        /// </summary>
        private static readonly double[] s_VictoryNotes = { 261.63, 329.63, 392.00, 523.25 };

        private static void Victory(Mix m)
        {
            int rate = m.Rate;
            double[] notes = s_VictoryNotes;
            for(int i = 0; i < notes.Length; i++)
            {
                // Arpeggio notes start at 3, 133, 263 and 393 ms. The last is gated for 0.20 s
                // instead of 0.11, so it overlaps the chord at 460 ms.
                double at = 0.003 + 0.130 * i;
                m.Brass(at, notes[i], 0.020, i == 3 ? 0.20 : 0.11, 0.08, 8, 0.0, 1.0f);
            }
            for(int i = 0; i < notes.Length; i++)
                m.Brass(0.460, notes[i], 0.220, 0.85, 0.32, 8, 0.004, 0.55f);
            m.Commit(1.0f);

            // Bells an octave above each arpeggio note, at the same start times, on a separate
            // layer at 0.45.
            for(int i = 0; i < notes.Length; i++)
                m.Modes(0.003 + 0.130 * i, 0.0003, notes[i] * 2.0, s_BrightBellRatios, s_BrightBellT60, s_BrightBellGains, 0.8, 1.0f);
            m.Commit(0.45f);
            Hall(m.Out, rate, 1.2);
        }

        /// <summary>
        /// G3, D#3 and C3 fall 380 ms apart, and the last is held longer with vibrato.
        /// </summary>
        private static void Defeat(Mix m)
        {
            int rate = m.Rate;
            m.Brass(0.003, 196.00, 0.040, 0.30, 0.10, 8, 0.0, 1.0f);
            m.Brass(0.383, 155.56, 0.040, 0.30, 0.10, 8, 0.0, 1.0f);
            m.Brass(0.763, 130.81, 0.060, 0.60, 0.45, 8, 0.004, 1.0f);
            m.Commit(1.0f);

            // A C2 and G2 drone (65.41 and 98 Hz) from the start shares one layer, committed at
            // 0.45, below the melody.
            m.Brass(0.003, 65.41, 0.30, 1.10, 0.40, 8, 0.0, 1.0f);
            m.Brass(0.003, 98.00, 0.30, 1.10, 0.40, 8, 0.0, 0.7f);
            m.Commit(0.45f);
            // a drum tap under the held note.
            m.Thump(0.003, 65.41, 0.30, 0.12, 0.9);
            m.Commit(0.5f);
            Hall(m.Out, rate, 1.2);
        }

        /// <summary>
        /// Two metal strikes 75 ms apart, 987.77 then 1479.98 Hz, plus a 2.5 kHz highpass tick and
        /// a 330 Hz knock, each on its own layer.
        /// </summary>
        private static void KillConfirm(Mix m)
        {
            int rate = m.Rate;
            // The s_Metal tables are declared further down, but static field initializers run
            // before first use, so the order of declaration does not matter.
            m.Modes(0.003, 0.0002, 987.77, s_MetalRatios, s_MetalT60, s_MetalGains, 0.50, 0.9f);
            m.Modes(0.078, 0.0002, 1479.98, s_MetalRatios, s_MetalT60, s_MetalGains, 0.50, 1.0f);
            m.Commit(1.0f);
            m.Noise(0.003, 0.0002, 0.003, SvfMode.Highpass, 2500.0, 0.7, 1.0f);
            m.Commit(0.25f);

            m.Strike(0.003, 0.001, 1.0f);
            var knock = new ModalBank();
            knock.Add(330.0, 0.12, 1.0, rate);
            m.Ring(ref knock, 0.0f);
            m.Commit(0.4f);
        }

        /// <summary>
        /// Inharmonic metal partials. For the 987.77 Hz strike they land near 2726 and 5334 Hz.
        /// </summary>
        private static readonly double[] s_MetalRatios = { 1.0, 2.76, 5.40 };
        private static readonly double[] s_MetalT60 = { 1.0, 0.7, 0.45 };
        private static readonly double[] s_MetalGains = { 1.0, 0.45, 0.22 };

        private static void ZoneTick(Mix m)
        {
            m.Grains(new GrainSpec
            {
                StartSeconds = 0.003,
                EndSeconds = 0.140,
                Density = 500.0,
                LowHz = 1200.0,
                HighHz = 2700.0,
                Q = 3.0,
                MinSeconds = 0.001,
                MaxSeconds = 0.004,
                MinLevel = 0.30f,
                MaxLevel = 1.0f
            });
            m.Commit(0.6f);

            m.Thump(0.003, 62.0, 0.30, 0.060, 0.4);
            m.Commit(0.6f);

            // A clipped 880 Hz sine written to the buffer end. 2.2*sin clamped to ±0.55 flattens
            // the wave wherever |sin| exceeds 0.25, close to a square, and exp(-26t) halves it
            // about every 27 ms.
            float[] layer = m.Layer;
            int from = m.At(0.003);
            for(int i = from; i < layer.Length; i++)
            {
                double t = (i - from) / (double)m.Rate;
                double phase = 2.0 * Math.PI * 880.0 * t;
                double v = Math.Max(-0.55, Math.Min(0.55, 2.2 * Math.Sin(phase)));
                layer[i] += (float)(v * Math.Exp(-t * 26.0));
            }
            m.Commit(0.75f);
        }

        /// <summary>
        /// Grains, then a 58 Hz thump at 90 ms, then a saw groan from 120 to 800 ms falling an
        /// octave from 180 to 90 Hz, all under Room.
        /// </summary>
        private static void Death(Mix m)
        {
            int rate = m.Rate;
            m.Grains(new GrainSpec
            {
                StartSeconds = 0.004,
                EndSeconds = 0.250,
                Density = 260.0,
                LowHz = 600.0,
                HighHz = 3500.0,
                Q = 1.3,
                MinSeconds = 0.004,
                MaxSeconds = 0.016,
                MinLevel = 0.20f,
                MaxLevel = 1.0f
            });
            m.Commit(0.45f);

            m.Thump(0.090, 58.0, 0.40, 0.090, 0.8);
            m.Commit(1.0f);

            m.Groan(0.120, 0.800, 180.0, 90.0);
            m.Commit(0.7f);
            Room(m.Out, rate);
        }

        // odd harmonics at 1/n up to the fifth, a lightly coloured square.
        private static double OddTone(double t, double hz)
        {
            // At a quarter cycle the sum is 1 - 1/3 + 1/5 ≈ 0.867.
            double phase = 2.0 * Math.PI * hz * t;
            return Math.Sin(phase) + Math.Sin(3.0 * phase) / 3.0 + Math.Sin(5.0 * phase) / 5.0;
        }

        /// <summary>
        /// Used by ChestOpen, ChestClose, MatchFound and Death. Both steps work in place on the
        /// whole Out, so this call comes last in each recipe.
        /// </summary>
        private static void Room(float[] s, int rate)
        {
            EarlyReflections.Apply(s, rate, ReflectionPreset.Outdoor, -20.0f);
            Fdn4.Apply(s, rate, 0.35, -18.0f, false);
        }

        /// <summary>
        /// Warning passes 0.6 as the reverb time, and Announcement, Victory and Defeat pass 1.2.
        /// </summary>
        private static void Hall(float[] s, int rate, double rt60)
        {
            EarlyReflections.Apply(s, rate, ReflectionPreset.Hall, -14.0f);
            Fdn4.Apply(s, rate, rt60, -12.0f, false);
        }

        /// <summary>
        /// Per-render working state. Out accumulates committed layers, Layer holds the one being
        /// built, and m_Excitation holds pending Strike, Burst and Creak input until Ring runs it
        /// through a bank. All three arrays share one length, and At clamps to it.
        /// </summary>
        private sealed class Mix
        {
            public readonly float[] Out;
            public readonly float[] Layer;
            public readonly int Rate;
            public readonly int Take;
            /// <summary>
            /// A field, not readonly, because Creak, ClothSlide and Grains pass it by ref, and C#
            /// forbids passing a readonly field by ref outside the constructor. Draws are consumed
            /// in call order, so adding or moving a call that draws shifts every later value.
            /// </summary>
            public Rng Rng;
            private readonly float[] m_Excitation;
            /// <summary>
            /// Earliest index with pending excitation. When nothing is pending it equals the buffer
            /// length, which makes Ring's loop empty.
            /// </summary>
            private int m_ExcitationFrom;

            public Mix(int count, int rate, int take, Rng rng)
            {
                this.Out = new float[count];
                this.Layer = new float[count];
                this.m_Excitation = new float[count];
                this.Rate = rate;
                this.Take = take;
                this.Rng = rng;
                this.m_ExcitationFrom = count;
            }

            /// <summary>
            /// Rounds to the nearest sample and clamps to 0..Length; an index equal to Length makes
            /// loops starting there do nothing. For example, 0.073 s at 48000 Hz gives 3504.
            /// </summary>
            public int At(double seconds)
            {
                return Math.Max(0, Math.Min(this.Out.Length, (int)Math.Round(seconds * this.Rate)));
            }

            /// <summary>
            /// Scales the layer so its largest magnitude equals peak, adds it into Out and clears
            /// Layer for the next one. A layer peaking at 0.25 with peak 0.6 gets gain 2.4, and a
            /// silent layer adds nothing but is still cleared.
            /// </summary>
            public void Commit(float peak)
            {
                float max = 0.0f;
                for(int i = 0; i < this.Layer.Length; i++) max = Math.Max(max, Math.Abs(this.Layer[i]));
                float gain = max > 1e-9f ? peak / max : 0.0f;
                for(int i = 0; i < this.Layer.Length; i++)
                {
                    this.Out[i] += gain * this.Layer[i];
                    this.Layer[i] = 0.0f;
                }
            }

            /// <summary>
            /// Normalizes the layer to a peak of 1 before SoftClip.Tanh, so drive acts the same
            /// however loud the layer was. A silent layer is left untouched.
            /// </summary>
            public void Saturate(float drive)
            {
                float max = 0.0f;
                for(int i = 0; i < this.Layer.Length; i++) max = Math.Max(max, Math.Abs(this.Layer[i]));
                if(max < 1e-9f) return;
                for(int i = 0; i < this.Layer.Length; i++) this.Layer[i] = SoftClip.Tanh(this.Layer[i] / max, drive);
            }

            /// <summary>
            /// With width 0.0002 at 48000 Hz, count is 10 and scale is 0.2 * amp. For any count
            /// above one the window samples sum to exactly amp, while a single-sample strike gets 2
            /// * amp.
            /// </summary>
            public void Strike(double at, double width, float amp)
            {
                int from = this.At(at);
                int count = Math.Max(1, (int)Math.Round(width * this.Rate));
                // normalised to area, so the peak falls as the window widens.
                double scale = 2.0 * amp / count;
                // Window samples that would fall past the buffer are dropped.
                for(int i = 0; i < count && from + i < this.m_Excitation.Length; i++)
                    this.m_Excitation[from + i] += (float)(scale * (0.5 - 0.5 * Math.Cos(2.0 * Math.PI * (i + 0.5) / count)));
                // Lowering m_ExcitationFrom tells the next Ring where to start.
                this.m_ExcitationFrom = Math.Min(this.m_ExcitationFrom, from);
            }

            /// <summary>
            /// Noise excitation shaped by AttackExp, lasting attack plus ten tau. Each sample takes
            /// one Rng draw, so the burst length changes how far the random stream advances.
            /// </summary>
            public void Burst(double at, double attack, double tau, float amp)
            {
                int from = this.At(at);
                int to = Math.Min(this.m_Excitation.Length, from + (int)Math.Ceiling((attack + 10.0 * tau) * this.Rate));
                for(int i = from; i < to; i++)
                {
                    double t = (i - from) / (double)this.Rate;
                    this.m_Excitation[i] += (float)(amp * SynthKit.AttackExp(t, attack, tau) * this.Rng.Next());
                }
                this.m_ExcitationFrom = Math.Min(this.m_ExcitationFrom, from);
            }

            /// <summary>
            /// Friction excitation over the span, with its frequency moved linearly from fromHz to
            /// toHz. The sqrt(sin) envelope is zero at both ends but rises faster than a half-sine,
            /// reaching 0.84 a quarter of the way in.
            /// </summary>
            public void Creak(double from, double to, double fromHz, double toHz, double jitter)
            {
                int a = this.At(from);
                int b = this.At(to);
                var creak = new Friction();
                creak.Set(fromHz, jitter, this.Rate);
                for(int i = a; i < b; i++)
                {
                    double t = (i - a) / (double)Math.Max(1, b - a);
                    creak.Frequency = fromHz + (toHz - fromHz) * t;
                    double envelope = Math.Sqrt(Math.Sin(Math.PI * t));
                    this.m_Excitation[i] += (float)(envelope * creak.Tick(ref this.Rng));
                }
                this.m_ExcitationFrom = Math.Min(this.m_ExcitationFrom, a);
            }

            /// <summary>
            /// Runs the bank from the earliest pending excitation to the buffer end, so the modes
            /// ring out after the excitation stops. Every pending strike passes through this one
            /// bank, each excitation sample is cleared as it is read, and dry adds some raw
            /// excitation to the layer.
            /// </summary>
            public void Ring(ref ModalBank bank, float dry)
            {
                for(int i = this.m_ExcitationFrom; i < this.Layer.Length; i++)
                {
                    float x = this.m_Excitation[i];
                    this.Layer[i] += bank.Tick(x) + dry * x;
                    this.m_Excitation[i] = 0.0f;
                }
                this.m_ExcitationFrom = this.Layer.Length;
            }

            /// <summary>
            /// Ring consumes all pending excitation, so an earlier Strike not yet rung would also
            /// excite this bank. Pickup's 1174.66 Hz with t60 0.28 gives partials at 1174.66,
            /// 2361.07, 4675.15 and 6378.40 Hz, decaying in 0.28, 0.174, 0.098 and 0.056 s.
            /// </summary>
            public void Modes(double at, double width, double hz, double[] ratios, double[] t60Scales, double[] gains, double t60, float amp)
            {
                var bank = new ModalBank();
                int count = Math.Min(ratios.Length, Math.Min(t60Scales.Length, gains.Length));
                for(int i = 0; i < count; i++) bank.Add(hz * ratios[i], t60 * t60Scales[i], gains[i], this.Rate);
                this.Strike(at, width, amp);
                this.Ring(ref bank, 0.0f);
            }

            /// <summary>
            /// Written straight to Layer. The frequency starts at hz*(1+drop) and falls back toward
            /// hz with a 15 ms time constant, accumulated as phase so the glide stays continuous,
            /// and tendon adds the 3rd and 4th harmonics at knock level decaying three times
            /// faster. For Footstep, 96 Hz with drop 0.30 starts at 124.8 Hz.
            /// </summary>
            public void Thump(double at, double hz, double drop, double tau, double knock)
            {
                int from = this.At(at);
                // The length is 2 ms plus 14 tau, clamped to the buffer. Footstep's tau of 0.025
                // asks for 0.352 s but stops at its 0.16 s end.
                int to = Math.Min(this.Layer.Length, from + (int)Math.Ceiling((0.002 + 14.0 * tau) * this.Rate));
                double phase = 0.0;
                for(int i = from; i < to; i++)
                {
                    double t = (i - from) / (double)this.Rate;
                    double f = hz * (1.0 + drop * Math.Exp(-t / 0.015));
                    phase += 2.0 * Math.PI * f / this.Rate;
                    double body = SynthKit.AttackExp(t, 0.002, tau) * Math.Sin(phase);
                    double tendon = knock * SynthKit.AttackExp(t, 0.001, tau / 3.0) * (0.6 * Math.Sin(3.0 * phase) + 0.4 * Math.Sin(4.0 * phase));
                    this.Layer[i] += (float)(body + tendon);
                }
            }

            /// <summary>
            /// GrainCloud.Render places and draws the grains, and the Rng passed by ref makes its
            /// draws continue this Mix's sequence.
            /// </summary>
            public void Grains(in GrainSpec spec)
            {
                GrainCloud.Render(this.Layer, this.Rate, ref this.Rng, spec);
            }

            /// <summary>
            /// Filtered noise added straight to Layer, lasting attack plus ten tau. UiClick's tick
            /// runs ceil(0.0072 * 48000) = 346 samples.
            /// </summary>
            public void Noise(double at, double attack, double tau, SvfMode mode, double hz, double q, float amp)
            {
                int from = this.At(at);
                int to = Math.Min(this.Layer.Length, from + (int)Math.Ceiling((attack + 10.0 * tau) * this.Rate));
                var filter = new Svf();
                filter.Set(mode, hz, q, this.Rate);
                for(int i = from; i < to; i++)
                {
                    double t = (i - from) / (double)this.Rate;
                    this.Layer[i] += (float)(amp * SynthKit.AttackExp(t, attack, tau)) * filter.Tick(this.Rng.Next());
                }
            }

            /// <summary>
            /// The bandpass centre moves geometrically, fromHz*(toHz/fromHz)^t, under a half-sine
            /// envelope, and the cutoff is reset on every sample.
            /// </summary>
            public void SweptNoise(double from, double to, double fromHz, double toHz, double q)
            {
                int a = this.At(from);
                int b = this.At(to);
                var filter = new Svf();
                filter.Set(SvfMode.Bandpass, fromHz, q, this.Rate);
                for(int i = a; i < b; i++)
                {
                    double t = (i - a) / (double)Math.Max(1, b - a);
                    filter.SetCutoff(fromHz * Math.Pow(toHz / fromHz, t), this.Rate);
                    this.Layer[i] += (float)Math.Sin(Math.PI * t) * filter.Tick(this.Rng.Next());
                }
            }

            /// <summary>
            /// Filters what is already in Layer instead of adding to it. Samples outside the span
            /// are zeroed, and those inside pass through a bandpass sweeping geometrically from
            /// fromHz to toHz under a half-sine envelope.
            /// </summary>
            public void SweepLayer(double from, double to, double fromHz, double toHz, double q)
            {
                int a = this.At(from);
                int b = this.At(to);
                var filter = new Svf();
                filter.Set(SvfMode.Bandpass, fromHz, q, this.Rate);
                for(int i = 0; i < this.Layer.Length; i++)
                {
                    if(i < a || i >= b)
                    {
                        this.Layer[i] = 0.0f;
                        continue;
                    }
                    double t = (i - a) / (double)Math.Max(1, b - a);
                    filter.SetCutoff(fromHz * Math.Pow(toHz / fromHz, t), this.Rate);
                    this.Layer[i] = (float)Math.Sin(Math.PI * t) * filter.Tick(this.Layer[i]);
                }
            }

            /// <summary>
            /// Bandpass noise under a sin^0.6 envelope, flatter-topped than a half-sine, gated by a
            /// Friction signal at flutterHz run through a 150 Hz OnePole. The clamp keeps the gate
            /// between 0.10 and 1.00.
            /// </summary>
            public void ClothSlide(double from, double to, double hz, double flutterHz)
            {
                int a = this.At(from);
                int b = this.At(to);
                var fabric = new Svf();
                fabric.Set(SvfMode.Bandpass, hz, 1.2, this.Rate);
                var rail = new OnePole();
                rail.Set(150.0, this.Rate);
                var flutter = new Friction();
                flutter.Set(flutterHz, 0.30, this.Rate);
                for(int i = a; i < b; i++)
                {
                    double t = (i - a) / (double)Math.Max(1, b - a);
                    float gate = 0.55f + 0.45f * Math.Max(-1f, Math.Min(1f, rail.Tick(flutter.Tick(ref this.Rng))));
                    this.Layer[i] += (float)Math.Pow(Math.Sin(Math.PI * t), 0.6) * gate * fabric.Tick(this.Rng.Next());
                }
            }

            /// <summary>
            /// Harmonic n gets weight open^(n-1)/n. open is 0.30 when env is 0 and 0.85 when env is
            /// 1, so the tone brightens as the envelope rises.
            /// </summary>
            public void Brass(double at, double hz, double attack, double gate, double release, int harmonics, double vibrato, float amp)
            {
                int from = this.At(at);
                // The note is held through the gate and then releases.
                int to = Math.Min(this.Layer.Length, from + (int)Math.Ceiling((gate + release) * this.Rate));

                // The harmonics come from the recurrence sin((n+1)x) = 2cos(x)sin(nx) - sin((n-1)x), so no sin is computed per harmonic per sample.
                int maxHarmonic = Math.Max(1, Math.Min(harmonics, (int)(0.45 * this.Rate / hz)));

                double phase = 0.0;
                for(int i = from; i < to; i++)
                {
                    double t = (i - from) / (double)this.Rate;
                    double env = SynthKit.Adsr(t, attack, 0.12, 0.78, gate, release);

                    // vibrato is ramped in over the first 250ms.
                    double ramp = Math.Min(1.0, t / 0.25);
                    double wobble = vibrato * ramp * Math.Sin(2.0 * Math.PI * 5.5 * t);

                    // wobble is a fraction of hz, so Victory's 0.004 bends the pitch by at most
                    // 0.4%.
                    phase += 2.0 * Math.PI * hz * (1.0 + wobble) / this.Rate;
                    // Subtracting one full turn keeps phase small for the sin and cos below
                    // without changing any harmonic.
                    if(phase > 2.0 * Math.PI) phase -= 2.0 * Math.PI;
                    double c1 = Math.Sin(phase);
                    double recurrence2 = 2.0 * Math.Cos(phase);

                    // harmonic weight falls with n and opens up as the envelope rises.
                    double open = 0.30 + 0.55 * env;

                    // Seeds the recurrence with sin(0) and sin(phase); each step then yields
                    // sin((n+1)*phase).
                    double harmonicPrev = 0.0;
                    double harmonic = c1;
                    double weight = 1.0;
                    double value = 0.0;
                    for(int n = 1; n <= maxHarmonic; n++)
                    {
                        value += harmonic * weight / n;
                        double next = recurrence2 * harmonic - harmonicPrev;
                        harmonicPrev = harmonic;
                        harmonic = next;
                        weight *= open;
                    }
                    this.Layer[i] += (float)(amp * env * value);
                }
            }

            /// <summary>
            /// A sawtooth swept geometrically from fromHz to toHz, run through bandpass filters at
            /// 500 Hz (Q 4) and 900 Hz (Q 5), plus a quarter of the raw saw.
            /// </summary>
            public void Groan(double from, double to, double fromHz, double toHz)
            {
                int a = this.At(from);
                int b = this.At(to);
                var oscillator = new PolyBlepSaw();
                oscillator.Set(fromHz, this.Rate, 0.0);
                var first = new Svf();
                first.Set(SvfMode.Bandpass, 500.0, 4.0, this.Rate);
                var second = new Svf();
                second.Set(SvfMode.Bandpass, 900.0, 5.0, this.Rate);

                for(int i = a; i < b; i++)
                {
                    double t = (i - a) / (double)Math.Max(1, b - a);
                    oscillator.Frequency = fromHz * Math.Pow(toHz / fromHz, t);
                    float voice = oscillator.Tick();

                    // The envelope rises linearly over the first 15% of the span, then falls as
                    // (1-t)^1.6; halfway through it is about 0.33.
                    double lift = Math.Min(1.0, t / 0.15);
                    double envelope = lift * Math.Pow(1.0 - t, 1.6);
                    Layer[i] += (float)(envelope * (first.Tick(voice) + 0.6 * second.Tick(voice) + 0.25 * voice));
                }
            }
        }
    }
}
