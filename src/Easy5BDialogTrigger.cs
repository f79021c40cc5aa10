/*
 * Shows a one-time question with two answers the first time the player enters the trigger, using a
 * per-entity session flag so it isn't shown again. The nested cutscene locks the player, says the
 * question, fades in two portrait options, and lets the player move between them and confirm
 * before it fades them out. The chosen Answer sets TheoManager's 5B easy mode. OnEnd frees the
 * player, makes them throw when easy mode is on, and sets the session flag that HasMadeChoice
 * reports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.Entities;

namespace Celeste.Mod.FenriTo
{
    [CustomEntity("FenriTo/easy5BDialogTrigger")]
    public class Easy5BDialogTrigger : Trigger
    {
        /// <summary>
        /// Blocks repeat entries for this instance; the session flag below also covers any new
        /// instance made when the room loads again.
        /// </summary>
        private bool triggered;
        private EntityID id;
        /// <summary>
        /// Session flag set when the question cutscene ends and read by HasMadeChoice.
        /// </summary>
        private const string MadeChoice = "MadeB5ModeChoice";

        public Easy5BDialogTrigger(EntityData data, Vector2 offset, EntityID entId) : base(data, offset)
        {
            this.triggered = false;
            this.id = entId;
        }

        public override void OnEnter(Player player)
        {
            if (!this.triggered)
            {
                Session session = (Scene as Level).Session;
                // The EntityID makes the key unique per trigger, so each trigger in the map tracks
                // its own flag.
                string confKey = "DonNotLoad" + id.ToString();
                if (!(session.GetFlag(confKey)))
                {
                    this.triggered = true;
                    session.SetFlag(confKey, true);
                    Scene.Add(new Question5BCutscene(player));
                }
            }
        }

        /// <summary>
        /// True once any question cutscene has ended in this session, whether it was answered or
        /// skipped.
        /// </summary>
        public static bool HasMadeChoice(Session session) {
            return session.GetFlag(MadeChoice);
        }

        private static void MakeChoice(Session session) {
            session.SetFlag(MadeChoice);
        }

        /// <summary>
        /// The cutscene is tagged HUD, so the fixed positions in Render are in screen-space HUD
        /// coordinates.
        /// </summary>
        private class Question5BCutscene : CutsceneEntity
        {
            private Player player;
            /// <summary>
            /// Set to null after a choice is confirmed, which makes Update and Render stop touching
            /// the options.
            /// </summary>
            private List<Option> currentOptions;
            private int currentOptionIndex;
            private float optionEase;
            private const string QuestionID = "ch5B_ask";
            private const string EasyID = "ch5B_alone";
            private const string NormalID = "ch5B_together";

            public Question5BCutscene(Player player) : base(true, false)
            {
                Tag = Tags.HUD;
                this.player = player;
                currentOptions = new List<Option>();
                currentOptionIndex = 0;
                optionEase = 0f;
            }

            public override void OnBegin(Level level)
            {
                Add(new Coroutine(Cutscene(level)));
            }

            private IEnumerator Cutscene(Level level)
            {
                // Locking the state machine in Dummy keeps the player still until OnEnd unlocks
                // it.
                player.StateMachine.State = Player.StDummy;
                player.StateMachine.Locked = true;
                player.ForceCameraUpdate = true;
                // Add question
                yield return Textbox.Say(QuestionID);

                // Create options
                currentOptions.Add(new Option(new Answer(NormalID, false)));

                // Index 0 is the non-easy answer and starts highlighted; index 1 turns easy mode
                // on.
                currentOptions.Add(new Option(new Answer(EasyID, true)));

                Audio.Play(SFX.ui_game_chatoptions_appear);
                // optionEase rises by 4 per second, so the options fade in over about 0.25 s,
                // roughly 15 frames at 60 fps.
                optionEase += Engine.DeltaTime * 4f;
                while (optionEase < 1)
                {
                    yield return null;
                    optionEase += Engine.DeltaTime * 4f;
                }
                optionEase = 1f;
                yield return 0.25f;

                // Up and down stop at either end instead of wrapping; pressing confirm ends the
                // loop.
                while (!Input.MenuConfirm.Pressed)
                {
                    if (Input.MenuUp.Pressed && currentOptionIndex > 0)
                    {
                        Audio.Play(SFX.ui_game_chatoptions_roll_up);
                        currentOptionIndex--;
                    }
                    else if (Input.MenuDown.Pressed && currentOptionIndex < currentOptions.Count - 1)
                    {
                        Audio.Play(SFX.ui_game_chatoptions_roll_down);
                        currentOptionIndex++;
                    }
                    yield return null;
                }
                Audio.Play(SFX.ui_game_chatoptions_select);
                // Fades out at the same rate as the fade-in before the answer is applied.
                optionEase -= Engine.DeltaTime * 4f;
                while (optionEase > 0)
                {
                    
                    yield return null;
                    optionEase -= Engine.DeltaTime * 4f;
                }

                // The index is whichever option was highlighted when confirm was pressed.
                Option selected = currentOptions[currentOptionIndex];

                selected.Answer.OnConfirm();
                // Clearing the list stops option updates and drawing before the cutscene ends.
                currentOptions = null;
                EndCutscene(level, true);
                yield break;
            }

            public override void Update()
            {
                if (currentOptions != null)
                {
                    for (int i = 0; i < currentOptions.Count; i++)
                    {
                        currentOptions[i].Update();
                        // Highlight moves toward 1 on the selected option and toward 0 on the
                        // others at 4 per second, so each transition takes about 0.25 s.
                        currentOptions[i].Highlight = Calc.Approach(currentOptions[i].Highlight,
                            (currentOptionIndex == i) ? 1 : 0, Engine.DeltaTime * 4f);
                    }
                }
                base.Update();
            }

            public override void Render()
            {
                // Nothing is drawn while paused or once the options are cleared.
                if (Level.Paused || currentOptions == null)
                {
                    return;
                }

                int i = 0;
                foreach (Option option in currentOptions)
                {
                    // Options stack downward 160 px apart, starting at (260, 120).
                    Vector2 position = new Vector2(260f, 120f + 160f * i);
                    option.Render(position, optionEase);
                    i++;
                }
            }

            /// <summary>
            /// MakeChoice runs even when the cutscene is skipped before any answer is confirmed;
            /// easy mode then stays whatever it was before.
            /// </summary>
            public override void OnEnd(Level level)
            {
                player.StateMachine.Locked = false;
                player.StateMachine.State = Player.StNormal;
                player.ForceCameraUpdate = false;
                if (WasSkipped)
                {
                    // On skip the camera jumps straight to the player's target instead of easing
                    // there.
                    level.Camera.Position = player.CameraTarget;
                }
                if (TheoManager.Is5BEasyMode()) {
                    if (player.Holding != null) player.Facing = Facings.Right;
                    player.Throw();
                }
                MakeChoice(level.Session);
            }
        }

        /// <summary>
        /// Holds the answer text and the portrait data that Option.Render uses, all taken from the
        /// answer's dialog entry.
        /// </summary>
        private class Answer
        {
            public string AnswerID;
            public bool Easy;
            public string Textbox;
            public FancyText.Text AnswerText;
            public Sprite Portrait;
            public Facings PortraitSide;
            public float PortraitSize;
            public Answer(string id, bool easy)
            {
                float width = 1828;
                this.AnswerID = id;
                this.Easy = easy;
                // Wraps the answer dialog at 1828 px; the first portrait node found supplies the
                // portrait, its side, the textbox background and the source size.
                this.AnswerText = FancyText.Parse(Dialog.Get(AnswerID), (int)Math.Floor(width), -1, 1f, default, null);
                foreach (var node in AnswerText.Nodes)
                {
                    if (node is FancyText.Portrait p)
                    {
                        Portrait = GFX.PortraitsSpriteBank.Create(p.SpriteId);
                        Portrait.Play(p.IdleAnimation, false, false);
                        PortraitSide = (Facings)p.Side;
                        // The background texture name is the portrait's sprite name plus "_ask",
                        // looked up in GFX.Portraits when rendering.
                        Textbox = "textbox/" + p.Sprite + "_ask";
                        System.Xml.XmlElement xmlelement = GFX.PortraitsSpriteBank.SpriteData[p.SpriteId].Sources[0].XML;
                        if (xmlelement != null)
                        {
                            // Defaults to 160 when the sprite's XML has no size attribute.
                            PortraitSize = Calc.AttrInt(xmlelement, "size", 160);
                        }
                        break;
                    }
                }
            }

            /// <summary>
            /// Only the confirmed answer calls this, so the last answer confirmed decides the mode.
            /// </summary>
            public void OnConfirm()
            {
                TheoManager.Set5BEasyMode(Easy);
            }
        }

        private class Option
        {
            public Answer Answer;
            public float Highlight;

            public const float Width = 1400f;

            public const float Height = 140f;

            public const float Padding = 20f;

            public const float TextScale = 0.7f;

            public Option(Answer answer)
            {
                Answer = answer;
            }

            public void Update()
            {
                Answer.Portrait.Update();
            }

            public void Render(Vector2 position, float ease)
            {
                float ease2 = Ease.CubeOut(ease);
                float highlight = Ease.CubeInOut(Highlight);
                // Slides the option down 32 px into place as it eases in, and shifts the
                // highlighted one 32 px right.
                position.Y += -32f * (1f - ease2);
                position.X += highlight * 32f;
                Color color = Color.Lerp(Color.Gray, Color.White, highlight) * ease2;
                float scale = MathHelper.Lerp(0.6f, 1f, highlight) * ease2;
                Color portColor = Color.White * (0.5f + highlight * 0.5f);
                GFX.Portraits[Answer.Textbox].Draw(position, Vector2.Zero, color);
                Facings facing = Answer.PortraitSide;
                if (SaveData.Instance != null && SaveData.Instance.Assists.MirrorMode)
                {
                    // Mirror mode flips the portrait side by negating the facing value.
                    facing = (Facings)(-(int)facing);
                }
                var actualScale = 100f;
                // Scales the portrait so its source size maps to 100 px; a source size of 160
                // gives a scale of 0.625.
                Answer.Portrait.Scale = Vector2.One * (actualScale / Answer.PortraitSize);
                if (facing == Facings.Right)
                {
                    // A right-side portrait sits at the right edge of the 1400 px option,
                    // vertically centered, and is flipped horizontally.
                    Answer.Portrait.Position = position + new Vector2(Option.Width - actualScale*0.5f - Option.Padding, Option.Height * 0.5f);
                    Answer.Portrait.Scale.X *= -1f;
                }
                else
                {
                    Answer.Portrait.Position = position + new Vector2(actualScale * 0.5f + Option.Padding, Option.Height * 0.5f);
                }
                Answer.Portrait.Color = portColor * ease2;
                Answer.Portrait.Render();
                // The margin centers one text line in the 140 px height, and the same value pads
                // the text away from the portrait.
                float margin = (Option.Height - ActiveFont.LineHeight*TextScale) / 2f;
                // Y + 70 is half the option height; with a justify Y of 0.5 this centers the text
                // vertically.
                Vector2 textPosition = new Vector2(0f, position.Y+70);
                Vector2 justify = new Vector2(0f, 0.5f);
                if (facing == Facings.Right)
                {
                    // When the portrait is on the right, the text is right-justified so it ends
                    // just left of the portrait.
                    justify.X = 1f;
                    textPosition.X = position.X + Option.Width - Option.Padding - margin - actualScale;
                }
                else
                {
                    textPosition.X = position.X + Option.Padding + margin + actualScale;
                }
                Answer.AnswerText.Draw(textPosition, justify, Vector2.One * TextScale, scale, 0, int.MaxValue);
            }
        }
    }
}
