/*
 * Drives the real Game1 one frame at a time and checks its private state and the sound cues it
 * starts. The constructor runs a first frame so the fields the tests read are already set. Frame
 * writes the held keys into MonoGame's own keyboard list before each frame, and Played compares
 * the audio engine's active cues before and after an action. Dispose resets MonoGame's audio state
 * so that the next test's Game can start OpenAL again. The Esc test is the only one that launches
 * the game as a separate process and sends it a key through xdotool.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Xunit;

// One Game (one SDL window) at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game2D.Tests {
    /// <summary>
    /// Runs the real Game1 with its real content one frame at a time (under Xvfb, with
    /// ALSOFT_DRIVERS=null), reading its private fields by reflection.
    /// </summary>
    public class GameTests : IDisposable {
        /// <summary>
        /// Static is included so the same flags reach Game1's instance fields and the static fields
        /// of Keyboard and SoundEffect.
        /// </summary>
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// With the variable time step, each RunOneFrame is one update, which the per-frame amounts
        /// asserted below rely on.
        /// </summary>
        readonly Game1 game = new Game1 { IsFixedTimeStep = false };
        // The list MonoGame's SDL platform fills from key events, and Keyboard.GetState reads.
        readonly List<Keys> keys = (List<Keys>)typeof(Keyboard).GetField("_keys", Hidden).GetValue(null);

        public GameTests() {
            // The tests read fields such as viewportRect and cannon as soon as they start, so one
            // frame must run here first.
            game.RunOneFrame();
        }

        public void Dispose() {
            game.Dispose();
            // A disposed Game shuts OpenAL down, and MonoGame starts it once a process unless told
            // it is not started.
            var audio = typeof(SoundEffect).GetField("_systemState", Hidden);
            // Enum.ToObject turns 0 into a value of the field's own enum type, because SetValue
            // will not take a plain int.
            audio.SetValue(null, Enum.ToObject(audio.FieldType, 0));
        }

        static object Get(object owner, string name) {
            // The field is looked up on the owner's runtime type, so this works for the
            // AudioEngine as well as for Game1.
            return owner.GetType().GetField(name, Hidden).GetValue(owner);
        }

        T Field<T>(string name) {
            return (T)Get(game, name);
        }

        void Set(string name, object value) {
            typeof(Game1).GetField(name, Hidden).SetValue(game, value);
        }

        /// <summary>
        /// The whole key list is replaced, so any key not passed counts as released; an empty
        /// Frame() between two Space frames makes the second one a new press.
        /// </summary>
        void Frame(params Keys[] down) {
            keys.Clear();
            keys.AddRange(down);
            game.RunOneFrame();
        }

        /// <summary>
        /// Names of the cues that the action started.
        /// </summary>
        string[] Played(Action action) {
            // ActiveCues is the engine's live list; the snapshot taken before the action lets
            // Except keep only the cues added by it, with repeats merged into one.
            var cues = (List<Cue>)Get(Field<AudioEngine>("audioEngine"), "ActiveCues");
            var before = cues.ToList();
            action();
            return cues.Except(before).Select(cue => cue.Name).ToArray();
        }

        [Fact]
        public void StartShowsSceneAndLoopsMusic() {
            Assert.Equal(new Rectangle(0, 0, 1024, 768), Field<Rectangle>("viewportRect"));
            Assert.Equal(new Vector2(120, 688), Field<GameObject>("cannon").position);
            var enemies = Field<GameObject[]>("enemies");
            var tails = Field<GameObject[]>("tails");
            Assert.Equal(3, enemies.Length);
            for (int i = 0; i < 3; i++) {
                Assert.Equal(1024, enemies[i].position.X);
                // 76.8 and 384 are a tenth and a half of the 768-pixel viewport height.
                Assert.InRange(enemies[i].position.Y, 76.8f, 384);
                Assert.Equal(enemies[i].position, tails[i].position);
            }
            Assert.Equal(0, Field<int>("totalMonkeys"));

            var music = Field<Cue>("music");
            Assert.Equal("animals144", music.Name);
            Assert.True(music.IsPlaying);
            // Once the cue is stopped, the next frame must start a new and different Cue object.
            music.Stop(AudioStopOptions.Immediate);
            Frame();
            Assert.NotSame(music, Field<Cue>("music"));
            Assert.True(Field<Cue>("music").IsPlaying);
        }

        [Fact]
        public void ArrowsAimWithinTheUpperRightQuarter() {
            var cannon = Field<GameObject>("cannon");
            Frame(Keys.Right);
            // Right at rotation 0 stays at 0, and one Left frame turns by 0.1, so twenty more Left
            // frames stop at -π/2 instead of reaching -2.1.
            Assert.Equal(0, cannon.rotation);
            Frame(Keys.Left);
            Assert.Equal(-0.1f, cannon.rotation, 4);
            for (int i = 0; i < 20; i++)
                Frame(Keys.Left);
            Assert.Equal(-MathHelper.PiOver2, cannon.rotation, 4);
        }

        [Fact]
        public void SpaceFiresOnPressOnlyThreeBallsAtMost() {
            var balls = Field<GameObject[]>("cannonBalls");
            Frame(Keys.Space);
            // At rotation 0 the ball leaves along +X at speed 10.
            Assert.Equal(new Vector2(10, 0), balls[0].velocity);
            Frame(Keys.Space);
            Assert.Equal(1, balls.Count(ball => ball.alive));
            // Each pass releases and then presses again; the fourth press in all still leaves
            // three live balls.
            for (int i = 0; i < 3; i++) {
                Frame();
                Frame(Keys.Space);
            }
            Assert.Equal(3, balls.Count(ball => ball.alive));

            for (int i = 0; i < 100; i++)
                game.UpdateCannonBalls();
            Assert.DoesNotContain(balls, ball => ball.alive);
        }

        [Fact]
        public void BallCutsTailOnceWhileItFallsAndItsMonkeyWaits() {
            var enemy = Field<GameObject[]>("enemies")[0];
            var tail = Field<GameObject[]>("tails")[0];
            var ball = Field<GameObject[]>("cannonBalls")[0];
            // The ball is placed 60 pixels right of and 60 pixels below the tail's position, so
            // the first update counts it as a hit.
            tail.position = new Vector2(500, 300);
            ball.alive = true;
            ball.position = new Vector2(560, 360);
            Set("cutTails", 4);

            Assert.Equal(new[] { "monkey_grito", "bingo" }, Played(game.UpdateCannonBalls));
            Assert.Empty(Played(game.UpdateCannonBalls));
            Assert.Equal(5, Field<int>("cutTails"));
            Assert.False(tail.alive);

            // The monkey is sent off the left edge while its tail falls 3 per update (300 to 303),
            // and it must not respawn yet.
            enemy.position.X = -200;
            game.UpdateEnemies();
            Assert.Equal(303, tail.position.Y);
            Assert.True(enemy.position.X < 0);
            // Once the tail is past the bottom at 769, one update revives it and the next respawns
            // monkey and tail together at x 1024.
            tail.position.Y = 769;
            game.UpdateEnemies();
            Assert.True(tail.alive);
            game.UpdateEnemies();
            Assert.Equal(1024, enemy.position.X);
            Assert.Equal(enemy.position, tail.position);
        }

        [Fact]
        public void PassingMonkeysRespawnAndCount() {
            var enemy = Field<GameObject[]>("enemies")[0];
            Set("totalMonkeys", 9);
            enemy.position.X = -10;
            // Only the count rising to 10 plays time_slides; going from 29 to 30 plays nothing.
            Assert.Equal(new[] { "time_slides" }, Played(game.UpdateEnemies));
            Assert.Equal(10, Field<int>("totalMonkeys"));
            Assert.Equal(1024, enemy.position.X);
            Assert.InRange(enemy.position.Y, 76.8f, 384);
            Assert.InRange(enemy.velocity.X, -5, -1);

            Set("totalMonkeys", 29);
            enemy.position.X = -10;
            Assert.Empty(Played(game.UpdateEnemies));
        }

        [Theory]
        [InlineData(25, "halleluja")]
        [InlineData(24, "thankyou")]
        public void ThirtyMonkeysEndTheGameWithOneClosingCue(int cutTails, string cue) {
            var enemy = Field<GameObject[]>("enemies")[0];
            Set("totalMonkeys", 30);
            Set("cutTails", cutTails);
            // 25 cut tails and up give halleluja, 24 gives thankyou, and either one sets gameMode
            // to 1.
            Assert.Equal(new[] { cue }, Played(() => Frame()));
            Assert.Equal(1, Field<int>("gameMode"));
            var stopped = enemy.position;
            // After the end, monkeys stay still and no cue plays, but the cannon still turns and
            // fires.
            Assert.Empty(Played(() => Frame(Keys.Left, Keys.Space)));
            Assert.Equal(stopped, enemy.position);
            Assert.Equal(-0.1f, Field<GameObject>("cannon").rotation, 4);
            Assert.Contains(Field<GameObject[]>("cannonBalls"), ball => ball.alive);
        }

        [Fact]
        public void F4TogglesFullScreen() {
            Frame(Keys.F4);
            Assert.True(Field<GraphicsDeviceManager>("graphics").IsFullScreen);
            // Held down, it does not toggle again.
            Frame(Keys.F4);
            Assert.True(Field<GraphicsDeviceManager>("graphics").IsFullScreen);
        }

        [Fact]
        public void EscEndsTheProcess() {
            // The game runs as its own process here, because Esc ends the whole process.
            using var process = Process.Start("dotnet", "Game2D.dll");
            // The --sync search waits for the visible window and prints its id, while timeout ends
            // the search after 30 seconds.
            var search = Process.Start(new ProcessStartInfo("timeout", "30 xdotool search --sync --onlyvisible --pid " + process.Id) { RedirectStandardOutput = true });
            string window = search.StandardOutput.ReadLine();
            Process.Start("xdotool", "keydown --window " + window + " Escape").WaitForExit();
            // Exit code 0 within 20 seconds shows that Esc closed the game normally.
            Assert.True(process.WaitForExit(20000));
            Assert.Equal(0, process.ExitCode);
        }
    }
}
