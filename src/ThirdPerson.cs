/*
 * Moves the local player's gameplay camera for the third-person views, but only while a frame
 * renders. Begin shifts the camera when rendering starts and End puts it back, so the stored
 * camera pose stays first-person outside rendering. Update decides each frame whether the view is
 * Active; this needs a view other than Off, a living player outside the terminal, a gameplay
 * camera and the suit being worn. Next cycles the view, and moved together with the saved pose is
 * the state shared by Begin, End and Restore.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace TrumpParodyEmotes
{
    // Cycled with the ViewKey bind: first person, behind-the-back, or a selfie from in front.
    internal class ThirdPerson : MonoBehaviour
    {
        private enum View { Off, Behind, Front }
        
        internal static bool Active { get; private set; }

        private static View view;
        private Camera moved;
        private Vector3 savedPosition;
        private Quaternion savedRotation;

        internal static void Next()
        {
            // Steps through Off, Behind and Front, then wraps back to Off.
            view = (View)(((int)view + 1) % 3);
        }

        private void OnEnable()
        {
            RenderPipelineManager.beginContextRendering += Begin;
            RenderPipelineManager.endContextRendering += End;
        }
        
        private void OnDisable()
        {
            RenderPipelineManager.beginContextRendering -= Begin;
            RenderPipelineManager.endContextRendering -= End;
            
            // Restoring here keeps the camera from being left displaced if the component is
            // disabled during rendering.
            Restore();
        }

        private static PlayerControllerB Local
        {
            get { return GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null; }
        }

        private void Update()
        {
            var player = Local;
            // When there is no local player, the view falls back to Off.
            if (player == null) view = View.Off;

            Active = view != View.Off && player != null && !player.isPlayerDead && !player.inTerminalMenu &&
                     player.gameplayCamera != null && Look.For(player).Wearing;
        }
        
        private void Begin(ScriptableRenderContext context, List<Camera> cameras)
        {
            // A set moved means the camera is already displaced, so a second context does not save
            // the shifted pose as the original.
            if (!Active || moved != null) return;
            
            var player = Local;
            if (player == null || player.gameplayCamera == null || !cameras.Contains(player.gameplayCamera)) return;
            
            moved = player.gameplayCamera;
            var cameraTransform = moved.transform;
            
            savedPosition = cameraTransform.position;
            savedRotation = cameraTransform.rotation;
            
            // The front view uses the body's facing flattened to horizontal, while the behind view
            // backs away from where the camera looks.
            var forward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;

            var anchor = savedPosition;
            var direction = view == View.Front ? forward : -cameraTransform.forward;
            
            var distance = 2.4f;
            // A sphere cast along the path stops the camera 0.1 short of any wall it hits, but
            // never closer than 0.5.
            if (StartOfRound.Instance != null && Physics.SphereCast(anchor, 0.15f, direction, out var wall,
                    distance, StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore))
                distance = Mathf.Max(0.5f, wall.distance - 0.1f);

            cameraTransform.position = anchor + direction * distance;

            // Aimed back at yourself, a little below the eyes
            if (view == View.Front)
                cameraTransform.rotation = Quaternion.LookRotation(anchor + Vector3.down * 0.5f - cameraTransform.position);
        }
        
        private void End(ScriptableRenderContext context, List<Camera> cameras)
        {
            Restore();
        }
        
        private void Restore()
        {
            if (moved != null)
            {
                moved.transform.position = savedPosition;
                moved.transform.rotation = savedRotation;
            }
            
            moved = null;
        }
    }
}
