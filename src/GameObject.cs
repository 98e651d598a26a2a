/*
 * Holds per-sprite state for the cannon, balls, enemies and tails, starting at the origin,
 * motionless and not alive.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Game2D {
    class GameObject {

        public Texture2D sprite;
        public Vector2 position;
        public float rotation;
        public Vector2 center;
        public Vector2 velocity;
        public bool alive;

        public GameObject(Texture2D loadedTexture) {
            this.rotation = 0.0f;
            this.position = Vector2.Zero;
            sprite = loadedTexture;
            // Rotation origin at the sprite's middle, using integer division, so a 33-pixel width
            // gives 16.
            center = new Vector2(sprite.Width / 2, sprite.Height / 2);
            this.velocity = Vector2.Zero;
            this.alive = false;
        }
    }
}
