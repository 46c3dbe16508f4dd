// Stand-in for the engine's client game (reached by name): mouse moves turn the player, the camera
// follows the player's view with an offset, and the client settings.
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace Vintagestory.Client.NoObf
{
    public static class ClientSettings
    {
        /// <summary>Percent: at 100 the view turns 0.2 degrees a pixel.</summary>
        public static int MouseSensivity { get; set; } = 50;
    }

    public class ClientMain
    {
        readonly ICoreClientAPI capi;

        public ClientMain(ICoreClientAPI capi) { this.capi = capi; }

        /// <summary>Turns the player: the yaw grows as the mouse moves right, the pitch as it moves down.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMouseMove(MouseEvent args)
        {
            if (args.Handled) return;
            var pos = capi.World.Player.Entity.Pos;
            float radPerPixel = ClientSettings.MouseSensivity / 100f * 0.2f * GameMath.DEG2RAD;
            pos.Yaw += args.DeltaX * radPerPixel;
            pos.Pitch += args.DeltaY * radPerPixel;
            args.Handled = true;
        }
    }

    /// <summary>Rotation and translation added to the camera on top of the player's view.</summary>
    public class CameraOffset
    {
        public FastVec3f Rotation;
        public FastVec3f Translation;
    }

    public class PlayerCamera
    {
        readonly ICoreClientAPI capi;
        public CameraOffset CameraOffset = new CameraOffset();

        /// <summary>The camera's view this frame, in radians.</summary>
        public double Yaw, Pitch;

        public PlayerCamera(ICoreClientAPI capi) { this.capi = capi; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBeforeRenderFrame3D(float dt)
        {
            var pos = capi.World.Player.Entity.Pos;
            Pitch = pos.Pitch + CameraOffset.Rotation.X;
            Yaw = pos.Yaw + CameraOffset.Rotation.Y;
        }
    }
}
