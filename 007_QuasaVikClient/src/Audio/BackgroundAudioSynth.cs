using System;
using QuasaVik.Client.Audio.Synthesis;

namespace QuasaVik.Client.Audio
{
    /// <summary>
    /// Procedural background audio: the music bed, the ambience bed, and the warded-corner
    /// heartbeat and zone hum. Every clip is built from seeded streams only; no part reads the
    /// clock, so the same sample rate always gives the same samples.
    /// </summary>
    public static class BackgroundAudioSynth
    {
        /// <summary>
        /// Length of one heartbeat loop; LoopLength turns it into at least one sample.
        /// </summary>
        public const float HeartbeatSeconds = 0.92f;
        public const float ZoneHumSeconds = 4.0f;
        public const float HeartbeatPeak = 0.94f;
        public const float ZoneHumPeak = 0.85f;
        public const float MusicSeconds = 32.0f;
        public const float AmbienceSeconds = 30.0f;
        public const float MusicPeak = 0.94f;
        public const float AmbiencePeak = 0.72f;

        // Loudness targets.
        public const float MusicTargetLufs = -16.0f;
        public const float AmbienceTargetLufs = -20.0f;
        public const float HeartbeatTargetLufs = -20.0f;
        public const float ZoneHumTargetLufs = -18.0f;

        /// <summary>
        /// Eight chords of four seconds fill the 32 s music loop exactly, so the progression wraps
        /// onto its own start.
        /// </summary>
        private const float ChordSeconds = 4.0f;
        /// <summary>
        /// Eight eighths per 4 s chord gives 0.5 s per harp step; at 48 kHz that is 24 000 samples.
        /// </summary>
        private const int EighthsPerChord = 8;

        // pad voice-stack: three detuned saws per note, ±6 ct around the note.
        private const int PadVoicesPerNote = 3;
        /// <summary>
        /// 2^(6/1200) is about 1.0035, so the outer voices sit near 0.35% above and below the note.
        /// </summary>
        private const double PadDetuneCents = 6.0;
        private const double PadCutoffLowHz = 450.0;
        private const double PadCutoffHighHz = 1200.0;

        // harp: plucked strings, pick and level from the seeded stream.
        private const double HarpNoteSeconds = 2.2;
        private const double HarpFadeSeconds = 0.30;
        private const double HarpAttackSeconds = 0.003;
        private const double HarpT60 = 1.5;
        private const double HarpDampHz = 3200.0;

        // hall reverb (Fdn4)
        private const double HallRt60 = 1.6;
        private const float HallWetDb = -14.0f;

        // mix gains before the final normalize
        private const double PadGain = 0.16;
        private const double BassGain = 0.13;
        private const double HarpGain = 1.4;
        private const double LeadGain = 0.22;
        /// <summary>
        /// Filter cutoffs are recomputed only every 32 samples, because the sweep changes slowly
        /// and SetCutoff is the costly part.
        /// </summary>
        private const int FilterStride = 32;

        /// <summary>
        /// One second of tail is rendered past the loop and cross-faded over its start so the wrap
        /// has no seam.
        /// </summary>
        private const float AmbienceCrossfadeSeconds = 1.0f;
        private const double LeafSegmentSeconds = 0.5;
        private const int BirdCount = 6;

        // zone hum partials and their gains
        private static readonly float[] s_HumPartials = { 55, 82.5f, 110.25f, 165.0f, 220.5f };
        private static readonly float[] s_HumGains = { 1.0f, 0.55f, 0.7f, 0.3f, 0.18f };

        // chord order over the eight chords of the loop, and the harp's tone order within a chord
        private static readonly int[] s_Progression = { 0, 1, 2, 3, 0, 1, 4, 4 };
        private static readonly int[] s_ArpShape = { 0, 1, 2, 3, 2, 1, 2, 3 };

        // lead melody: chord index, start within the chord (seconds), length (seconds) and pitch of each note
        private static readonly int[] s_LeadBar = { 4, 4, 4, 4, 5, 5, 5, 6, 6, 7, 7, 7 };
        private static readonly float[] s_LeadStart = { 0, 1.5f, 2, 3, 0, 1.5f, 2, 0, 2, 0, 1, 1.5f };
        private static readonly float[] s_LeadLength = { 1.4f, 0.5f, 1, 0.9f, 1.4f, 0.5f, 1.8f, 1.9f, 1.9f, 0.9f, 0.5f, 2 };
        private static readonly float[] s_LeadHz =
        {
            659.25f, 587.33f, 523.25f, 440.00f, 523.25f, 440.00f,
            523.25f, 659.25f, 587.33f, 659.25f, 587.33f, 659.25f
        };

        // chord voicings: A minor, F, C, G, E
        private static readonly float[][] s_Voicings =
        {
            new[] { 110.0f, 220.0f, 261.63f, 329.63f },
            new[] { 87.31f, 174.61f, 220.0f, 261.63f },
            new[] { 130.81f, 196.0f, 261.63f, 329.63f },
            new[] { 98.0f, 196.0f, 246.94f, 293.66f },
            new[] { 82.41f, 164.81f, 207.65f, 246.94f },
        };

        /// <summary>The background music bed: pads, harp and lead through the hall, with the bass
        /// added dry after the reverb.</summary>
        public static float[] Music(int sampleRate)
        {
            var buffer = new float[LoopLength(MusicSeconds, sampleRate)];
            var rng = Rng.Seed("gq-music");

            // The stream is shared and read in order, so moving or reordering these calls changes
            // every sample that follows.
            Pads(buffer, sampleRate, ref rng);
            Harp(buffer, sampleRate, ref rng);
            Lead(buffer, sampleRate, ref rng);
            // The bass is added after the reverb so it stays dry; moving it before this call would
            // send it through the hall.
            Fdn4.Apply(buffer, sampleRate, HallRt60, HallWetDb, true);
            Bass(buffer, sampleRate);

            // The mean is removed before the peak normalize, so any offset does not take up
            // headroom.
            RemoveMean(buffer);
            SynthKit.NormalizePeak(buffer, MusicPeak);
            return buffer;
        }

        /// <summary>The ambience bed, a seamless 30 s loop: two gusting wind layers, a whistle, a
        /// surging sea, leaf rustle and bird calls.</summary>
        public static float[] Ambience(int sampleRate)
        {
            var length = LoopLength(AmbienceSeconds, sampleRate);
            // The cross-fade is capped at half the loop so it can never be longer than the part it
            // blends into.
            var fade = Math.Min(length / 2, (int)(AmbienceCrossfadeSeconds * sampleRate));
            var rng = Rng.Seed("gq-ambience");

            // Each layer has its own seeded stream, so changing one does not shift the noise of
            // the others.
            var windA = LoopedNoise(length, fade, sampleRate, 380f, Rng.Seed("gq-ambience-wind-a"));
            var windB = LoopedNoise(length, fade, sampleRate, 380f, Rng.Seed("gq-ambience-wind-b"));
            var sea = LoopedNoise(length, fade, sampleRate, 240f, Rng.Seed("gq-ambience-sea"));
            var whistle = Whistle(length, fade, sampleRate, ref rng);

            var bed = new float[length];
            for (var n = 0; n < length; n++)
            {
                var u = (double)n / length;
                // Four sea surges per loop: each rises over the first 35% of its cycle and then
                // decays exponentially until the next one.
                var wave = 4.0 * u % 1.0;
                // At wave = 0.35 both branches equal 1, so the surge has no step where it turns
                // over.
                var surge = wave < 0.35 ? Smooth(wave / 0.35) : Math.Exp(-(wave - 0.35) * 5.0);
                bed[n] = (float)(0.5 * GustA(u) * windA[n]
                    + 0.4 * GustB(u) * windB[n]
                    + 0.9 * whistle[n]
                    + 0.7 * (0.25 + 0.75 * surge) * sea[n]);
            }

            Leaves(bed, sampleRate, ref rng);
            Birds(bed, sampleRate, ref rng);

            RemoveMean(bed);
            SynthKit.NormalizePeak(bed, AmbiencePeak);
            return bed;
        }

        /// <summary>The warded-corner heartbeat: two thumps, the second higher and softer.</summary>
        public static float[] Heartbeat(int sampleRate)
        {
            var buffer = new float[LoopLength(HeartbeatSeconds, sampleRate)];
            var rng = Rng.Seed("gq-heartbeat");

            Thump(buffer, sampleRate, 0.02f, 52.0, 1.00, ref rng);
            Thump(buffer, sampleRate, 0.30f, 61.0, 0.72f, ref rng);

            RemoveMean(buffer);
            SynthKit.NormalizePeak(buffer, HeartbeatPeak);
            return buffer;
        }

        /// <summary>The warded-corner hum: a soft-clipped drone with a slow swell, over a cloud of
        /// high grains gated by a fast tremor.</summary>
        public static float[] ZoneHum(int sampleRate)
        {
            var length = LoopLength(ZoneHumSeconds, sampleRate);
            var rng = Rng.Seed("gq-zone-hum");
            var air = new float[length];
            var cloud = new GrainSpec
            {
                StartSeconds = 0.0,
                EndSeconds = ZoneHumSeconds,
                Density = 45.0,
                LowHz = 2000.0,
                HighHz = 5000.0,
                Q = 1.4,
                MinSeconds = 0.002,
                MaxSeconds = 0.012,
                MinLevel = 0.05f,
                MaxLevel = 0.40f,
                Wrap = true,
            };
            GrainCloud.Render(air, sampleRate, ref rng, cloud);

            double humGain = 0.0;
            // The drone is divided by the sum of the partial gains (2.73), which keeps the sum
            // within ±1 before the soft clip.
            for (var i = 0; i < s_HumGains.Length; i++) humGain += s_HumGains[i];

            var hum = new float[length];
            var rate = (double)sampleRate;
            for (var n = 0; n < length; n++)
            {
                var t = n / rate;
                var phase = (double)n / length;
                var partial = 0.0;
                for (var k = 0; k < s_HumPartials.Length; k++)
                    partial += s_HumGains[k] * Math.Sin(SynthKit.TwoPi * s_HumPartials[k] * t + k * 0.9);
                var drone = SoftClip.Tanh((float)(partial / humGain), 3.0f);
                // Whole cycles per loop (3 swells, 24 tremors) keep both modulations continuous
                // across the wrap.
                var swell = 0.75 + 0.25 * Math.Sin(SynthKit.TwoPi * 3.0 * phase);
                var tremor = 0.5 + 0.5 * Math.Sin(SynthKit.TwoPi * 24.0 * phase + 1.1);
                // The tremor is squared so the grain gate stays near zero for longer and then
                // snaps open.
                hum[n] = (float)(swell * drone + 3.2 * tremor * tremor * air[n]);
            }

            RemoveMean(hum);
            SynthKit.NormalizePeak(hum, ZoneHumPeak);
            return hum;
        }

        public static int LoopLength(float seconds, int sampleRate)
        {
            // Never returns less than one sample, even for a zero or negative rate.
            return Math.Max(1, (int)Math.Round(seconds * Math.Max(1, sampleRate)));
        }

        // ------------------------------------------------------------------- music engine

        /// <summary>The pad: three detuned saws per chord note, summed and run through a low-pass
        /// whose cutoff follows the chord's raised-cosine window. Each chord spans two chord
        /// lengths, centred on its own slot, so neighbouring chords cross-fade.</summary>
        private static void Pads(float[] buffer, int sampleRate, ref Rng rng)
        {
            var length = buffer.Length;
            // Truncated to whole samples; Pads, Bass and Harp all use the same truncation so chord
            // boundaries line up.
            var chord = (int)(ChordSeconds * sampleRate);
            var span = 2 * chord;
            var saws = new PolyBlepSaw[PadVoicesPerNote * 4];
            var gains = new double[saws.Length];
            var detune = Math.Pow(2.0, PadDetuneCents / 1200.0);
            for (var p = 0; p < s_Progression.Length; p++)
            {
                var notes = s_Voicings[s_Progression[p]];
                for (var n = 0; n < notes.Length; n++)
                {
                    for (var v = 0; v < PadVoicesPerNote; v++)
                    {
                        // Voice 1 sits on the note, voice 0 a few cents flat and voice 2 a few
                        // cents sharp.
                        var centre = v == 1 ? 1.0 : v == 0 ? 1.0 / detune : detune;
                        var saw = n * PadVoicesPerNote + v;
                        saws[saw].Set(notes[n] * centre, sampleRate, rng.Unit());
                        // The root is quieter, and the detuned voices are quieter than the centre
                        // voice.
                        gains[saw] = (n == 0 ? 0.7 : 1.0) * (v == 1 ? 1.0 : 0.8);
                    }
                }

                var lowpass = default(Svf);
                lowpass.Set(SvfMode.Lowpass, PadCutoffLowHz, 0.8, sampleRate);
                // Starts half a chord before the chord's slot, so slot p is the centre of the
                // window; for p = 0 the start is negative and wraps to the end of the loop.
                var start = p * chord + chord / 2 - span / 2;
                for (var i = 0; i < span; i++)
                {
                    // Raised cosine over two chord lengths; overlapping windows of neighbouring
                    // chords add to a steady level.
                    var window = 0.5 - 0.5 * Math.Cos(SynthKit.TwoPi * i / span);
                    if (i % FilterStride == 0) lowpass.SetCutoff(PadCutoffLowHz + 750.0 * window, sampleRate);
                    var raw = 0.0;
                    for (var v = 0; v < saws.Length; v++) raw += gains[v] * saws[v].Tick();
                    buffer[SynthKit.Wrap(start + i, length)] += (float)(PadGain * window * lowpass.Tick((float)raw));
                }
            }
        }

        private static void Bass(float[] buffer, int sampleRate)
        {
            var length = buffer.Length;
            var chord = (int)(ChordSeconds * sampleRate);
            var span = 2 * chord;
            var rate = (double)sampleRate;
            for (var p = 0; p < s_Progression.Length; p++)
            {
                // The bass plays one octave below the voicing's lowest note.
                var frequency = 0.5 * s_Voicings[s_Progression[p]][0];
                var start = p * chord + chord / 2 - span / 2;
                for (var i = 0; i < span; i++)
                {
                    var t = i / rate;
                    var window = 0.5 - 0.5 * Math.Cos(SynthKit.TwoPi * i / span);
                    var wave = Math.Sin(SynthKit.TwoPi * frequency * t)
                        + 0.6 * Math.Sin(2 * SynthKit.TwoPi * frequency * t + 0.5);
                    buffer[SynthKit.Wrap(start + i, length)] += (float)(BassGain * window * wave);
                }
            }
        }

        /// <summary>The harp: one plucked string playing the chord's tones on its eighth notes in
        /// arpeggio order. Some eighths are skipped, some tones shifted up one, and each pluck's
        /// level comes from the seeded stream.</summary>
        private static void Harp(float[] buffer, int sampleRate, ref Rng rng)
        {
            var length = buffer.Length;
            var eighth = (int)(ChordSeconds * sampleRate) / EighthsPerChord;
            var noteLength = (int)(HarpNoteSeconds * sampleRate);
            var fade = (int)(HarpFadeSeconds * sampleRate);
            var attack = Math.Max(1, (int)(HarpAttackSeconds * sampleRate));
            var harp = default(KarplusStrong);
            var offset = 0;
            foreach (var p in s_Progression)
            {
                var notes = s_Voicings[p];
                for (var i = 0; i < EighthsPerChord; i++)
                {
                    // The first eighth of a chord is never skipped, so every chord begins with a
                    // pluck.
                    var skip = rng.Unit() < 0.25f && i != 0;
                    // All three random draws happen on every eighth, skipped or not, so the stream
                    // stays aligned whatever is skipped.
                    var tone = (s_ArpShape[i] + (rng.Unit() < 0.2f ? 1 : 0)) % 4;
                    var level = 0.6f + 0.4f * rng.Unit();
                    if (!skip)
                    {
                        harp.Set(HarpTone(notes, tone), HarpT60, HarpDampHz, sampleRate);
                        harp.Pluck(ref rng, level);

                        var start = offset + i * eighth;
                        for (var t = 0; t < noteLength; t++)
                        {
                            // A linear attack of at least one sample, then a linear fade over the
                            // last 0.3 s of the 2.2 s note.
                            var window = Math.Min(1.0, (double)t / attack) * Math.Min(1.0, (double)(noteLength - 1 - t) / fade);
                            buffer[SynthKit.Wrap(start + t, length)] += (float)(HarpGain * window * harp.Tick(0f));
                        }
                    }
                }
                // Advances by whole eighths rather than the chord length, so any rounding loss
                // stays inside each chord.
                offset += EighthsPerChord * eighth;
            }
        }

        private static double HarpTone(float[] notes, int tone)
        {
            // Tones 0–2 take the upper three voicing notes an octave up; tone 3 takes the second
            // note two octaves up.
            return tone < 3 ? 2.0 * notes[tone + 1] : 4.0 * notes[1];
        }

        /// <summary>The lead: the melody in the second half of the loop, each note a few
        /// harmonics with a gentle vibrato, plus noise through a band-pass at the note's pitch.</summary>
        private static void Lead(float[] buffer, int sampleRate, ref Rng rng)
        {
            var length = buffer.Length;
            var rate = (double)sampleRate;
            for (var p = 0; p < s_LeadHz.Length; p++)
            {
                var hz = s_LeadHz[p];
                var noteLength = s_LeadLength[p];
                // s_LeadBar starts at 4, so the melody lies in the second half of the loop.
                var start = (int)((s_LeadBar[p] * ChordSeconds + s_LeadStart[p]) * sampleRate);
                // 0.4 s past the note length leaves room for the release, whose length is also 0.4
                // s.
                var count = (int)((noteLength + 0.4) * sampleRate);
                var reson = default(Svf);
                reson.Set(SvfMode.Bandpass, hz, 3.0, sampleRate);

                var phase = 0.0;
                for (var i = 0; i < count; i++)
                {
                    var t = i / rate;
                    var envelope = SynthKit.Adsr(t, 0.12, HarpFadeSeconds, 0.7, noteLength, 0.4);
                    var rocking = 1.0 + 0.004 * Math.Min(1.0, t / 0.4) * Math.Sin(SynthKit.TwoPi * 5.2 * t);
                    // The phase is accumulated rather than computed from time, so the vibrato
                    // bends the pitch without jumps.
                    phase += 2.0 * Math.PI * hz * rocking / rate;
                    var osc = Math.Sin(phase)
                        + 0.3 * Math.Sin(2 * phase)
                        + 0.12 * Math.Sin(3 * phase)
                        + 0.05 * Math.Sin(4 * phase);
                    var air = reson.Tick(rng.Next());
                    buffer[SynthKit.Wrap(start + i, length)] += (float)(LeadGain * envelope * (osc + 1.8 * air));
                }
            }
        }

        // ------------------------------------------------------------------- ambience engine

        private static double GustA(double u)
        {
            return 0.6 + 0.4 * Math.Sin(SynthKit.TwoPi * 3.0 * u + 0.4);
        }

        private static double GustB(double u)
        {
            return 0.6 + 0.4 * Math.Sin(SynthKit.TwoPi * 7.0 * u + 2.1);
        }

        private static double Gust(double u)
        {
            return 0.5 * (GustA(u) + GustB(u));
        }

        /// <summary>Noise through two one-pole low-passes, rendered with a tail and cross-faded
        /// into a seamless loop.</summary>
        private static float[] LoopedNoise(int length, int fade, int sampleRate, float cutoffHz, Rng rng)
        {
            var buffer = new float[length + fade];
            var first = default(OnePole);
            var second = default(OnePole);
            first.Set(cutoffHz, sampleRate);
            second.Set(cutoffHz, sampleRate);
            for (var i = 0; i < buffer.Length; i++) buffer[i] = second.Tick(first.Tick(rng.Next()));
            return SynthKit.LoopTailCrossfade(buffer, length, fade);
        }

        /// <summary>The gust whistle: noise through a narrow band-pass whose centre follows the gust
        /// envelope, at a level of the envelope cubed.</summary>
        private static float[] Whistle(int length, int fade, int sampleRate, ref Rng rng)
        {
            var buffer = new float[length + fade];
            var bandpass = default(Svf);
            bandpass.Set(SvfMode.Bandpass, 600.0, 14.0, sampleRate);
            for (var i = 0; i < buffer.Length; i++)
            {
                var gust = Gust((double)i / length);
                // Smooth maps gust values 0.2–1.0 onto a centre of 600–900 Hz and holds the ends
                // at those limits.
                if (i % FilterStride == 0) bandpass.SetCutoff(600.0 + 300.0 * Smooth((gust - 0.2) / 0.8), sampleRate);
                var level = gust * gust * gust;
                buffer[i] = (float)(level * bandpass.Tick(rng.Next()));
            }
            return SynthKit.LoopTailCrossfade(buffer, length, fade);
        }

        /// <summary>Leaf rustle: a grain cloud per half-second segment whose density follows the
        /// gust envelope at the segment's centre.</summary>
        private static void Leaves(float[] buffer, int sampleRate, ref Rng rng)
        {
            var seconds = (double)buffer.Length / sampleRate;
            // Rounded, so a 30 s bed gives 60 half-second segments.
            var segments = (int)Math.Round(seconds / LeafSegmentSeconds);
            for (var s = 0; s < segments; s++)
            {
                var start = s * LeafSegmentSeconds;
                var wind = Gust((start + LeafSegmentSeconds / 2) / seconds);
                var cloud = new GrainSpec
                {
                    StartSeconds = start,
                    EndSeconds = start + LeafSegmentSeconds,
                    Density = 6.0 + 40.0 * wind * wind,
                    LowHz = 2000.0,
                    HighHz = 6000.0,
                    Q = 1.2,
                    MinSeconds = 0.02,
                    MaxSeconds = 0.09,
                    MinLevel = 0.004f,
                    MaxLevel = 0.02f,
                    Wrap = true,
                };
                GrainCloud.Render(buffer, sampleRate, ref rng, cloud);
            }
        }

        /// <summary>Bird calls: short sine chirps gliding between two pitches with a wobble, one
        /// placed at random within each sixth of the loop.</summary>
        private static void Birds(float[] buffer, int sampleRate, ref Rng rng)
        {
            var length = buffer.Length;
            var rate = (double)sampleRate;
            for (var k = 0; k < BirdCount; k++)
            {
                // Each call falls between 15% and 85% of its sixth, so calls never sit on a
                // segment boundary.
                var center = (k + 0.15 + 0.7 * rng.Unit()) / BirdCount;
                var seconds = 0.08 + 0.17 * rng.Unit();
                var f0 = 2000.0 + 2000.0 * rng.Unit();
                var f1 = 2000.0 + 2000.0 * rng.Unit();
                var freq = 30.0 + 30.0 * rng.Unit();
                var wobble = 120.0 + 180.0 * rng.Unit();
                var amp = 0.012 + 0.012 * rng.Unit();
                var start = (int)(center * length);
                var count = (int)(seconds * sampleRate);
                var phase = 0.0;
                for (var n = 0; n < count; n++)
                {
                    var v = (double)n / count;
                    var t = n / rate;
                    var frequency = f0 + (f1 - f0) * v + wobble * Math.Sin(SynthKit.TwoPi * freq * t);
                    phase += SynthKit.TwoPi * frequency / rate;
                    var window = Math.Sin(Math.PI * v);
                    SynthKit.AddWrapped(buffer, start + n, (float)(amp * window * window * Math.Sin(phase)));
                }
            }
        }

        // ------------------------------------------------------------------- discrete events

        /// <summary>One thump: a pitch-dropping body with decaying upper harmonics, a modal bank
        /// at 150/230/330 Hz struck once, and a short burst of low-passed noise, all through a
        /// DC blocker.</summary>
        private static void Thump(float[] buffer, int sampleRate, float at, double frequency, double gain, ref Rng rng)
        {
            var length = buffer.Length;
            var begin = (int)(at * sampleRate);
            // Capped at the buffer length so a thump never wraps around and overlaps its own
            // start.
            var count = Math.Min(length, (int)(0.4 * sampleRate));
            var rate = (double)sampleRate;
            var attack = 0.006;
            var phase = 0.0;
            // At least two samples, so the raised-cosine strike never divides by zero.
            var strike = Math.Max(2, (int)(0.004 * sampleRate));

            var under = default(ModalBank);
            under.Add(150.0, 0.06, 1.00, sampleRate);
            under.Add(230.0, 0.06, 0.60, sampleRate);
            under.Add(330.0, 0.06, 0.35, sampleRate);
            var wash = default(OnePole);
            wash.Set(900.0, sampleRate);
            var dc = default(DcBlocker);
            dc.Set(10.0, sampleRate);

            for (var i = 0; i < count; i++)
            {
                var t = i / rate;
                var envelope = Math.Min(1.0, t / attack) * Math.Exp(-t / 0.055);
                var pitch = frequency * (1.0 + 0.12 * Math.Exp(-t / 0.030));
                phase += SynthKit.TwoPi * pitch / rate;

                var body = Math.Sin(phase)
                    + 0.30 * Math.Sin(2 * phase)
                    + 0.90 * Math.Sin(3 * phase) * Math.Exp(-t / 0.030)
                    + 0.70 * Math.Sin(4 * phase) * Math.Exp(-t / 0.022)
                    + 0.45 * Math.Sin(6 * phase) * Math.Exp(-t / 0.015);

                // The modal bank is struck once, over the first four milliseconds, and then rings freely.
                var pluck = i < strike ? 0.5 - 0.5 * Math.Cos(SynthKit.TwoPi * i / strike) : 0.0;
                // Dividing by the strike length keeps the total energy of the strike the same at
                // any sample rate.
                var tone = under.Tick((float)(pluck / strike));
                var mix = wash.Tick(rng.Next()) * SynthKit.AttackExp(t, 0.001, 0.004);

                body = envelope * body + 1.6 * tone + 1.2 * mix;
                buffer[SynthKit.Wrap(begin + i, length)] += (float)(gain * dc.Tick((float)body));
            }
        }

        // ------------------------------------------------------------------- helpers

        private static double Smooth(double x)
        {
            // Inputs are clamped to 0–1 first, then shaped by a smoothstep curve with zero slope
            // at both ends.
            x = x < 0.0 ? 0.0 : x > 1.0 ? 1.0 : x;
            return x * x * (3.0 - 2.0 * x);
        }

        /// <summary>Measures the mean and removes it before the normalize.</summary>
        private static void RemoveMean(float[] buffer)
        {
            var sum = 0.0;
            foreach (var value in buffer) sum += value;
            // An empty buffer gives a mean of 0 instead of a division by zero.
            var mean = (float)(sum / Math.Max(1, buffer.Length));
            for (var i = 0; i < buffer.Length; i++) buffer[i] -= mean;
        }
    }
}
