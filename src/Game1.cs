/*
 * Runs a one-screen game where a rotating cannon fires balls at enemies crossing right to left,
 * each carrying a tail that a ball can cut. Update reads gamepad and keyboard, turns and fires the
 * cannon, moves the balls and tests them against tails, and moves enemies and tails while gameMode
 * is 0. Draw renders the same shared GameObject arrays. Enemies and tails are parallel arrays
 * matched by index, and cannon balls are a fixed pool reused through their alive flag. After 30
 * crossings the game switches to an end screen.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;

namespace Game2D {
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public class Game1 : Game { 
        GraphicsDeviceManager graphics;

        AudioEngine audioEngine;
        SoundBank soundBank;
        WaveBank waveBank;
        Cue music;
        /// <summary>
        /// Set once the closing cue has played, so Draw starts it only on the first end-screen
        /// frame.
        /// </summary>
        private bool thankYou = false;

        private SpriteBatch spriteBatch;

        Random random = new Random();

        Texture2D backgroundTexture;
        Texture2D bush;
        Rectangle viewportRect;

        GameObject cannon;
        GameObject[] enemies;
        GameObject[] tails;
        GameObject[] cannonBalls;

        SpriteFont font;

        /// <summary>
        /// 0 while playing. Update sets 1 once totalMonkeys reaches 30, which freezes and hides
        /// enemies, stops scoring and switches Draw to the end screen.
        /// </summary>
        int gameMode = 0;
        /// <summary>
        /// Counts enemies that left the screen and respawned. It starts at -3 because LoadContent
        /// places all three enemies before viewportRect is set, so the first update moves each one
        /// left out of the viewport, and their respawns bring the count to 0.
        /// </summary>
        int totalMonkeys = -3;
        int cutTails = 0;
        const int MAX_CANNON_BALLS = 3, MAX_ENEMIES = 3;
        /// <summary>
        /// Fractions of the viewport height between which an enemy's Y is picked. With a 768-pixel
        /// viewport, spawn Y falls between 76.8 and 384.
        /// </summary>
        const float MAX_ENEMY_HEIGHT = 0.1f, MIN_ENEMY_HEIGHT = 0.5f;
        /// <summary>
        /// Spawns pick an X velocity between -1 and -5 pixels per update, so enemies move left.
        /// </summary>
        const float MAX_ENEMY_VELOCITY = 5.0f, MIN_ENEMY_VELOCITY = 1.0f;
        /// <summary>
        /// Radians the cannon turns per update, for an arrow key or a full stick deflection.
        /// </summary>
        const float CANNON_ROTATION_STEP = 0.1f;

        /// <summary>
        /// Score text position as fractions of the viewport, about (10, 8) pixels on a 1024x768
        /// screen.
        /// </summary>
        Vector2 scoreDrawPoint = new Vector2(0.01f, 0.01f);

        /// <summary>
        /// Last update's input, compared with the current state so that firing and the full-screen
        /// toggle happen once per press, not on every frame a button is held.
        /// </summary>
        GamePadState previousGamePadState = GamePad.GetState(PlayerIndex.One);
        KeyboardState previousKeyboardState = Keyboard.GetState();

        public Game1() {
            graphics = new GraphicsDeviceManager(this);
            graphics.PreferredBackBufferWidth = 1024;
            graphics.PreferredBackBufferHeight = 768;
            Content.RootDirectory = "Content";
        }

        protected override void Initialize() {
            audioEngine = new AudioEngine("Content\\sounds\\mrbean_project.xgs");
            soundBank = new SoundBank(audioEngine, @"Content\sounds\Sound Bank.xsb");
            waveBank = new WaveBank(audioEngine, @"Content\sounds\Wave Bank.xwb");
            music = soundBank.GetCue("animals144");
            music.Play();
            base.Initialize();
        }

        protected override void LoadContent() {

            spriteBatch = new SpriteBatch(GraphicsDevice);
            backgroundTexture = Content.Load<Texture2D>(@"sprites\background");
            bush = Content.Load<Texture2D>(@"sprites\bush");
            cannon = new GameObject(Content.Load<Texture2D>(@"sprites\cannon"));
            cannon.position = new Vector2(120, GraphicsDevice.Viewport.Height - 80);

            // initialize cannon balls
            cannonBalls = new GameObject[MAX_CANNON_BALLS];
            for (int i = 0; i < MAX_CANNON_BALLS; i++)
                cannonBalls[i] = new GameObject(Content.Load<Texture2D>(@"sprites\cannonball"));

            // initialize enemies
            enemies = new GameObject[MAX_ENEMIES];
            for (int i = 0; i < MAX_ENEMIES; i++) {
                enemies[i] = new GameObject(Content.Load<Texture2D>(@"sprites\enemy"));
                enemies[i].alive = true;
                // viewportRect is still the default empty rectangle here, because it is assigned
                // at the end of this method, so each enemy starts at (0, 0) with a random leftward
                // velocity.
                enemies[i].position = new Vector2(viewportRect.Right,
                    MathHelper.Lerp(viewportRect.Height * MIN_ENEMY_HEIGHT,
                    viewportRect.Height * MAX_ENEMY_HEIGHT, (float)random.NextDouble()));
                enemies[i].velocity = new Vector2(MathHelper.Lerp(-MIN_ENEMY_VELOCITY, -MAX_ENEMY_VELOCITY,
                    (float)random.NextDouble()), 0);

            }

            // initialize tails
            tails = new GameObject[MAX_ENEMIES];
            for (int i = 0; i < MAX_ENEMIES; i++) {
                tails[i] = new GameObject(Content.Load<Texture2D>(@"sprites\tail"));
                // A cut tail falls 3 pixels per update. While alive, UpdateEnemies pins it to its
                // enemy instead.
                tails[i].velocity.X = 0;
                tails[i].velocity.Y = 3;
                tails[i].alive = true;

            }


            font = Content.Load<SpriteFont>(@"fonts\GameFont");
            // The enemy loop above has already read viewportRect before this line. Update, Draw
            // and every bounds test use the value set here.
            viewportRect = new Rectangle(0, 0, GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height);
        }

        protected override void UnloadContent() {
        }

        protected override void Update(GameTime gameTime) {
            // Allows the game to exit
            GamePadState gamePadState = GamePad.GetState(PlayerIndex.One);
            if (gamePadState.Buttons.Back == ButtonState.Pressed)
                this.Exit();

            // End game after enough monkeys have passed
            if (totalMonkeys >= 30)
                gameMode = 1;

            // Allows the cannon to rotate (small delta) with analogic sticks
            // Stick deflection scales the step that the arrow keys also use.
            cannon.rotation += gamePadState.ThumbSticks.Left.X * CANNON_ROTATION_STEP;
            // Fires only on the update where A changes from released to pressed. If all three
            // balls are in flight, FireCannonBall does nothing.
            if (gamePadState.Buttons.A == ButtonState.Pressed && previousGamePadState.Buttons.A == ButtonState.Released)
                FireCannonBall();

            // Also allows you to play with the arrow keys
            KeyboardState keyboardState = Keyboard.GetState();
            if (keyboardState.IsKeyDown(Keys.Escape))
                this.Exit();
            if (keyboardState.IsKeyDown(Keys.F4) && previousKeyboardState.IsKeyUp(Keys.F4))
                graphics.ToggleFullScreen();
            if (keyboardState.IsKeyDown(Keys.Left))
                cannon.rotation -= CANNON_ROTATION_STEP;
            if (keyboardState.IsKeyDown(Keys.Right))
                cannon.rotation += CANNON_ROTATION_STEP;
            if (keyboardState.IsKeyDown(Keys.Space) && previousKeyboardState.IsKeyUp(Keys.Space))
                FireCannonBall();

            // Applied after both input sources have turned the cannon. Rotation stays between
            // -π/2, which points straight up because screen Y grows downward, and 0, which points
            // right.
            cannon.rotation = MathHelper.Clamp(cannon.rotation, -(float)Math.PI * 0.5f, 0.0f); // Limits the cannon rotation angle

            // Updates cannon balls and enemies positions
            UpdateCannonBalls();
            // Balls keep flying after the game ends, but enemies and tails stay where they were.
            if (gameMode == 0)
                UpdateEnemies();

            audioEngine.Update();

            // When the music cue finishes, a new cue for the same sound is fetched and played, so
            // the track loops.
            if (!music.IsPlaying) {
                music = soundBank.GetCue("animals144");
                music.Play();
            }

            previousGamePadState = gamePadState;
            previousKeyboardState = keyboardState;

            base.Update(gameTime);
        }

        public void UpdateCannonBalls() {
            foreach (GameObject cball in cannonBalls)
                if (cball.alive) {
                    cball.position += cball.velocity;
                    // Checks for out of limits
                    if (!viewportRect.Contains(new Point((int)cball.position.X, (int)cball.position.Y)))
                        cball.alive = false;
                    else {
                        // Collision box shrunk by 10 pixels on each side of the sprite, with
                        // position as its top-left. A 40-pixel ball gets a 20-pixel box.
                        Rectangle cballRect = new Rectangle((int)cball.position.X + 10, (int)cball.position.Y + 10, cball.sprite.Width - 20, cball.sprite.Height - 20);
                        // Checks for collision with tails
                        foreach (GameObject tail in tails) {
                            // The tail box skips the first 60 pixels in X and Y and spans from
                            // there to the sprite's right and bottom edges. Only the first
                            // intersecting tail is handled for each ball.
                            Rectangle tailRect = new Rectangle((int)tail.position.X + 60, (int)tail.position.Y + 60, tail.sprite.Width - 60, tail.sprite.Height - 60);
                            if (cballRect.Intersects(tailRect)) {
                                // A tail that is already falling, or one left hidden after the game
                                // ends, still stops the search but scores nothing. The ball stays
                                // alive after a cut.
                                if (tail.alive && gameMode == 0) {
                                    cutTails++;
                                    soundBank.PlayCue("monkey_grito");
                                    if (cutTails % 5 == 0) {
                                        soundBank.PlayCue("bingo");
                                    }
                                    tail.alive = false;
                                }
                                break;
                            }
                        }
                    }
                }
        }

        public void UpdateEnemies() {
            // Moves enemies and their tails
            int i = 0;
            foreach (GameObject enemy in enemies) {
                enemy.position += enemy.velocity;
                // An enemy respawns only while its tail is attached. While the tail is falling,
                // the enemy keeps drifting past the left edge and is not counted until the tail
                // returns.
                if (!viewportRect.Contains(new Point((int)enemy.position.X, (int)enemy.position.Y)) && tails[i].alive) {
                    // Out of limits
                    enemy.position = new Vector2(viewportRect.Right,
                        MathHelper.Lerp(viewportRect.Height * MIN_ENEMY_HEIGHT,
                        viewportRect.Height * MAX_ENEMY_HEIGHT, (float)random.NextDouble()));
                    enemy.velocity = new Vector2(MathHelper.Lerp(-MIN_ENEMY_VELOCITY, -MAX_ENEMY_VELOCITY,
                        (float)random.NextDouble()), 0);
                    totalMonkeys++;
                    // Plays at 10 and 20 crossings. The >1 test excludes 0, and the <30 test
                    // excludes 30, when the game ends instead.
                    if (totalMonkeys % 10 == 0 && totalMonkeys > 1 && totalMonkeys < 30)
                        soundBank.PlayCue("time_slides");
                }
                // The tail at the same index belongs to this enemy. An attached tail copies the
                // enemy's position on every update.
                if (tails[i].alive)
                    tails[i].position = enemy.position;
                else {
                    // Tail falling from sky
                    tails[i].position += tails[i].velocity;
                    // Once a falling tail passes the bottom edge, it is attached again and jumps
                    // to its enemy on the next update.
                    if (tails[i].position.Y > viewportRect.Bottom)
                        tails[i].alive = true;
                }
                i++;
            }
        }

        public void FireCannonBall() {
            // Reuses the first ball in the pool that is not in flight. If all three are alive, the
            // request is dropped.
            foreach (GameObject cball in cannonBalls)
                if (!cball.alive) {
                    cball.alive = true;
                    cball.position = cannon.position - cball.center;
                    cball.rotation = cannon.rotation;
                    // Speed is 10 pixels per update along the cannon angle. At 0 the velocity is
                    // (10, 0), at -π/4 about (7.07, -7.07), and at -π/2 it is (0, -10).
                    cball.velocity = new Vector2((float)Math.Cos(cannon.rotation), (float)Math.Sin(cannon.rotation))*10.0f;
                    break;
                }
        }


        protected override void Draw(GameTime gameTime) {
            graphics.GraphicsDevice.Clear(Color.Black);

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
            spriteBatch.Draw(backgroundTexture, viewportRect, Color.White);

            // Desenha cannonball
            foreach (GameObject cball in cannonBalls)
                if (cball.alive)
                    spriteBatch.Draw(cball.sprite, cball.position, null, Color.White, cball.rotation, cball.center, 1.0f, SpriteEffects.None, 0);
            // Desenha cannon
            spriteBatch.Draw(cannon.sprite, cannon.position, null, Color.White, cannon.rotation, cannon.center, 1.0f, SpriteEffects.None, 0);

            // Desenha inimigos

            if(gameMode == 0) {
                // Tail index, advanced only for drawn enemies. Every enemy is set alive in
                // LoadContent and is not cleared by the shown code, so it stays in step with the
                // enemy loop.
                int i = 0;
                foreach(GameObject enemy in enemies)
                    if (enemy.alive) {
                        spriteBatch.Draw(tails[i].sprite, tails[i++].position, Color.White);
                        spriteBatch.Draw(enemy.sprite, enemy.position, Color.White);
                    }

                // Mensagem

                spriteBatch.DrawString(font, "Macacos: " + totalMonkeys + "\nRabos cortados: " + cutTails,
                     new Vector2(scoreDrawPoint.X * viewportRect.Width, scoreDrawPoint.Y * viewportRect.Height), Color.White);
            }
            else if(gameMode == 1) {
                spriteBatch.DrawString(font, "Fim de jogo, Mister!\n\nMacacos: " + totalMonkeys + "\nRabos cortados: " + cutTails
                    + "\n\nAperte [Esc] para sair",
                    new Vector2(viewportRect.Width * 0.4f, viewportRect.Height * 0.5f), Color.White);
                // Draw runs every frame, so this flag limits the closing cue to one play. With 25
                // or more cut tails, the other cue is chosen.
                if (thankYou == false) {
                    if (cutTails >= 25) {
                        soundBank.PlayCue("halleluja");
                    } else {
                        soundBank.PlayCue("thankyou");
                    }
                    thankYou = true;
                }
            }

            spriteBatch.Draw(bush, new Vector2(cannon.position.X - 200, cannon.position.Y - 80), Color.White); // Desenha o bush por cima de tudo!

            spriteBatch.End();

            base.Draw(gameTime);
        }
    }
}
