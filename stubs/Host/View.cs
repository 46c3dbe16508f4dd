// The player's view on the client: mouse moves, the camera and the player's head pose (client settings: ClientRender.cs).
using Vintagestory.API.Client;
using Vintagestory.Client;
using Vintagestory.Client.NoObf;

namespace Host
{
    public partial class GameHost
    {
        public ClientMain ClientGame { get; private set; }
        public PlayerCamera Camera { get; private set; }
        public PlayerHeadController HeadController { get; private set; }

        void StartView()
        {
            ClientGame = new ClientMain(Client);
            Camera = new PlayerCamera(Client);
            HeadController = new PlayerHeadController(Client.Player.Entity);
        }

        /// <summary>`mouse x y`: the cursor goes to x, y (for dialogs and what is drawn under it); the grabbed mouse moves by that many pixels (turning the view).</summary>
        void MouseMove(int dx, int dy)
        {
            Client.InputImpl.MouseX = dx;
            Client.InputImpl.MouseY = dy;
            ClientGame.OnMouseMove(new MouseEvent(0, 0, dx, dy));
            var pos = Client.Player.Entity.Pos;
            Print($"Mouse moved {dx}, {dy}: player yaw {pos.Yaw * 180 / Math.PI:0.##}, pitch {pos.Pitch * 180 / Math.PI:0.##}");
        }

        /// <summary>The 3D part of a frame: the camera's view and the player's head.</summary>
        void RenderView(float dt)
        {
            Camera.OnBeforeRenderFrame3D(dt);
            HeadController.OnFrame(dt);
            var rotation = Camera.CameraOffset.Rotation;
            Print($"[client] Camera yaw {Camera.Yaw * 180 / Math.PI:0.##}, pitch {Camera.Pitch * 180 / Math.PI:0.##}, offset {rotation.X:0.####}, {rotation.Y:0.####}, {rotation.Z:0.####}");
            Print("[client] Player pose: " + HeadController);
        }
    }
}
