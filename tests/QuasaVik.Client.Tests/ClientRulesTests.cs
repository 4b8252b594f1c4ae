/*
 * Table-driven checks of the static rules behind the client's screens. These cover when the login
 * screen shows, hub status text, party slot permissions, and how refusals and API errors are
 * worded. They also cover hit marker choice, which audio bus each sound uses and whether each cue
 * synthesizes an audible clip. A final test checks that the shipped input actions asset holds
 * every action path the controls look up. Apart from reading that asset from the build folder,
 * these tests run no client world and no frames.
 */
using System;
using System.Collections.Generic;
using QuasaVik.Client.Audio;
using QuasaVik.Client.CameraControl;
using QuasaVik.Client.Controls;
using QuasaVik.Client.UI;
using QuasaVik.Contracts.Api;
using QuasaVik.Core.Combat;
using QuasaVik.Core.Interaction;
using QuasaVik.Online;
using ApiError = QuasaVik.Online.ApiError;

namespace QuasaVik.Client.Tests
{
    /// <summary>The rules the screens rest on.</summary>
    public class ClientRulesTests
    {
        /// <summary>
        /// The rows show the login screen while signed out or signing in. In the hub it stays
        /// hidden unless verification is requested, and then it shows the code step only. While in
        /// a match it stays hidden even with verification requested.
        /// </summary>
        [Theory]
        [InlineData(OnlineSessionState.SignedOut, false, true, false)]
        [InlineData(OnlineSessionState.SigningIn, false, true, false)]
        [InlineData(OnlineSessionState.Hub, false, false, false)]
        [InlineData(OnlineSessionState.Hub, true, true, true)]
        [InlineData(OnlineSessionState.InMatch, true, false, false)]
        public void TheLoginScreenShowsWhileSignedOutOrVerifying(OnlineSessionState status, bool verifyRequested, bool shown, bool verifyOnly)
        {
            // The first and last arguments stay fixed at true and false in every row.
            Assert.Equal(shown, LoginView.ShouldShow(true, status, verifyRequested, false, out bool onlyCode));
            Assert.Equal(verifyOnly, onlyCode);
        }

        [Theory]
        [InlineData(OnlineSessionState.Joining, "Joining the match...")]
        [InlineData(OnlineSessionState.InMatch, "In a match")]
        public void TheHubStatusLineFollowsTheSession(OnlineSessionState status, string text)
        {
            Assert.Equal(text, HubView.StatusText(status, false, null, null));
        }

        [Fact]
        public void TheLeaderRemovesAPartyBotAndNeverPromotesIt()
        {
            Guid leader = Guid.NewGuid();
            var party = new PartyView
            {
                LeaderId = leader,
                MaxMembers = 3,
                Members = new List<PartyMember> { new PartyMember { AccountId = leader, Username = "alice" } },
                Bots = new List<PartyBot> { new PartyBot { BotId = Guid.NewGuid(), Name = "Bot", Difficulty = "normal" } },
            };

            // With one member, one bot and three slots, the order is leader, bot, then a free
            // third slot.
            List<PartySlotModel> slots = HubPartyStrip.BuildSlots(party, leader, 3);

            PartySlotModel bot = slots.Find(s => s.Kind == PartySlotKind.Bot);
            Assert.True(bot.CanKick);
            Assert.False(bot.CanPromote);
            // A bot's kick button is captioned REMOVE.
            Assert.Equal("REMOVE", HubPartyStrip.KickCaption(bot.Kind));
            // The free slot at index 2 is where a bot can be added.
            Assert.True(slots[2].CanAddBot);
        }

        [Theory]
        [InlineData(InteractionReject.None, null)]
        [InlineData(InteractionReject.Dead, "You are eliminated")]
        [InlineData(InteractionReject.RateLimited, "Slow down")]
        [InlineData(InteractionReject.InventoryFull, "Inventory full")]
        [InlineData(InteractionReject.Cooldown, "Wait before gathering again")]
        [InlineData(InteractionReject.AlreadyCrafting, "Already crafting")]
        public void AnInventoryRefusalIsToldInWords(InteractionReject reason, string text)
        {
            // No refusal gives null, meaning no text to show.
            Assert.Equal(text, InventoryView.Describe(reason));
        }

        [Theory]
        [InlineData(HitFlags.None, HudCombat.HitMarkerKind.None)]
        [InlineData(HitFlags.Killed, HudCombat.HitMarkerKind.None)]
        [InlineData(HitFlags.Damaged, HudCombat.HitMarkerKind.Hit)]
        [InlineData(HitFlags.Damaged | HitFlags.SprintHit, HudCombat.HitMarkerKind.Sprint)]
        [InlineData(HitFlags.Damaged | HitFlags.SprintHit | HitFlags.Killed, HudCombat.HitMarkerKind.Kill)]
        public void AConfirmedHitPicksItsMarker(HitFlags flags, HudCombat.HitMarkerKind kind)
        {
            // Killed alone gives no marker, so every marker needs Damaged. With SprintHit and
            // Killed both set, Kill wins over Sprint.
            Assert.Equal(kind, HudCombat.MarkerKindFor(flags));
        }

        [Theory]
        [InlineData(ErrorContext.Sessions, "That device was already signed out.")]
        [InlineData(ErrorContext.General, "That no longer exists.")]
        public void AnErrorIsToldForWhereItHappened(ErrorContext context, string text)
        {
            // The same 404 not_found error is worded differently depending on the context passed.
            Assert.Equal(text, ErrorTexts.Describe(new ApiError(404, "not_found", 0, null), context, DateTime.UtcNow));
        }

        [Theory]
        [InlineData(GameSound.Footstep, AudioCategory.Sfx)]
        [InlineData(GameSound.Land, AudioCategory.Sfx)]
        [InlineData(GameSound.Death, AudioCategory.Sfx)]
        [InlineData(GameSound.FootstepRight, AudioCategory.Sfx)]
        [InlineData(GameSound.UiClick, AudioCategory.Ui)]
        [InlineData(GameSound.MatchFound, AudioCategory.Ui)]
        public void WorldSoundsPlayOnTheEffectsBus(GameSound sound, AudioCategory category)
        {
            // Movement and death sounds play on Sfx, while interface cues play on Ui.
            Assert.Equal(category, GameAudio.CategoryOf(sound));
        }

        [Fact]
        public void EveryCueRendersAnAudibleClipHeadless()
        {
            // Every value of GameSound is checked, so a new cue is covered as soon as it is added.
            foreach (GameSound sound in Enum.GetValues<GameSound>())
            {
                float[] samples = GameAudio.Synthesize(sound);
                float peak = 0f;
                // The peak is the largest absolute sample value.
                foreach (float sample in samples) peak = Math.Max(peak, Math.Abs(sample));
                // Each clip must be non-empty, peak above 0.01 and not exceed full scale 1. The
                // sound and its peak appear in the failure message.
                Assert.True(samples.Length > 0 && peak > 0.01f && peak <= 1f, sound + " peak " + peak);
            }
        }

        [Fact]
        public void TheShippedInputActionsHoldEveryActionTheControlsRead()
        {
            // The asset is read from the Input folder next to the test binaries, as shipped.
            var actions = UnityEngine.InputSystem.InputActionAsset.FromJson(
                System.IO.File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "Input", "QuasaVik.inputactions")));
            foreach (string path in new[]
            {
                PlayerInputReader.MoveAction, PlayerInputReader.JumpAction, PlayerInputReader.SprintAction, PlayerInputReader.AttackAction,
                PlayerInputReader.InteractAction, PlayerInputReader.CrouchAction, PlayerInputReader.UseAction, InteractionController.DropAction,
                InventoryView.InventoryAction, CameraInput.LookAction, CameraInput.PreviousAction, CameraInput.NextAction,
            })
            {
                // Each path the controls read must resolve to an action in the asset.
                Assert.NotNull(actions.FindAction(path));
            }
        }
    }
}
